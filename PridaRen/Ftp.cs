using FluentFTP;
using System.Net;

namespace PridaRen
{
    public static class Ftp
    {
        /// <summary>
        /// Retourne la liste des fichiers du répertoire FTP correspondant à l'extension indiquée
        /// </summary>
        /// <param name="ftp"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GetFiles(string ftp, string user, string password)
        {
            try
            {
                ftp = GetValidFtpName(ftp);
                string searchextension = ftp[(ftp.LastIndexOf("/") + 1)..].Split(".")[^1];
                string ret = "";
                using FtpClient ftpClient = GetNewFtpClient(ftp, user, password);
                ftpClient.Connect();

                foreach (FtpListItem f in ftpClient.GetListing($"{ftp[(ftp.IndexOf("/") + 1)..ftp.LastIndexOf("/")]}/"))
                {
                    // The extension match ignores case, and "*" matches every entry.
                    if (f.Name.EndsWith(searchextension, System.StringComparison.OrdinalIgnoreCase) || searchextension == "*")
                    {
                        // Keeps the text after the last space of the name, then prefixes it with
                        // the host and directory, e.g. "host/dir/a.csv".
                        ret = $"{ret}{ftp[0..ftp.LastIndexOf("/")]}/{f.Name[(f.Name.LastIndexOf(" ") + 1)..]}{System.Environment.NewLine}";
                    }
                }

                ftpClient.Disconnect();
                // Removes the trailing newline.
                if (ret.Length > 0)
                    ret = ret[0..(ret.Length - System.Environment.NewLine.Length)];
                return ret;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Supprime le fichier indiqué en paramètre
        /// </summary>
        /// <param name="ftp"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        public static bool? DeleteFile(string ftp, string user, string password)
        {
            try
            {
                ftp = GetValidFtpName(ftp);
                using FtpClient ftpClient = GetNewFtpClient(ftp, user, password);
                ftpClient.Connect();
                // The path after the first slash, relative to the host, is deleted; any exception,
                // including a failed connection, yields false.
                ftpClient.DeleteFile(ftp[(ftp.IndexOf("/") + 1)..]);
                ftpClient.Disconnect();
                return true;
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Retire le préfixe "ftp://" du début de la chaine
        /// </summary>
        /// <param name="ftp"></param>
        /// <returns></returns>
        public static string GetValidFtpName(string ftp)
        {
            return ftp.StartsWith("ftp://", System.StringComparison.CurrentCultureIgnoreCase) ? ftp[6..] : ftp;
        }

        /// <summary>
        /// Instancie un objet FTPClient avec les valeurs affectées
        /// </summary>
        /// <param name="ftp"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static FtpClient GetNewFtpClient(string ftp, string user, string password)
        {
            // The host is the text before the first slash, so a value without any slash throws
            // here.
            return new FtpClient
            {
                Host = ftp[..ftp.IndexOf("/")],
                Credentials = new NetworkCredential(user, password)
            };
        }
    }
}
