-- Database of the web service stand-in (stubs/LandevikApi): the tables the app reads and two
-- procedures for the procedures page (Flash2), with their data and submission functions.

CREATE TABLE TIERS (DESIGNATION text, UTILISATEUR_SEQUOIA int, GROUPE_UTILISATEUR text);
INSERT INTO TIERS VALUES ('soltedex', 1, 'Magasin,Inventaire'), ('visiteur', 0, 'Accueil');

CREATE TABLE SYS_LISTE_ET (SYS_LISTE_ET text PRIMARY KEY);
INSERT INTO SYS_LISTE_ET VALUES ('Flash_Inventaire'), ('Flash_Reception_Colis'), ('Etats_Stock');

CREATE TABLE SYS_LISTE (SYS_LISTE text, VALEUR text, CODIFICATION int, CODIFICATION_TEXTE text, OBSERVATION text,
    LIBRE_1 text, LIBRE_2 text, LIBRE_3 text, LIBRE_4 text, BOOL_1 boolean);
INSERT INTO SYS_LISTE VALUES
('Flash_Inventaire', 'DEPOT', 1, 'Dépôt', 'Choisissez le dépôt inventorié',
 'SELECT COALESCE((SELECT ''OK:'' || LIBELLE FROM DEPOT WHERE DEPOT = ''{NewValue}''), ''ERR:Dépôt inconnu'')',
 'SELECT DEPOT, LIBELLE FROM DEPOT ORDER BY DEPOT', NULL, NULL, true),
('Flash_Inventaire', 'ARTICLE', 2, 'Article', 'Scannez l''article',
 'SELECT COALESCE((SELECT CASE WHEN STOCK > 0 THEN ''OK:'' ELSE ''ATT:Sans stock : '' END || DESIGNATION FROM ARTICLE WHERE ARTICLE = ''{NewValue}'' AND DEPOT = ''{DEPOT}''), ''ERR:Article inconnu dans ce dépôt'')',
 'SELECT ARTICLE, DESIGNATION FROM ARTICLE WHERE DEPOT = ''{DEPOT}'' ORDER BY ARTICLE', 'Plain', NULL, false),
('Flash_Inventaire', 'QUANTITE', 3, 'Quantité', 'Quantité comptée', NULL, NULL, 'Numeric', NULL, false),
('Flash_Reception_Colis', 'COLIS', 1, 'Colis', 'Numéro du colis reçu',
 'SELECT CASE WHEN ''{NewValue}'' LIKE ''COL%'' THEN ''OK:Colis reconnu'' ELSE ''ERR:Numéro de colis invalide'' END',
 NULL, 'Chat', NULL, false),
('Flash_Reception_Colis', 'PHOTO', 2, 'Photo', 'Touchez deux fois pour photographier le colis', NULL, NULL, 'Image', NULL, false);

CREATE TABLE DEPOT (DEPOT text PRIMARY KEY, LIBELLE text);
INSERT INTO DEPOT VALUES ('D01', 'Dépôt Nord'), ('D02', 'Dépôt Sud');

CREATE TABLE ARTICLE (ARTICLE text, DESIGNATION text, DEPOT text, STOCK int);
INSERT INTO ARTICLE VALUES ('A100', 'Vis 4x40', 'D01', 120), ('A200', 'Ecrou M8', 'D01', 0), ('B300', 'Rondelle', 'D02', 50);

CREATE TABLE INVENTAIRE (DEPOT text, ARTICLE text, QUANTITE numeric, UTILISATEUR text DEFAULT USER);
CREATE TABLE RECEPTION (COLIS text, PHOTO bytea, UTILISATEUR text DEFAULT USER);

CREATE FUNCTION Flash_Inventaire(DEPOT text, ARTICLE text, QUANTITE text) RETURNS text AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM ARTICLE A WHERE A.ARTICLE = Flash_Inventaire.ARTICLE AND A.DEPOT = Flash_Inventaire.DEPOT) THEN
        RETURN 'ERR:Article ' || Flash_Inventaire.ARTICLE || ' inconnu dans le dépôt ' || Flash_Inventaire.DEPOT;
    END IF;
    INSERT INTO INVENTAIRE (DEPOT, ARTICLE, QUANTITE) VALUES (Flash_Inventaire.DEPOT, Flash_Inventaire.ARTICLE, replace(Flash_Inventaire.QUANTITE, ',', '.')::numeric);
    IF replace(Flash_Inventaire.QUANTITE, ',', '.')::numeric = 0 THEN
        RETURN 'ATT:Article ' || Flash_Inventaire.ARTICLE || ' compté à zéro';
    END IF;
    RETURN 'OK:Article ' || Flash_Inventaire.ARTICLE || ' : ' || Flash_Inventaire.QUANTITE || ' enregistré';
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Flash_Reception_Colis(COLIS text, PHOTO text) RETURNS text AS $$
BEGIN
    INSERT INTO RECEPTION (COLIS, PHOTO) VALUES (Flash_Reception_Colis.COLIS, decode(Flash_Reception_Colis.PHOTO, 'base64'));
    IF Flash_Reception_Colis.PHOTO = '' THEN
        RETURN 'ATT:Colis ' || Flash_Reception_Colis.COLIS || ' reçu sans photo';
    END IF;
    RETURN 'OK:Colis ' || Flash_Reception_Colis.COLIS || ' reçu, photo ' || md5(decode(Flash_Reception_Colis.PHOTO, 'base64'));
END $$ LANGUAGE plpgsql;
