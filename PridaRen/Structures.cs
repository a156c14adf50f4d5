namespace PridaRen
{
    /// <summary>
    /// Basic Exchage TCP/IP Message Structure
    /// </summary>
    public class SQ_Error : EventArgs
    {
        /// <summary>
        /// Standard TCP/IP message
        /// </summary>
        public string Message;
        /// <summary>
        /// Erreur number
        /// </summary>
        public int Number;
        /// <summary>
        /// Additional parameter
        /// </summary>
        public string Info;
        /// <summary>
        /// SQ Error
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="number">Erreur number</param>
        /// <param name="info">Info additionnelle</param>
        public SQ_Error(string message, int number = 0, string info = "")
        {
            Message = message;
            Number = number;
            Info = info;
        }
    }
    /// <summary>
    /// Basic Exchage TCP/IP Message Structure
    /// </summary>
    public class SQ_Progression
    {
        /// <summary>
        /// Message renvoyé
        /// </summary>
        public string Message;
        /// <summary>
        /// Pourcentage progression
        /// </summary>
        public float Progression;
        /// <summary>
        /// SQ Progression
        /// </summary>
        /// <param name="message">Message à renvoyer</param>
        /// <param name="progression">Pourcentage progression</param>
        public SQ_Progression(string message, float progression)
        {
            Message = message;
            Progression = progression;
        }
    }
    /// <summary>
    /// Notification de changement reçue de la base de données
    /// </summary>
    public delegate void SQLNotification();
    /// <summary>
    /// Erreur remontée par PolyData
    /// </summary>
    public class PolyDataWarning : EventArgs
    {
        /// <summary>
        /// Message d'erreur
        /// </summary>
        public string Message;
        /// <summary>
        /// Titre de l'erreur
        /// </summary>
        public string Title;
        /// <summary>
        /// Requête en cause
        /// </summary>
        public string Sql;
        /// <summary>
        /// PolyData Warning
        /// </summary>
        /// <param name="message">Message d'erreur</param>
        /// <param name="title">Titre de l'erreur</param>
        /// <param name="sql">Requête en cause</param>
        public PolyDataWarning(string message, string title, string sql)
        {
            Message = message;
            Title = title;
            Sql = sql;
        }
    }
}
