using System.Data;
using System.Xml;
namespace PridaRen
{
    /// <summary>
    /// Gestion de la configuration, applicable à l'utilisateur
    /// </summary>
    public static class ConfigApplication
    {
        private static XmlDocument? config;

        /// <summary>
        /// Retourne la totalité du Xml de configuration
        /// </summary>
        public static XmlDocument? Config { get => config; set => config = value; }
        /// <summary>
        /// Crée de façon recursive les éléments si ils sont manquants
        /// </summary>
        /// <param name="path">Chemin du/des noeuds XML</param>
        /// <param name="xml">Document XML ou noeud</param>
        /// <returns>Le noeud du XML</returns>
        public static XmlElement? CreateXmlElement(string path, XmlElement? xml)
        {
            XmlElement? elt;
            foreach (string xpath in path.Split('/'))
            {
                if (xpath != "")
                {
                    elt = xml?.SelectSingleNode(xpath) as XmlElement;
                    if (elt == null)
                        xml = xml?.AppendChild(xml.OwnerDocument.CreateElement(xpath)) as XmlElement;
                    else
                        xml = elt;
                }
            }
            return xml;
        }
        /// <summary>
        /// Retourne la valeur du paramètre de configuration de façon recursive à partir du XML
        /// </summary>
        /// <param name="emptyvalue">Si vide, valeur retournée</param>
        /// <param name="path">Noeud sous la forme /Calcul/Pos1 par exemple</param>
        /// <returns>Retourne une chaine</returns>
        public static string GetConfigElement(string path, string emptyvalue)
        {
            if (config == null) return emptyvalue;
            if (path.EndsWith("/")) return emptyvalue;
            path = GetPathXml(path);
            XmlElement? elt = null;
            try
            {
                elt = config?.ChildNodes[0]?.SelectSingleNode(path.TrimStart('/')) as XmlElement;
            }
            catch { }

            return elt == null ? emptyvalue : elt.GetAttribute("value");
        }

        /// <summary>
        /// Retourne un chemin XML conforme
        /// </summary>
        /// <param name="path">Chemin avec des / non conforme pour des noms</param>
        /// <returns>Le chemin avec les noms corrigés</returns>
        public static string GetPathXml(string path)
        {
            string first = "";
            foreach (string xpath in path.Split("/"))
                first += XmlConvert.EncodeName(xpath) + "/";
            return first[..^1].ToLower();
        }
        /// <summary>
        /// Enregistre la configuration globale
        /// </summary>
        public static void SaveConfig()
        {
            if (config == null || General.Pold == null) return;
            string username = General.Pold.Username;
            if (username == "") return;

            string sql = "SELECT UTILISATEUR FROM POLYCONFIG3 WHERE UTILISATEUR = '" + username.Replace("'", "''") + "' AND PARAMETRE = 'General'";
            if (General.Pold.GetDataScalar(sql) == null)
                sql = $"INSERT POLYCONFIG3(UTILISATEUR, PARAMETRE, XML) SELECT '{username.Replace("'", "''")}','General','{config.InnerXml.Replace("'", "''")}'";
            else
                sql = $"UPDATE POLYCONFIG3 SET XML = '{config.InnerXml.Replace("'", "''")}' WHERE UTILISATEUR = '{username.Replace("'", "''")}' AND PARAMETRE = 'General'";

            General.Pold.ExecuteQuery(sql);
        }
        /// <summary>
        /// Affecte une valeur à la configuration d'après le noeud path
        /// </summary>
        /// <param name="path">Noeud XML</param>
        /// <param name="value">Valeur</param>
        public static void SetConfigElement(string path, string value)
        {
            if (General.Pold == null) return;
            path = GetPathXml(path);
            if (config == null)
            {
                config = new();
                _ = config.AppendChild(config.CreateElement("Config"));
            }
            XmlElement? elt = config?.ChildNodes[0] as XmlElement;
            if (elt != null)
            {
                elt = CreateXmlElement(path, elt);
                if (elt == null)
                    return;
                elt.SetAttribute("value", value);
            }
        }
        /// <summary>
        /// Télécharge les fichiers entités de l'application SQUOIA
        /// </summary>
        public static void DownloadXmlDataForSequoia()
        {
            if (General.Pold.Database == "SQPX_BASE" && (General.Pold.Server == "dbhost.example\\SQL2017" || General.Pold.Server == "192.168.10.50\\SQL2017")) return;
            if (General.Pold.GetParameter("DownloadXmlDataForSequoia", "") == General.Version) return;

            string fic_www = ".\\Temp\\UpdateDataForSequoia.xml";

            if (File.Exists(fic_www))
                File.Delete(fic_www);

            try
            {
                Http.DownloadFile("https://updates.example/Sequoia_Datas/UpdateDataForSequoia_" + General.Version.Replace(".", "_") + ".xml", fic_www);
                if (!File.Exists(fic_www)) return;
                General.Pold.SetParameter("DownloadXmlDataForSequoia", General.Version);
            }
            catch { return; }

            DataSet ds = new();
            _ = ds.ReadXml(fic_www, XmlReadMode.Auto);

            foreach (DataTable dt1 in ds.Tables)
            {
                DataTable? dt2 = General.Pold.GetDataQuery($"SELECT * FROM {dt1.TableName}", dt1.TableName, false, true);
                if (dt2 == null)
                    continue;
                dt1.ExtendedProperties.Add("TableMain", dt2);
                if (dt1.TableName == "SYS_COULEUR")
                    _ = General.Pold.ExecuteQuery("DELETE SYS_COULEUR WHERE LEFT(UTILISATEUR,10) = '__MODELE__'");

                foreach (DataRow dr1 in dt1.Rows)
                {
                    string wRec = "";

                    foreach (DataColumn dc in dt2.PrimaryKey)
                        wRec += dr1[dc.ColumnName].ToString() + ";";

                    string wtest = General.Pold.GetPrimaryWhere(dr1);
                    string cRec = (string)General.Pold.GetDataScalar($"SELECT '{wRec.Replace("'", "''")}' FROM {dt2.TableName}{wtest}") ?? "";
                    if (cRec.ToLower() == wRec.ToLower())
                    {
                        if (!wRec.StartsWith("flash", StringComparison.CurrentCultureIgnoreCase))
                        {
                            dr1.AcceptChanges();
                            General.Pold.SaveDataRow(dr1, false, "*");
                        }
                    }
                    else
                        General.Pold.SaveDataRow(dr1);
                }
            }
        }
    }
}
