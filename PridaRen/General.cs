using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
namespace PridaRen
{
    /// <summary>
    /// Fonctions SQUOIA PX ZERO (LANDEVIK)
    /// </summary>
    public static class General
    {
        /// <summary>
        /// Version de l'application
        /// </summary>
        private static string version = "7.1.0.14";
        /// <summary>
        /// Classe principale de données
        /// </summary>
        private static PolyData pold = new PolyData();
        /// <summary>
        /// URL des Api Compta du site
        /// </summary>
        private static string apiUrl;
        /// <summary>
        /// Serveur SMTP pour l'envoi de mail
        /// </summary>
        private static string smtpServer = "ssl0.ovh.net";
        /// <summary>
        /// Port SMTP pour l'envoi de mail
        /// </summary>
        private static int smtpPort = 25;
        /// <summary>
        /// Nom d'utilisateur du serveur SMTP
        /// </summary>
        private static string smtpUserName = "services@mailer.example";
        /// <summary>
        /// Mot de passe de SMTP
        /// </summary>
        private static string smtpPassword = "<SMTP_PASSWORD>";
        /// <summary>
        /// Erreur lors de l'envoi de mail
        /// </summary>
        private static string smtpError = "";
        /// <summary>
        /// Résultat de la dernière compilation
        /// </summary>
        private static Dictionary<string, object> compilResult = new Dictionary<string, object>();
        /// <summary>
        /// Liste des polices à installer sur le serveur
        /// </summary>
        private static Dictionary<string, string> installFonts = new Dictionary<string, string>();
        /// <summary>
        /// Site des qrcode
        /// </summary>
        private static string qrCodeSite = "";
        /// <summary>
        /// Clef de cryptage des données (32 caractères), lue dans la variable d'environnement PRIDAREN_CRYPTKEY
        /// </summary>
        private static string Cryptkey => Environment.GetEnvironmentVariable("PRIDAREN_CRYPTKEY") ?? "";
        /// <summary>
        /// Clef d'authentification pour les Apis SQUOIA (Commandes Elec, Accompte, Cartes Bancaires, Factures...)
        /// </summary>
        public const string ConfianceKey = "<CONFIANCE_KEY>";
        /// <summary>
        /// Séparateur standard de chaine
        /// </summary>
        public const string SepLine = "¥";
        /// <summary>
        /// Séparateur standard de colonnes
        /// </summary>
        public const string SepColumn = "Ð";
        /// <summary>
        /// RTF Début de chaine
        /// </summary>
        public const string RTFStart = "{\\rtf1";
        /// <summary>
        /// NULL Value
        /// </summary>
        public const string NullValue = "ȝNULLȝ";

        /// <summary>
        /// Donnée principale
        /// </summary>
        public static PolyData Pold { get => pold; set => pold = value; }
        /// <summary>
        /// Serveur SMTP
        /// </summary>
        public static string SmtpServer { get => smtpServer; set => smtpServer = value; }
        /// <summary>
        /// Port SMTP
        /// </summary>
        public static int SmtpPort { get => smtpPort; set => smtpPort = value; }
        /// <summary>
        /// Utilisateur SMTP
        /// </summary>
        public static string SmtpUserName { get => smtpUserName; set => smtpUserName = value; }
        /// <summary>
        /// Mot de passe SMTP
        /// </summary>
        public static string SmtpPassword { get => smtpPassword; set => smtpPassword = value; }
        /// <summary>
        /// Erreur SMTP
        /// </summary>
        public static string SmtpError { get => smtpError; set => smtpError = value; }
        /// <summary>
        /// Résultat de la compilation
        /// </summary>
        public static Dictionary<string, object> CompilResult { get => compilResult; set => compilResult = value; }
        /// <summary>
        /// Liste des polices à installer
        /// </summary>
        public static Dictionary<string, string> InstallFonts { get => installFonts; set => installFonts = value; }
        /// <summary>
        /// Site des QRCode
        /// </summary>
        public static string QRCodeSite { get => qrCodeSite; set => qrCodeSite = value; }
        /// <summary>
        /// Retourne la version de l'application
        /// </summary>
        public static string Version { get => version; set => version = value; }
        /// <summary>
        /// Site des Api Compta du site
        /// </summary>
        public static string ApiUrl { get => apiUrl; set => apiUrl = value; }
        /// <summary>
        /// Ouvrir un site, un mail...
        /// </summary>
        /// <param name="hyperlink">site par exemple</param>
        /// <param name="args">arguments</param>
        public static void FollowHyperlink(string hyperlink, string args = "")
        {
            Process.Start(new ProcessStartInfo { FileName = hyperlink, UseShellExecute = true, Arguments = args });
        }
        /// <summary>
        /// Si source est nul ou dbnull, remplace pas replaceBy
        /// </summary>
        /// <param name="source">source</param>
        /// <param name="replaceBy">Remplacé par</param>
        /// <returns>replaceBy si source nul</returns>
        public static object Isnull(object source, object replaceBy)
        {
            return source is not DBNull ? source ?? replaceBy : replaceBy;
        }
        /// <summary>
        /// Remplace les caractéres de remplacement
        /// </summary>
        /// <param name="drs">Rows principales à utiliser pour le remplacement</param>
        /// <param name="text">Texte contenant les champs de remplacement</param>
        /// <param name="notEmptyAcc">vrai si l'accolade n'est pas vide</param>
        /// <param name="doublecot">remplace les ' par ''</param>
        /// <param name="startCar">caractère de remplacement de début</param>
        /// <param name="endCar">caractère de remplacement de fin</param>
        /// <returns>String avec remplacements</returns>
        public static string ReplaceAcc(List<DataRow> drs, string text, ref bool notEmptyAcc, bool doublecot = false, string startCar = "{", string endCar = "}")
        {
            text ??= "";
            if (text == "" || text.IndexOf(startCar) < 0) return text;

            List<string> mList = GetAcc(text, startCar, endCar);
            foreach (string mstr in mList)
            {
                string rstr = mstr;
                string vstr = mstr;
                if (rstr.Contains(startCar))
                {
                    // On a un cas imbriqué
                    vstr = ReplaceAcc(drs, rstr, ref notEmptyAcc, doublecot, startCar, endCar);
                    text = text.Replace(startCar + rstr + endCar, startCar + vstr + endCar); // Accolade en attente
                    rstr = vstr;
                }

                vstr = RaGetValue(rstr, drs, doublecot);

                if (!notEmptyAcc)
                    notEmptyAcc = vstr != "" && vstr != NullValue;

                if (rstr != vstr)
                    text = text.Replace(startCar + rstr + endCar, (startCar == SepLine ? " " : "") + vstr);
            }
            return text;
        }
        /// <summary>
        /// Cherche toutes les accolades contenues dans le text
        /// </summary>
        /// <param name="value">Ligne de test</param>
        /// <param name="startCar">Début de l'accolade de début</param>
        /// <param name="endCar">Début de l'accolade de fin</param>
        /// <returns>Liste des chaines d'accolades contenues dans le texte</returns>
        public static List<string> GetAcc(string value, string startCar = "{", string endCar = "}")
        {
            List<string> list = new();

            value ??= "";

            if (value.IndexOf(startCar) < 0 || value == "") return list;

            value = value[value.IndexOf(startCar)..];

            int nbStart = 0;
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i].ToString() == startCar)
                {
                    // Début d'accolade trouvée
                    nbStart++;
                    start = nbStart == 1 ? i + 1 : start;
                }
                else
                {
                    if (value[i].ToString() == endCar)
                    {
                        if (nbStart == 1)
                        {
                            // Fin d'accolade trouvée
                            if (!list.Contains(value[start..i])) list.Add(value[start..i]);
                            nbStart = 0;
                        }
                        else nbStart--;
                    }
                }
            }
            return list;
        }

        private static string RaGetValue(string search, List<DataRow> drs, bool doubleCot = false)
        {
            string[] parts = search.Split(';')[0].Split(".");
            string tablename = parts.Length == 2 ? parts[0] : "";
            string name = parts.Length == 2 ? parts[1] : parts[0];
            string format = "";
            if (search.Contains(';'))
                format = search.Split(";")[1];
            bool endCot = name.EndsWith("$");
            if (endCot) name = name[..^1];
            string value = search;
            string list = "";
            foreach (DataRow dr in drs)
            {
                if ((dr.Table.TableName == tablename || tablename == "") && dr.Table.Columns.Contains(name))
                {
                    DataColumn dc = dr.Table.Columns[name];
                    if (dc != null)
                    {
                        if (dr[name] == DBNull.Value)
                        {
                            if (dr.Table.Columns[name]?.DataType == typeof(bool))
                            {
                                value = "0";
                            }
                            else
                                value = ColumnIsNumeric(dr.Table.Columns[name]) ? "0" : "";
                        }
                        else
                        {

                            value = dr[name].ToString() ?? "";
                            if (format.ToUpper() == "N*")
                            {
                                value = NumberWithoutRightZero(value);
                                format = "";
                            }
                            if (IsNumeric(value) && format != "")
                                value = double.Parse(value).ToString(format);
                            else
                                if (dc.DataType.ToString() == "System.DateTime")
                                value = DateTime.Parse(value).ToString(format);
                        }
                        if (doubleCot && !value.StartsWith(RTFStart))
                        {
                            value = value.Replace("'", "''");
                        }
                        if (endCot)
                        {
                            value = list += value + "','";
                            continue;
                        }
                        break;
                    }
                }
            }

            return !endCot ? value : "'" + value[0..^2];
        }
        /// <summary>
        /// Retourne la chaine sans les 0 à droite si une valeur numérique
        /// </summary>
        /// <param name="value">Valeur à vérifier</param>
        /// <returns>Valeur avec les 0 à droite trimés</returns>
        public static string NumberWithoutRightZero(string value)
        {
            while (value.EndsWith("0") && (value.Contains('.') || value.Contains(',')))
            {
                value = value[..^1];
            }

            if (value.EndsWith(".") || value.EndsWith(","))
            {
                value = value[0..^1];
            }

            return value;
        }
        /// <summary>
        /// Crypt une chaine
        /// </summary>
        /// <param name="input">chaine à entrer</param>
        /// <returns>Chaine cryptée</returns>
        public static string Crypt(string input)
        {
            if (input == "") return input;

            Aes aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Cryptkey);
            aes.Mode = CipherMode.ECB;
            ICryptoTransform cryptoTransform = aes.CreateEncryptor();
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length));
        }
        /// <summary>
        /// Décrypte une chaine
        /// </summary>
        /// <param name="input">La chaine en entrée</param>
        /// <returns>La chaine décryptée ou chaine d'entrée si erreur</returns>
        public static string? Decrypt(string input)
        {
            if (input == "") return input;

            Aes aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Cryptkey);
            aes.Mode = CipherMode.ECB;
            ICryptoTransform cryptoTransform = aes.CreateDecryptor();
            byte[] bytes = Convert.FromBase64String(input);
            try
            {
                return Encoding.UTF8.GetString(cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length));
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Retourne un tableau de byte à partir d'un stream
        /// </summary>
        /// <param name="stream">Le stream</param>
        /// <returns>Un tableau de Byte</returns>
        public static byte[] GetBytesFromStream(Stream stream)
        {
            MemoryStream memoryStream = new();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
        /// <summary>
        /// Convertit une chaine en tableau de byte
        /// </summary>
        /// <param name="str">La chaine a convertir</param>
        /// <param name="separator">Le séparateur entre les bytes</param>
        /// <returns>Le tableau de byte</returns>
        public static byte[] ConvertStringToBytes(string str, string separator)
        {
            string[] strs = str.Split(separator);
            byte[] bytes = new byte[strs.Length];
            for (int i = 0; i < strs.Length; i++)
            {
                bytes[i] = byte.Parse(strs[i], System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }
        /// <summary>
        /// Retourne un tableau de byte à partir d'une chaine Hexa
        /// </summary>
        /// <param name="hex">la chaine</param>
        /// <returns></returns>
        public static byte[] GetBytesFromHexString(string hex)
        {
            byte[] s = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
                s[i >> 1] = Convert.ToByte(hex.Substring(i, 2), 16);
            return s;
        }
        /// <summary>
        /// Retourne une chaine formatée de différence de temps
        /// </summary>
        /// <param name="startDate">Datetime de début</param>
        /// <param name="endDate">Datetime de fin</param>
        /// <returns>Chaine formatée</returns>
        public static string GetDifTimeSecond(DateTime startDate, DateTime endDate)
        {
            return ((endDate - startDate).TotalMilliseconds / 1000).ToString("0.0000") + " sec.";
        }
        /// <summary>
        /// Vérifie si la chaine passée en parametres est numérique
        /// </summary>
        /// <param name="expression">La chaine contenant le nombre</param>
        /// <returns>Vrai si c'est un nombre</returns>
        public static bool IsNumeric(string expression)
        {
            if (expression == null) return false;

            double dblTest;
            double.TryParse(expression.Replace(".", "").Replace(",", "").Replace("0", "1"), out dblTest);
            return dblTest != 0;
        }
        /// <summary>
        /// Retourne la valeur bool du Xml
        /// </summary>
        /// <param name="elt">Le noeud Xml</param>
        /// <param name="attribute">ATtribut à tester</param>
        /// <returns>Vrai si true ou 1</returns>
        public static bool GetBoolAtt(XmlElement elt, string attribute)
        {
            if (elt == null) return false;
            string value = elt.GetAttribute(attribute);
            return value.ToLower() == "true" || value.ToLower() == "1";
        }
        /// <summary>
        /// Retourne la valeur string du Xml
        /// </summary>
        /// <param name="elt">Le noeud Xml</param>
        /// <param name="attribute">ATtribut à tester</param>
        /// <returns>valeur de l'attribut</returns>
        public static string GetStringAtt(XmlElement elt, string attribute)
        {
            if (elt == null) return "";
            return elt.GetAttribute(attribute);
        }
        /// <summary>
        /// Retourne la valeur float du Xml
        /// </summary>
        /// <param name="elt">Le noeud Xml</param>
        /// <param name="attribute">Attribut à tester</param>
        /// <returns>Valeur numerique de l'attribut</returns>
        public static float GetFloatAtt(XmlElement elt, string attribute)
        {
            if (elt == null) return 0;
            string value = elt.GetAttribute(attribute);
            return (value == "" || !IsNumeric(value)) ? 0 : float.Parse(value);
        }
        /// <summary>
        /// Retourne la valeur decimal du Xml
        /// </summary>
        /// <param name="elt">Le noeud Xml</param>
        /// <param name="attribute">Attribut à tester</param>
        /// <returns>Valeur numerique de l'attribut</returns>
        public static decimal GetDecimalAtt(XmlElement elt, string attribute)
        {
            if (elt == null) return decimal.Zero;
            string value = elt.GetAttribute(attribute);
            return (value == "" || !IsNumeric(value)) ? decimal.Zero : decimal.Parse(value);
        }
        /// <summary>
        /// Retourne une couleur à partir d'un nom du type couleur des objets Winform
        /// </summary>
        /// <param name="colorname">Nom de la couleur, "Red", "0", "12.34.65"</param>
        /// <param name="defaultColor">Couleur par défaut</param>
        /// <returns>Color</returns>
        public static Color GetColor(string colorname, string defaultColor)
        {
            try
            {
                if (colorname == "")
                {
                    colorname = defaultColor;
                }
                if (colorname.Contains(';'))
                {
                    colorname = colorname.Split(";")[0];
                }
                if (int.TryParse(colorname, out int argb)) return Color.FromArgb(argb);

                colorname = colorname.Replace(",", ".");
                if (colorname.Contains('.'))
                {
                    string[] param = colorname.Split(".");
                    return Color.FromArgb(int.Parse(param[0]), int.Parse(param[1]), int.Parse(param[2]));
                }
                return Color.FromName(colorname);
            }
            catch
            {
                return Color.FromName(defaultColor);
            }
        }

        /// <summary>
        /// Retourne un tableau du RVG de la couleur
        /// </summary>
        /// <param name="colorname">Nom de couleur</param>
        /// <param name="defaultColor">COuleur par défaut</param>
        /// <returns>tableau R, V, B</returns>
        public static int[] GetRgbColor(string colorname, string defaultColor)
        {
            Color color = GetColor(colorname, defaultColor);
            return new int[] { color.R, color.G, color.B };
        }
        /// <summary>
        /// Retourne le tableau de byte d'un QRCode contenant le texte en charger sur le site doit contenir {width} pour la largeur,{text} pour le text
        /// </summary>
        /// <param name="text">Le texte à transformer en image</param>
        /// <param name="w">Largeur de l'image</param>
        /// <param name="h">Hauteur de l'image</param>
        /// <returns>le tableau de byte de l'image</returns>
        public static byte[]? GetQrCodeBytes(string text, float w, float h)
        {
            try
            {
                return Http.GetByteFromAPI(QRCodeSite.Replace("{width}", w.ToString()).Replace("{height}", h.ToString()).Replace("{text}", WebUtility.UrlEncode(text)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Vérifie si la chaine fait parti des mots vrai
        /// </summary>
        /// <param name="cond">chaine contenant le mot pour la condition</param>
        /// <returns>Vrai si mot correspondant</returns>
        public static bool IsTrue(string cond)
        {
            return (cond ?? "") != "" && "'TRUE'NOT FALSE'1'NOT 0'VRAI'NOT FAUX'YES'NOT NO'".Contains("'" + cond?.ToUpper() + "'");
        }
        /// <summary>
        /// Vérifie si la chaine fait parti des mots faux
        /// </summary>
        /// <param name="cond">chaine contenant le mot pour la condition</param>
        /// <returns>Vrai si mot correspondant</returns>
        public static bool IsFalse(string cond)
        {
            return (cond ?? "") != "" && "''FALSE'NOT TRUE'0'NOT 1'FAUX'NOT VRAI'NO'NOT YES'NULL'".Contains("'" + cond?.ToUpper() + "'");
        }
        /// <summary>
        /// Retourne le texte de l'innertext d'un document Html décode avec retour à la ligne
        /// </summary>
        /// <param name="text">le texte à décoder</param>
        /// <returns>Le texte formaté</returns>
        public static string GetValidInnerText(string text)
        {
            if (text == null) return "";
            return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
        }

        /// <summary>
        /// La valeur est un champ {} ou {{}}
        /// </summary>
        /// <param name="value">Valeur à tester</param>
        /// <returns>Vrai si c'est le cas</returns>
        public static bool IsFieldName(string value)
        {
            return value.StartsWith("{") && value.EndsWith("}") && !value[1..^1].Contains('{') && !value[0..^1].Contains('}');
        }

        /// <summary>
        /// Retourne vrai si la colonne est une colonne byte[] et si elle a changé de valeur
        /// </summary>
        /// <param name="dc">Colonne à vérifier</param>
        /// <param name="dr">Ligne à vérifier</param>
        /// <returns>Changé ou non</returns>
        public static bool IsBytesChanged(DataColumn dc, DataRow dr)
        {
            if (dc.DataType.ToString() != "System.Byte[]") return false;
            object datac = dr[dc.ColumnName, DataRowVersion.Current];
            object datao = dr[dc.ColumnName, DataRowVersion.Original];
            if (datac == datao) return false;
            if ((datac == DBNull.Value && datao != DBNull.Value) || (datac != DBNull.Value && datao == DBNull.Value)) return true;
            byte[]? arrayc = (byte[]?)datac;
            byte[]? arrayo = (byte[]?)datao;
            if (arrayc == null || arrayo == null) return true;
            if (arrayc.Length != arrayo.Length) return true;
            if (arrayc.Length > arrayo.Length)
            {
                // Il faut vérifier si les deux tableaux sont identiques. 
                for (int i = 0; i < arrayc.Length; i++)
                {
                    if (arrayc[i] != arrayo[i]) return true;
                }
            }
            else
                for (int i = 0; i < arrayo.Length; i++)
                {
                    if (arrayc[i] != arrayo[i]) return true;
                }
            return false;
        }
        /// <summary>
        /// Retourne un type SQL à partir d'une colonne et d'une ligne
        /// </summary>
        /// <param name="dr">Ligne de donnée</param>
        /// <param name="dc">Colonne de donnée</param>
        /// <returns>SQLtype correspondant</returns>
        public static object GetSQLType(DataRow dr, DataColumn dc)
        {
            object? data;
            try { data = dr[dc.ColumnName] == DBNull.Value ? null : dr[dc.ColumnName]; }
            catch { data = null; }

            if (data == null) return new SqlNullValueException();
            if (dc.ExtendedProperties.Contains("aes-256") || dc.ExtendedProperties.Contains("aes-256*")) data = Crypt((string)data);
            switch (dc.DataType.ToString())
            {
                case "System.String":
                    return new SqlString((string)data);
                case "System.Boolean":
                    return new SqlBoolean((bool)data);
                case "System.Byte":
                    return new SqlByte((byte)data);
                case "System.Byte[]":
                    return new SqlBinary((byte[])data);
                case "System.Short":
                    return new SqlInt16((short)data);
                case "System.Int16":
                    return new SqlInt16((short)data);
                case "System.Int32":
                    return new SqlInt32((int)data);
                case "System.Int64":
                    return new SqlInt64((long)data);
                case "System.Single":
                    return new SqlSingle((float)data);
                case "System.Double":
                    return new SqlDouble((double)data);
                case "System.Decimal":
                    return new SqlDecimal((decimal)data);
                case "System.DateTime":
                    return new SqlDateTime((DateTime)data);
                case "System.Guid":
                    return GetGuid(data);
            }
            return new SqlNullValueException();
        }
        /// <summary>
        /// Retourne un objet Guid
        /// </summary>
        /// <param name="o">objet</param>
        /// <returns>Guid</returns>
        public static SqlGuid GetGuid(object o)
        {
            if (o == null) return SqlGuid.Null;
            try
            {
                return new SqlGuid((Guid)o);
            }
            catch
            {
                return new SqlGuid((string)o);
            }
        }
        /// <summary>
        /// Retourne la data convertie au type de la colonne
        /// </summary>
        /// <param name="dc">La colonne à tester</param>
        /// <param name="data">La data à convertir en string pour SQL</param>
        /// <param name="withLike">avec le mot clef LIKE</param>
        /// <returns>La chaine convertie en fonction du type</returns>
        public static object ProtoTypedata(DataColumn? dc, object? data, bool withLike = false)
        {
            if (dc == null)
                return $"'{data ?? ""}'";

            switch (dc.DataType.ToString())
            {
                case "System.Boolean":
                case "System.Byte":
                case "System.SByte":
                    return $" = {Convert.ToInt32(Isnull(data, 0))}";
                case "System.Short":
                case "System.Int32":
                case "System.Int64":
                case "System.Single":
                case "System.Double":
                case "System.UShort":
                case "System.Uint32":
                case "System.Uint64":
                case "System.Decimal":
                    return $" = {Convert.ToString(Isnull(data, 0), CultureInfo.InvariantCulture)}";
                case "System.Byte[]":
                    // pour l'instant valeur par défaut
                    return data;
                default:
                    return $"{(withLike ? "LIKE " : " = ")}'{(Isnull(data, "").ToString() ?? "").Replace("'", "''")}{(withLike ? "%" : "")}'";
            }
        }
        /// <summary>
        /// Retourne vrai si la requete est un select
        /// </summary>
        /// <param name="sql">Requete a tester</param>
        /// <returns>Le test</returns>
        public static bool SQLIsSelect(string sql)
        {
            try
            {
                sql = sql.Replace("\r\n", "\n");
                while (sql.StartsWith("--"))
                {
                    if (sql.IndexOf("\n") > 0)
                    {
                        sql = sql[(sql.IndexOf("\n") + 1)..];
                    }
                    else return false;
                }
                return sql.Replace("\r,", "").Replace("\n", " ").Replace("\r\n", " ").Replace("(", "").Trim().ToLower().StartsWith("select ");
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Copie la base sous un autre nom _COPIE
        /// </summary>
        /// <param name="server">Serveur Sql</param>
        /// <param name="database">Base de donnée à copier</param>
        /// <param name="password">Mot de passe</param>
        /// <returns>Message</returns>
        public static string? CopyBaseSQL(string server, string database, string password)
        {
            try
            {
                DateTime dt = DateTime.Now;
                int nb;

                PolyData pd = new(server, database, "sa", password, false);
                string s = pd.GetParameter("Répertoire Sauvegarde", "") + "\\SAVE.BAK";
                if (s == "\\SAVE.BAK") return "Répertoire de Sauvegarde non déterminé.";

                // On sauvegarde la base
                nb = pd.ExecuteQuery($"BACKUP DATABASE [{database.Replace("]", "]]")}] TO DISK = '{s.Replace("'", "''")}' WITH NOFORMAT, INIT,  NAME = N'SQPX', SKIP, NOREWIND, NOUNLOAD, CONTINUE_AFTER_ERROR");
                if (nb == -2) return "Erreur de Sauvegarde";
                string lbase = s.Replace("SAVE.BAK", database + "_COPIE");
                nb = pd.ExecuteQuery($"RESTORE DATABASE [{database.Replace("]", "]]")}_COPIE] FILE = N'SEQUOIA_PX' FROM  DISK = N'{s.Replace("'", "''")}' WITH  FILE = 1, MOVE N'SEQUOIA_PX' TO N'{lbase.Replace("'", "''")}.MDF',  MOVE N'SEQUOIA_PX_log' TO N'{lbase.Replace("'", "''")}.LDF',  NOUNLOAD,  REPLACE");
                if (nb == -2) return "Erreur dans la restauration";
                TimeSpan ts = DateTime.Now - dt;

                return $"Traitement réussi avec succès en {(int)ts.TotalSeconds} secondes.\r\nVous pouvez vous reconnecter sous la base {database}_COPIE";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Test le ping
        /// </summary>
        /// <param name="adresseIP">IP ou URL a tester</param>
        /// <returns>Vrai si ok</returns>
        public static bool Ping(string adresseIP)
        {
            using Ping pingSender = new();
            return (pingSender.Send(adresseIP, 1000).Status == IPStatus.Success);
        }
        /// <summary>
        /// Test l'adresse et le port pour savoir si elle est ouverte
        /// </summary>
        /// <param name="address">Adresse</param>
        /// <param name="port">Port ouvert?</param>
        /// <returns></returns>
        public static bool AdressePortIsOpen(string address, int port)
        {
            try
            {
                using System.Net.Sockets.TcpClient client = new()
                {
                    ReceiveTimeout = 500,
                    SendTimeout = 500
                };
                client?.Connect(address, port);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Retourne vrai si la colonne est numérique
        /// </summary>
        /// <param name="dc">Colonne</param>
        /// <returns>True si ok</returns>
        public static bool ColumnIsNumeric(DataColumn dc)
        {
            if (dc == null) return false;
            return dc.DataType.ToString().StartsWith("System.Int") || dc.DataType == typeof(short) || dc.DataType == typeof(float) || dc.DataType == typeof(double) || dc.DataType == typeof(decimal);
        }
        /// <summary>
        /// Crée le répertoire ./Temp
        /// </summary>
        public static void CreateTemp()
        {
            if (!Directory.Exists("..\\temp"))
                _ = Directory.CreateDirectory("..\\temp");
        }

        /// <summary>
        /// Retourne le noeud XmlElement à partir du XElement
        /// </summary>
        /// <param name="elt">XElement</param>
        /// <returns></returns>
        public static XmlElement? GetXmlElementFromXElement(System.Xml.Linq.XElement elt)
        {
            return GetXmlElementFromString(elt.ToString());
        }
        /// <summary>
        /// Retourne le noeud XmlElement à partir d'une chaine
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static XmlElement? GetXmlElementFromString(string xml)
        {
            if (xml == null) return null;
            XmlDocument doc = new();
            try
            {
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch (Exception e)
            {
                Debug.Print(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Retourne une chaine sans caractère accentué... 
        /// </summary>
        /// <param name="text">La chaine à convertir</param>
        /// <returns>La chaine convertie</returns>
        public static string? RemoveDiacritics(string text)
        {
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (char c in normalizedString)
            {
                UnicodeCategory unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }
        /// <summary>
        /// Enregistre les données de la table en fichier
        /// </summary>
        /// <param name="sql">Requete ou nom de table</param>
        /// <param name="filename">Nom du fichier</param>
        /// <param name="append">Ajoute à la fin du fichier?</param>
        /// <param name="withHeader">Ajoute les entetes de colonnes</param>
        /// <param name="separator">Caractère de séparation des colonnes</param>
        /// <param name="openFile">Ouvre le fichier à la fin du traitement?</param>
        /// <param name="encoding">Encoding du fichier</param>
        public static void SaveDataTableToFile(string sql, string filename, bool append = false, bool withHeader = false, string separator = ";", bool openFile = false, Encoding encoding = null)
        {
            if (Pold != null)
                SaveDataTableToFile(Pold.GetDataQuery(sql), filename, append, withHeader, separator, openFile, encoding);
        }
        /// <summary>
        /// Enregistre les données de la table en fichier
        /// </summary>
        /// <param name="dt">Table à enregistrer</param>
        /// <param name="filename">Nom du fichier</param>
        /// <param name="append">Ajoute à la fin du fichier?</param>
        /// <param name="withHeader">Ajoute les entetes de colonnes</param>
        /// <param name="separator">Caractère de séparation des colonnes</param>
        /// <param name="openFile">Ouvre le fichier à la fin du traitement?</param>
        /// <param name="encoding">Encoding du fichier</param>
        public static void SaveDataTableToFile(DataTable dt, string filename, bool append = false, bool withHeader = false, string separator = ";", bool openFile = false, Encoding encoding = null)
        {
            if (dt == null) return;
            encoding ??= Encoding.UTF8;

            TestDirectory(Path.GetDirectoryName(filename) ?? "");
            string s = GetStringFromDataTable(dt, withHeader, separator);
            if (append && File.Exists(filename))
                File.AppendAllText(filename, s, encoding);
            else
                File.WriteAllText(filename, s, encoding);

            if (openFile)
                FollowHyperlink(filename);
        }
        /// <summary>
        /// Retourne la chaine du datatable 
        /// </summary>
        /// <param name="dt">Datatable à traiter</param>
        /// <param name="withHeader">Traiter le header?</param>
        /// <param name="separator">Charactère de séparation</param>
        /// <returns></returns>
        public static string GetStringFromDataTable(DataTable dt, bool withHeader = false, string separator = ";")
        {
            StringBuilder stringBuilder = new();
            // 1. Ecriture de l'entete
            if (separator.ToLower() == "vbtab") separator = "\t";
            if (withHeader)
            {
                foreach (DataColumn dataColumn in dt.Columns)
                    stringBuilder.Append(dataColumn.ColumnName + separator);
                if (stringBuilder.Length > 0 && separator.Length > 0)
                    stringBuilder.Remove(stringBuilder.Length - separator.Length, separator.Length);
                stringBuilder.Append(Environment.NewLine);
            }
            // 2. Ecriture du contenu
            foreach (DataRow dataRow in dt.Rows)
            {
                foreach (DataColumn dataColumn in dt.Columns)
                    stringBuilder.Append(Isnull(dataRow[dataColumn.ColumnName], "")?.ToString() + separator);
                if (stringBuilder.Length > 0 && separator.Length > 0)
                    stringBuilder.Remove(stringBuilder.Length - separator.Length, separator.Length);
                stringBuilder.Append(Environment.NewLine);
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Test si le répertoire existe et le crée le cas échéant
        /// </summary>
        /// <param name="path">Chemin à tester</param>
        public static void TestDirectory(string path)
        {
            if (path != "" && !Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
