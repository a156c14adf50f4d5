using System.Data;
using System.Net;
using Microsoft.Data.SqlClient;
using SqlCommand = Microsoft.Data.SqlClient.SqlCommand;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;
using SqlDataAdapter = Microsoft.Data.SqlClient.SqlDataAdapter;
using SqlDbType = System.Data.SqlDbType;
using SqlDependency = Microsoft.Data.SqlClient.SqlDependency;
using SqlException = Microsoft.Data.SqlClient.SqlException;
using SqlNotificationEventArgs = Microsoft.Data.SqlClient.SqlNotificationEventArgs;
using SqlNotificationInfo = Microsoft.Data.SqlClient.SqlNotificationInfo;
using SqlParameter = Microsoft.Data.SqlClient.SqlParameter;

namespace PridaRen
{
    /// <summary>
    /// polydata est une class pour connecter directement le poste à la base de donnée
    /// l'avantage est que l'on peut avoir des retours d'erreur et faire des bulkcopy
    /// mais il faut des credentiels data sur la base de donnée
    /// </summary>
    public class PolyData
    {
        /// <summary>Une notification de changement depuis la base de données</summary>
        public event SQLNotification? SqlNotification;

        /// <summary>Une erreur est remontée par la base de données</summary>
        public event EventHandler<PolyDataWarning>? Warning;

        public string ConnectionString;
        public string Server;
        public string Database;
        public string Username;

        /// <summary>vrai si la connexion est faite par le compte Windows</summary>
        public bool WinCnx = false;

        /// <summary>Si le serveur est celui du poste</summary>
        public bool IpIsServer;

        /// <summary>Impose un url LANDEVIK_API, la connexion se fera en WEB SERVICE API et le polydata se comportera exactement comme s'il était connecté à SQL Server</summary>
        public string ApiUrl;

        /// <summary>Code de sécurité définit dans l'API</summary>
        public string ApiKey;

        /// <summary>Timeout is millisecond</summary>
        public int ApiTimeOut = 0;

        /// <summary>Parametre fixe (Groupe utilisateur)</summary>
        public string Groups;

        /// <summary>si SaveDataRow a renvoyé une erreur, contient le message d'erreur </summary>
        public string LastError = "";

        private int nbRetry = 0;

        /// <summary>Vrai, Oui, Ok, True=True, False=false, 1, not 1...</summary>
        private readonly List<string> TrueCond = new() { "true", "oui", "vrai", "true=true", "false=false", "1", "not0", "not'0'", "notfalse", "not'false'" };                                                       

        /// <summary>Faux, Non, false=false, true=false, false=true, 0, not 1...</summary>
        private readonly List<string> FalseCond = new() { "false", "non", "faux", "false=false", "true=false", "false=true", "0", "not1", "not'1'", "nottrue", "not'true'" };
        

        public PolyData() { }



        /// <summary>Initialisation de la connexion avec l'Api</summary>
        /// <param name="apiurl">Url de l'api</param>
        /// <param name="apikey">Code de sécurité</param>
        /// <param name="timeout">Timeout en milliseconde</param>
        public PolyData(string apiurl, string apikey, int timeout)
        {
            ApiUrl= apiurl;
            ApiKey= apikey;
            ApiTimeOut = timeout; 
            SetUserAndGroup();
        }

        /// <summary>Connexion à la base de donnée</summary>
        /// <param name="server">serveur</param>
        /// <param name="database">nom de la base de donnée</param>
        /// <param name="userName">id de connexion</param>
        /// <param name="password">mot de passe</param>
        /// <param name="wincnx">si vrai, userid et password ne sont plus pris en compte</param>
        public PolyData(string server, string database, string userName, string password, bool wincnx)
            => Init(server, database, userName, password, wincnx);



        /// <summary>
        /// Construit un objet PolyData à partir d'un connectionstring
        /// </summary>
        /// <param name="connectionString">Absolument complet.</param>
        public PolyData(string connectionString) => Build(connectionString);


        /// <summary>Connexion à la base de donnée</summary>
        /// <param name="server">serveur</param>
        /// <param name="database">nom de la base de donnée</param>
        /// <param name="userName">id de connexion</param>
        /// <param name="password">mot de passe</param>
        /// <param name="windowsConnexion">si vrai, userid et password ne sont plus pris en compte</param>
        public void Init(string server, string database, string userName, string password, bool windowsConnexion)
            => Build(
                (windowsConnexion ? "Integrated Security=SSPI;" : "")
                + "data source="
                + server
                + ";initial catalog="
                + database
                + ";persist security info=True;Encrypt=False;user id="
                + userName
                + ";workstation id="
                + Environment.MachineName
                + ";packet size=4096"
                + (password == "" ? "" : ";password=" + password));




        private void Build(string connectionString)
        {
            if (connectionString == "") return;
            ConnectionString = connectionString;
            var cnx = new SqlConnection(ConnectionString + ";Command Timeout = 5");
            Server = cnx.DataSource.ToUpper();
            Database = cnx.Database.ToUpper();
            cnx.Close();
            WinCnx = ConnectionString.ToLower().Replace(" ", "").Contains("integratedsecurity=sspi") | 
                     ConnectionString.ToLower().Replace(" ", "").Contains("trusted_connection=true;");

            SetUserAndGroup();
            if (Database.StartsWith("SQPX_")) TestKey();

            foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                if (Server.StartsWith(address.ToString())) { IpIsServer = true; break; }

        }



        private void SetUserAndGroup()
        {
            Username = (string?)GetDataScalar("SELECT USER", true, false, 5) ?? "";
            if (Username == "") return;
            Groups = (string?)GetDataScalar("SELECT GROUPE_UTILISATEUR FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER", false) ?? "";
        }



        private static void TestKey()
        {
        }




        /// <summary>Start SQLNotification</summary>
        /// <returns>"OK" si les notifications sont démarrées</returns>
        public string StartNotification()
        {
            if (!SQLNotificationIsActive()) return "";
            try
            {
                SqlDependency.Start(ConnectionString);
                using SqlConnection cnx = new(ConnectionString);
                SqlCommand cmd = new(@"SELECT MESSAGE FROM dbo.MESSAGE", cnx);
                cnx.Open();
                SqlDependency sqldep = new(cmd);
                sqldep.OnChange += new OnChangeEventHandler(OnDependencyChange);
                cmd.ExecuteNonQuery();
                return "ok";
            }
            catch (Exception Err)
            {
                return Err.Message;
            }
        }



        private void OnDependencyChange(object? sender, SqlNotificationEventArgs e)
        {
            if (e.Info == SqlNotificationInfo.Insert)
            {
                if (SqlNotification != null) SqlNotification();
            }
            SqlDependency sqldep = (SqlDependency)sender!;
            sqldep.OnChange -= new OnChangeEventHandler(OnDependencyChange);
            StartNotification();
        }



        /// <summary>Retourne la valeur de la première cellule de la première ligne</summary>
        /// <param name="sql">la requête sql</param>
        /// <param name="warning">Si true, appelle l'évennement erreur du serveur</param>
        /// <param name="throwException">Si true, le programme va provoquer une exception 
        /// si GetDataScalar ne trouve pas de ligne dans la requête (GetDataScalar renvoi "" par défaut, parfois cela pose problème)</param>
        /// <returns>objet contenant la cellule contenue dans la requete</returns>
        public object? GetDataScalar(string sql, bool warning = false, bool throwException = false,
            int timeout = 0)
        {
            if (sql == null) return "";
            if (ApiUrl != null)
            {
                Dictionary<String, string> dic = new()
                {
                    { "key", ApiKey ?? "" },
                    { "query", sql },
                    { "scalar", "true" },
                    { "outputformat", "xml" }
                };
                if (ApiKey != null) return Http.GetDataScalarFromLandevikApi(ApiUrl, ApiKey, dic, ApiTimeOut);
            }
            SqlConnection cnx = new(ConnectionString);
            SqlCommand cmd = new(sql, cnx) { CommandTimeout = timeout };
            nbRetry = 0;
            while (true)
            {
                try
                {
                    object? o;
                    cnx.Open();
                    o = cmd.ExecuteScalar();
                    cnx.Close();
                    return o == DBNull.Value ? null : o;
                }
                catch (SqlException Err)
                {
                    cnx.Close();
                    if (SQLError(Err, sql, warning) == "retry" && nbRetry++ < 5) continue;
                }
                catch (Exception Err)
                {
                    cnx.Close();
                    OnWarning(Err.Message, sql, warning);
                }
                break;
            }
            if (throwException) throw new Exception();
            return "";
        }



        /// <summary>Envoi une requête sql</summary>
        /// <param name="sql">Requête sql à envoyer</param>
        /// <param name="tableMain">Non de la table destination (pour SAVE)</param> ' Inoperant avec les select
        /// <param name="structureOnly">Si vrai, retourne juste la structure avec SchemaOnly : Auto increment, Primary Key...
        ///     la propriété "TableMain" contient toujours la structure de la table spécifié dans le table principale.
        ///    Il peut être utile de récupérer la structure pour les primarykey, autoincrement etc </param>
        /// <param name="warning">Si true, appelle l'évennement erreur du serveur</param>
        /// <param name="nothingIfZero">Si true retourne null si aucune ligne n'a été trouvé</param>
        /// <param name="_dt">Data active devant recevoir les nouvelles datas (si null, un nouveau dattable est créé</param>
        /// <param name="timeOut">Temps en seconde avant de lancer un timeout</param>
        /// <param name="throwException">Permet de gérer un try catch pour des évolutions de requête en asynchrone</param>
        /// <returns>
        /// Soit une datatble vide (tous les champs nullables) si aucun paramètre
        /// Soit le dataTable de résultat (si tableMain="")
        /// Soit un dataTable vide avec la structure de tableMain (si ce paramètre est renseigné)
        /// </returns>
        public DataTable? GetDataQuery(string sql, string tableMain = "", bool warning = false,
            bool structureOnly = false, bool nothingIfZero = false, DataTable? _dt = null, int timeOut = 240,
            bool getTableMain = false, bool throwException = false)
        {
            if (sql == "") return _dt;

            if (ApiUrl != null)
            {
                string response = PostWs(sql).Result;
                if (response == null) return null;
                try
                {
                    DataTable dt = new();
                    dt.ReadXml(new StringReader(response));
                    return dt.Columns.Contains("__ERR") ? null : dt;
                }
                catch { return null; }
            }

            while (true)
            {
                try
                {
                    tableMain ??= "";
                    DataTable? dt = _dt ?? new(tableMain);
                    SqlConnection cnx = new(ConnectionString);
                    SqlCommand cmd = new(sql, cnx) { CommandTimeout = timeOut };
                    SqlDataAdapter da = new(cmd);

                    /// Requiert pour setter la primary Key
                    if (_dt == null)
                    {
                        if ((tableMain != "") | structureOnly | getTableMain)
                        {
                            da.FillSchema(dt, SchemaType.Mapped);
                            if (getTableMain) return dt;
                        }

                        if (tableMain != "")
                        {
                            DataTable tableMainSchema = GetDataQuery("SELECT * FROM [" + tableMain + "]", "", false,
                                false, false, null, 240, true)!;

                            if (tableMainSchema != null)
                            {
                                dt.ExtendedProperties.Add("TableMain", tableMainSchema);
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!tableMainSchema.Columns.Contains(dc.ColumnName)) dc.AllowDBNull = true;
                                }

                                if (dt.PrimaryKey.Length == 0)
                                    try
                                    {
                                        List<DataColumn> dcl = new();
                                        foreach (DataColumn dc in tableMainSchema.PrimaryKey)
                                        {
                                            dcl.Add(dt.Columns[dc.ColumnName] ?? new DataColumn());
                                        }

                                        dt.Constraints.Add(new UniqueConstraint(dcl.ToArray(), true));
                                    }
                                    catch (Exception Err)
                                    {
                                        OnWarning(Err.Message, sql, warning);
                                    }
                            }
                        }
                        else
                        {
                            dt.PrimaryKey = null!;
                            dt.Constraints.Clear();
                            foreach (DataColumn dc in dt.Columns)
                            {
                                dc.AllowDBNull = true;
                            }
                        }
                        if (structureOnly) return dt;
                    }

                    nbRetry = 0;
                    da.Fill(dt);

                    if (dt.Columns.Count == 1)
                    {
                        if (dt.Columns[0].ColumnName.StartsWith("XML_F52E2B61"))
                        {
                            string str = "";
                            foreach (DataRow dr in dt.Rows) str += dr[0]?.ToString();
                            dt.Rows.Clear();
                            dt.Rows.Add(str);
                        }
                    }
                    FillPolyDataCumul(dt);

                    if (nothingIfZero && dt.Rows.Count == 0) return null;
                    return dt;
                }
                catch (SqlException Err)
                {
                    if (SQLError(Err, sql, warning) == "retry" && nbRetry++ < 5) continue;
                    if (throwException) throw new Exception(Err.Message);
                    return null;
                }
                catch (Exception Err)
                {
                    OnWarning(Err.Message, sql, warning);
                }
                return null;
            }
        }



        public enum SaveResponse
        {
            UnChanged=0,    /// Le dr n'a pas été changé
            SQLError = 1,   /// Une erreur SQL s'est produite
            StopEvt = 2,    /// L'evenement a été arrêté
            DrNothing = 3,  /// Le dr est null
            NoTableMain = 4, /// Il n'a pas de DestinationTable main dans la table, indispensable ou il est null
            Detached = 5,   /// Le dr a été détaché
            NoPrimaryKey = 6, /// Il n'a pas de clé primaire ou il n'a pas de valeur de référence à un enregistrement (si dr.added=True)
            Ok = 7,          /// OK tout c'est bien passé
        }



        /// <summary>Sauvegarde le datarow</summary>
        /// <param name="dr">DataRow contient la table de référence (la DestinationTable doit être renseignée)</param>
        /// <param name="warning">affiche des msgbox en cas d'erreur sql. Pour le service, laisser false</param>
        /// <param name="fieldUpdate">Mise à jour d'un seul champs : il faut sauvegarder plusieurs DataRow ensemble
        ///     vous devez choisir un champ key et vous n'enregistrez à chaque fois qu'un seul champs différent)
        ///     Valeur spéciale = "*" : tous les champs du DataRow seront mis à jour</param>
        /// <returns>SaveResponse</returns>
        public SaveResponse SaveDataRow(DataRow? dr, bool warning = false, string fieldUpdate = "")
        {
            if (dr == null) return SaveResponse.DrNothing;
            if (dr.RowState == DataRowState.Detached) return SaveResponse.Detached;
            DataTable? dt = dr.Table;
            if (dt == null) return SaveResponse.DrNothing;
            if (dt.TableName == "TableStructure") return SaveResponse.NoTableMain;
            DataTable? TableMain = dt.ExtendedProperties["TableMain"] as DataTable;
            if (TableMain == null)
            {
                OnWarning("Vous Tentez de sauvegardez un Datarow sans indication de Table Principale", "", warning);
                return SaveResponse.NoTableMain;
            }

            /// Requete DELETE
            if (dr.RowState == DataRowState.Deleted)
            {
                /// Routeur Corbeille
                if (TableMain.TableName == "ET_GLOBAL" && dt.Columns.Contains("TYPE") &&
                    TableMain.Columns.Contains("TYPE") && TableMain.Columns.Contains("TYPE_CORBEILLE") &&
                    (string)General.Isnull(dr["TYPE", DataRowVersion.Original], "") != "Corbeille")
                {
                    string t = (string?)General.Isnull(dr["TYPE", DataRowVersion.Original], "") ?? "";
                    if (!((GetDataScalar(
                        $"SELECT ISNULL(STOP_CORBEILLE, 0) FROM FLUX_TYPE WHERE FLUX_TYPE = '{t.Replace("'", "''")}'") as bool?) ?? false))
                    {
                        if (((GetDataScalar(
                                $"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL ON L.PREDECESSEUR = LL.ID WHERE E.ID = '{dr["ID", DataRowVersion.Original].ToString()?.Replace("'", "''")}'") as int?) ?? 0) == 0 &&
                            ((GetDataScalar(
                                $"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL ON L.ID = LL.PREDECESSEUR WHERE E.ID = '{dr["ID", DataRowVersion.Original].ToString()?.Replace("'", "''")}'") as int?) ?? 0) == 0 &&
                            ((GetDataScalar(
                                $"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN ET_GLOBAL EE ON E.REF_INTERNE = EE.REF_DEPART WHERE E.ID = '{dr["ID", DataRowVersion.Original].ToString()?.Replace("'", "''")}'") as int?) ?? 0) == 0)
                        {
                            dr.RejectChanges();
                            ExecuteQuery(
                                $"UPDATE ET_GLOBAL SET REF_INTERNE = '_' + REF_INTERNE WHERE REF_INTERNE LIKE '%{dr["REF_INTERNE"].ToString()?.Replace("'", "''")}' AND TYPE = 'Corbeille'");
                            if (ExecuteQuery(
                                $"UPDATE ET_GLOBAL SET TYPE = 'Corbeille', REF_INTERNE = '_' + REF_INTERNE, TYPE_CORBEILLE = '{((string)General.Isnull(dr["TYPE"], "")).Replace("'", "''")}' WHERE ID = '{dr["ID"].ToString()?.Replace("'", "''")}'") == -2)
                                return SaveResponse.SQLError;
                            dr["TYPE"] = "Corbeille";
                            dr["REF_INTERNE"] = $"_{dr["REF_INTERNE"]}";
                            OnWarning("Votre document a été mis dans la corbeille, menu Historique.", "", false);
                            return SaveResponse.Ok;
                        }
                    }
                }

                string wk = GetPrimaryWhere(dr);
                if (wk == "") return SaveResponse.NoPrimaryKey;
                if (ExecuteQuery("DELETE " + TableMain.TableName + " " + wk, warning) == -2)
                {
                    dr.RejectChanges();
                    return SaveResponse.SQLError;
                }
                else
                {
                    dr.AcceptChanges();
                    return SaveResponse.Ok;
                }
            }


            /// Requete INSERT et UPDATE
            /// Chaine des DataColumns

            string sqlI = "INSERT " + TableMain.TableName + "(";
            string sqlU = (dr.RowState != DataRowState.Added
                ? "UPDATE " + TableMain.TableName + " SET "
                : "SELECT ");
            string FieldAuto = "";
            SqlConnection cnx = new(ConnectionString);
            SqlCommand cmd = new() { Connection = cnx, CommandTimeout = 0 };
            foreach (DataColumn dc in TableMain.Columns)
            {
                if (dc.AutoIncrement) FieldAuto = dc.ColumnName;

                if (!dc.AutoIncrement & !dc.ReadOnly & dt.Columns.Contains(dc.ColumnName))
                {

                    if (dr.RowState == DataRowState.Added)
                    {
                        sqlI += "[" + dc.ColumnName + "],";
                        if (dr[dc.ColumnName] == DBNull.Value)
                        {
                            if (dc.ColumnName == "DATE_CREATION") sqlU += "GETDATE(),";
                            else if (dc.ColumnName == "CREATEUR") sqlU += "USER,";
                            else sqlU += "NULL,";
                        }
                        else
                        {
                            SqlParameter sqlValue = new("@" + dc.ColumnName, General.GetSQLType(dr, dc));
                            cmd.Parameters.Add(sqlValue);
                            sqlU += "@" + dc.ColumnName + ",";
                        }
                    }
                    else
                    {
                        /// Mise à jour des dates
                        if (dc.ColumnName == "DATE_MODIFICATION") sqlU += "[" + dc.ColumnName + "]=GETDATE(),";
                        else if (dc.ColumnName == "CREATEUR_MODIFICATION") sqlU += "[" + dc.ColumnName + "]=USER,";
                        /// Mise à jour des données modifé précedemment
                        else
                        if (((General.Isnull(dr[dc.ColumnName, DataRowVersion.Current], "")!.ToString() !=
                            General.Isnull(dr[dc.ColumnName, DataRowVersion.Original], "")!.ToString()) ||
                            General.IsBytesChanged(dc, dr) || dc.ColumnName == fieldUpdate) || fieldUpdate == "*")
                        {
                            sqlU += "[" + dc.ColumnName + "]=";
                            if (dr[dc.ColumnName] == DBNull.Value)
                            {
                                sqlU += "NULL,";
                            }
                            else
                            {
                                SqlParameter sqlValue = new("@" + dc.ColumnName, General.GetSQLType(dr, dc));
                                cmd.Parameters.Add(sqlValue);
                                sqlU += "@" + dc.ColumnName + ",";
                            }
                        }
                    }
                }
            }
            string sql;

            if (dr.RowState == DataRowState.Added) sql = sqlI[..^1] + ")" + sqlU[..^1] + (FieldAuto != "" ? "; SELECT SCOPE_IDENTITY()" : "");
            else
            {
                if (sqlU.EndsWith(" SET ")) return SaveResponse.UnChanged;
                string wk = GetPrimaryWhere(dr);
                if (wk == "")
                {
                    dr.RejectChanges();
                    return SaveResponse.NoPrimaryKey;
                }
                sql = sqlU[..^1] + wk;
            }

            /// retry we are in a loop
            cmd.CommandText = sql;
            nbRetry = 0;
            while (true)
            {
                try
                {
                    cnx.Open();
                    object? id = cmd.ExecuteScalar();
                    cnx.Close();
                    if (FieldAuto != "" && dr.RowState == DataRowState.Added)
                    {
                        if (dr.Table.Columns.Contains(FieldAuto))
                        {
                            DataColumn? dc = dr.Table.Columns[FieldAuto];
                            if (dc != null)
                            {
                                dc.AutoIncrement = false;
                                dc.ReadOnly = false;
                                dr[dc.ColumnName] = id;
                                dc.AutoIncrement = true;
                                dc.ReadOnly = true;
                            }
                        }
                    }
                    dr.AcceptChanges();
                    return SaveResponse.Ok;
                }
                catch (SqlException Err)
                {
                    string MsgErr = Err.Message.Replace("La transaction s'est terminée dans le déclencheur. Le traitement a été abandonné.", "");
                    if ((Err.Number == 3609 | Err.Number == 1205) && nbRetry++ < 5)
                    {
                        cnx.Close();
                        Thread.Sleep(1000);
                        continue;
                    }
                    if (Err.Number == 3609) { MsgErr = "L'enregistrement ne peut-être validé sur la base de données. Veuillez retenter ulterieurement"; }
                    cnx.Close();
                    dr.RejectChanges();
                    if (warning) { OnWarning(MsgErr, "", true); }
                    return SaveResponse.SQLError;
                }
            }
        }



        /// <summary>Execute une requête sql</summary>
        /// <param name="sql">Requête sql à envoyer</param>
        /// <param name="warning">Si true, appelle l'évennement erreur du serveur</param>
        /// <returns>Le nombre de lignes enregistrées (-1 en cas d'erreur), -2 si erreur de connexion</returns>
        public int ExecuteQuery(string sql, bool warning = false, int timeOut = 0)
        {
            if (sql == null) return 0;
            SqlConnection cnx = new(ConnectionString);
            SqlCommand cmd = new(sql, cnx) { CommandTimeout = timeOut };
            nbRetry = 0;
            while (true)
            {
                try
                {
                    cnx.Open();
                    int reg = cmd.ExecuteNonQuery();
                    cnx.Close();
                    return reg;
                }
                catch (SqlException Err)
                {
                    cnx.Close();
                    if (SQLError(Err, sql, warning) == "retry" && nbRetry++ < 5) continue;
                }
                catch (Exception Err)
                {
                    cnx.Close();
                    OnWarning(Err.Message, sql, warning);
                }
                break;
            }
            return -2;
        }



        /// <summary>
        /// Retourne la valeur stocké dans SYS_PARAMETRE 
        /// </summary>
        /// <param name="parameter">Nom du parametre</param>
        /// <param name="defaultValue">Valeur par défaut. 
        /// Cette valeur est insérée dans SYS_PARAMETRE si la valeur retournée est vide</param>
        /// <returns>Valeur du parametre</returns>
        public string GetParameter(string parameter, string defaultValue)
        {
            string V = (string?)GetDataScalar("SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE='"
                    + parameter.Replace("'", "''") + "'") ?? "";
            if (V == "")
            {
                ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}','{defaultValue.Replace("'", "''")}'");
                return defaultValue;
            }
            else return V;
        }



        /// <summary>
        /// Enregistre la valeur pour le paramètre dans SYS_PARAMETRE
        /// </summary>
        /// <param name="parameter">Nom du parametre</param>
        /// <param name="value">Valeur à enregistrer</param>
        public void SetParameter(string parameter, string value)
        {
            if (ExecuteQuery($"UPDATE SYS_PARAMETRE SET VALEUR = '{value.Replace("'", "''")}' WHERE SYS_PARAMETRE='{parameter.Replace("'", "''")}'") == 0)
                ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}', VALEUR = '{value.Replace("'", "''")}'");
        }



        /// <summary>
        /// Retourne la valeur pour le paramètre dans POLYCONFIG
        /// </summary>
        /// <param name="id">Parametre</param>
        /// <returns>Valeur du parametre</returns>
        public string GetConfig(string id)
        {
            return (string?)GetDataScalar("SELECT VALEUR FROM POLYCONFIG3 WHERE UTILISATEUR = USER AND PARAMETRE = '"
                    + id.Replace("'", "''") + "'") ?? "";
        }



        /// <summary>
        /// Enregistre la valeur pour le paramètre dans POLYCONFIG
        /// </summary>
        /// <param name="id">Parametre</param>
        /// <param name="value">Valeur à enregistrer</param>
        public void SetConfig(string id, string value)
        {
            ExecuteQuery("DELETE POLYCONFIG3 WHERE PARAMETRE = '" + id.Replace("'", "''") + "' AND UTILISATEUR = USER");
            if (value != null)
                if (value != "")
                    ExecuteQuery($"INSERT POLYCONFIG3(PARAMETRE, VALEUR) SELECT '{id.Replace("'", "''")}','{value.Replace("'", "''")}'");
        }



        private void FillPolyDataCumul(DataTable? dt)
        {
            string Name;

            foreach (DataColumn dc in dt!.Columns)
            {
                Name = dc.ColumnName.ToLower();
                if (Name.StartsWith("polydata_"))
                {
                    dc.ReadOnly = false;
                    Name = Name[9..];
                    FillPolyDataCumul(dt, Name[(Name.StartsWith("cumul_") ? 6 : 7)..], dc.ColumnName, !Name.StartsWith("cumul_"));
                    dc.ReadOnly = true;
                }
            }
        }



        private void FillPolyDataCumul(DataTable dt, string originField, string field, bool zOrder)
        {
            if (!dt.Columns.Contains(originField)) return;
            if (!DataColumnIsNumeric(dt.Columns[originField])) return;

            try
            {
                if (zOrder)
                {
                    decimal cumul = Convert.ToDecimal(General.Isnull(dt.Rows[0][field], 0));
                    for (int i = dt.Rows.Count - 1; !(i < 0); i--)
                    {
                        cumul += Convert.ToDecimal(General.Isnull(dt.Rows[i][originField, DataRowVersion.Original], 0));
                        dt.Rows[i][field] = cumul;
                    }
                }
                else
                {
                    decimal cumul = Convert.ToDecimal(General.Isnull(dt.Rows[0][field], 0));
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        cumul += Convert.ToDecimal(General.Isnull(dt.Rows[i][originField, DataRowVersion.Original], 0));
                        dt.Rows[i][field] = cumul;
                    }
                }
            }
            catch (Exception Err) { OnWarning(Err.Message, "", false); }
        }



        /// <summary>
        /// Retourne vrai si la DataColumn est numeric
        /// </summary>
        /// <param name="dc">Datacolumn</param>
        public static bool DataColumnIsNumeric(DataColumn dc)
        {
            return dc != null && (dc.DataType == typeof(Single) ||
                    dc.DataType == typeof(Double) ||
                    dc.DataType == typeof(Decimal) ||
                    dc.DataType == typeof(Byte) ||
                    dc.DataType == typeof(short) ||
                    dc.DataType == typeof(int) ||
                    dc.DataType == typeof(Int64));
        }



        private string SQLError(SqlException ex, string sql, bool warning = false)
        {
            LastError = ex.Message;
            if (ex.Number == 3609 | ex.Number == 1205)
            {
                Thread.Sleep(1000);
                return "retry";
            }
            else
            {
                OnWarning(ex.Message, sql, warning);
                return "";
            }
        }



        /// <summary>
        /// Retourne le where associé à un datarow
        /// </summary>
        /// <param name="dr">Datarow à controler</param>
        /// <returns>Le where correspondant si tous les enregistrement correspondent</returns>
        public string GetPrimaryWhere(DataRow? dr)
        {
            if (dr == null) return "";
            try
            {
                DataTable? tb = dr.Table.ExtendedProperties["TableMain"] as DataTable;
                if (tb == null) return "";
                string s = " WHERE ";
                foreach (DataColumn dc in tb.PrimaryKey)
                {
                    s += $"[{dc.ColumnName}]{General.ProtoTypedata(dc, dr[dc.ColumnName, (dr.RowState == DataRowState.Added ? DataRowVersion.Current : DataRowVersion.Original)], false)} AND ";
                }
                if (s==" WHERE ")
                {
                    return "";
                }
                return s[..^5];
            }
            catch (Exception Err)
            {
                OnWarning(Err.Message + ". Pensez à mettre la colonne de clé primaire dans votre requête", "", true);
                return "";
            }
        }



        private void OnWarning(string msg, string sql, bool warning)
        {
            if (warning) Warning?.Invoke(this, new PolyDataWarning(msg, "Erreur sql", sql));
        }



        /// <summary>
        /// Ajoute le compte à la base pour une connexion Sql server
        /// </summary>
        /// <param name="user">username</param>
        public void AuthorizationForUser(string user)
        {
            string bracketUser = user.Replace("]", "]]");
            ExecuteQuery("EXEC sp_addrolemember 'db_datareader', '" + user.Replace("'", "''") + "'");
            ExecuteQuery("EXEC sp_addrolemember 'db_datawriter', '" + user.Replace("'", "''") + "'");
            ExecuteQuery("ALTER AUTHORIZATION ON SCHEMA::[db_owner] TO [" + bracketUser + "]");
            ExecuteQuery("ALTER ROLE [db_owner] ADD MEMBER [" + bracketUser + "]");
            ExecuteQuery("GRANT SUBSCRIBE QUERY NOTIFICATIONS TO [" + bracketUser + "]");
            ExecuteQuery("GRANT RECEIVE ON QueryNotificationErrorsQueue TO [" + bracketUser + "]");
            ExecuteQuery("GRANT CREATE SERVICE TO [" + bracketUser + "]");
            ExecuteQuery("GRANT CREATE QUEUE TO [" + bracketUser + "]");
            ExecuteQuery("GRANT CREATE PROCEDURE TO [" + bracketUser + "]");
        }



        /// <summary>
        /// Retourne la liste des utilisateurs et groupe utilisateur dans une string
        /// Avec guillemets simple '....', '',.... pour la clause IN
        /// </summary>
        public string UserAndGroups()
        {
            string groupes = Groups ?? "";
            if (groupes != "")
            {
                groupes = groupes.Replace("'", "''");
                if (groupes.IndexOf(",") > 0) groupes = groupes.Replace(",", "','");
                if (groupes.IndexOf("|") > 0) groupes = groupes.Replace("|", "','");
                if (groupes.IndexOf(";") > 0) groupes = groupes.Replace(";", "','");
            }
            return "'" + (Username ?? "").Replace("'", "''") + "'"
                + (groupes != "" ? ",'" + groupes + "'" : "");
        }



        /// <summary>
        /// Retourne la date du serveur SQL
        /// </summary>
        /// <returns>La date du serveur ou Date du jour si le serveur n'est pas accessible</returns>
        public DateTime GetDate()
        {
            return GetDataScalar("SELECT GETDATE()") as DateTime? ?? DateTime.Now;
        }



        /// <summary>
        /// Retourne le mot de passe, vide si c'est une connexion Integrated Security=SSPI;
        /// </summary>
        public string PassWord()
        {
            string[] cnx = (ConnectionString ?? "").Split(";");
            foreach (string s in cnx)
            {
                if (s.ToLower().StartsWith("password="))
                {
                    return s[9..];
                }
            }
            return "";
        }



        /// <summary>
        /// Retourne vrai si la base de donnée a les notifications
        /// </summary>
        public bool SQLNotificationIsActive()
        {
            return GetDataScalar("SELECT IS_BROKER_ENABLED FROM SYS.DATABASES WHERE NAME = '" + (Database ?? "").Replace("'", "''") + "'") as bool? ?? false;
        }        



        /// <summary>
        /// Exec Query.sql si querry.sql a changé
        /// </summary>
        public void UpdateDataBase()
        {
            string FileQuery = "query.sql";
            string Delim = Environment.NewLine + "GO" + Environment.NewLine;
            if (Username == "dbo" && File.Exists(FileQuery))
            {
                string LastModif = new FileInfo(FileQuery).LastWriteTime.ToString();
                if (GetConfig("Update_Query") != LastModif)
                {
                    SetConfig("Update_Query", LastModif);
                    string sql = File.ReadAllText(FileQuery);
                    while (sql.IndexOf(Delim) > 0)
                    {
                        ExecuteQuery(sql[..sql.IndexOf(Delim)]);
                        sql = sql[(sql.IndexOf(Delim) + Delim.Length)..];
                    }
                    ExecuteQuery(sql);
                    ExecuteQuery("EXEC Sys_Security");
                }
            }
        }



        ///<summary>
        ///Retourne le résultat d'un formule 
        /// </summary>
        /// <param name="function">exemple : 'toto' + toto.toto + toto.toto[5]</param>
        /// <param name="boolResult">Si true, retourne un booléen Vrai, Faux</param>
        public object CompileFunction(string function, bool boolResult = false)
        {
            if (function == "") return boolResult ? false : "";
            if (General.IsNumeric(function) && function != "0" && function != "1") return function;
            string fl = function.ToLower().Replace(" ", "").Replace("'", "");
            if (TrueCond.Contains(fl)) return true;
            if (FalseCond.Contains(fl)) return false;
            if (IsTrivialEquality(fl)) return true;

            if (General.CompilResult.TryGetValue(function, out object? v)) return v;

            string sql = function;
            if (!fl.StartsWith("select") && !fl.StartsWith("exec"))
            {
                if (fl.StartsWith("iif") || fl.StartsWith("case")) sql = "SELECT (" + sql + ")";
                else sql = boolResult ? "SELECT CONVERT(Bit, IIF(" + sql + ", 1, 0))" : "SELECT (" + sql + ")";
            }
            object? result;
            try
            {
                result = GetDataScalar(sql, throwException: true);
            }
            catch
            {
                result = function;
            }
            if (result == null) result = boolResult ? false : "";
            if (boolResult) result = TrueCond.Contains($"{result ?? "".ToString()!.Replace(" ", "").Replace("'", "")}".ToLower());
            General.CompilResult.Add(function, result);
            return result;            
        }



        private async Task<string> PostWs(string sql, bool scalar = false)
        {
            try
            {
                using HttpClient httpClient = new HttpClient { Timeout = ApiTimeOut > 0 ? TimeSpan.FromMilliseconds(ApiTimeOut) : Timeout.InfiniteTimeSpan };
                var values = new Dictionary<string, string>
                {
                    { "key", ApiKey ?? "" },
                    { "query", sql },
                    { "scalar", scalar.ToString().ToLower() },
                    { "outputformat", "xml" }
                };
                var content = new FormUrlEncodedContent(values);
                var rp = await httpClient.PostAsync(ApiUrl, content).ConfigureAwait(false);
                if (rp.IsSuccessStatusCode)
                {
                    return await rp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                return "ERR:Erreur de communication";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }

        internal static bool IsTrivialEquality(string fl)
        {
            string[] values = fl.Split('=');
            return values.Length == 2 && values[0].Trim() == values[1].Trim();
        }
    }
}
