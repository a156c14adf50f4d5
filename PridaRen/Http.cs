using System.Data;
using System.Text;
using System.Threading.Tasks;

namespace PridaRen
{
    /// <summary>
    /// Classe de gestion des fonctions http (get / post)
    /// </summary>
    public static class Http
    {
        // CLIENT HTTP //
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient();

        /// <summary>
        /// Retourne une reponse sous forme de byte[] depuis l'url de l'api indiquée en paramètre
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static byte[] GetByteFromAPI(string url)
        {
            // Blocks the calling thread until the download completes; a failed request yields null
            // rather than an exception.
            return HttpGetBytes(url).Result;
        }

        /// <summary>
        /// Retourne une reponse sous forme de string depuis l'url de l'api indiquée en paramètre
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetStringFromAPI(string url, string AccessToken)
        {
            // Blocks on the async call; the result is null when the url is empty or the request
            // fails.
            return HttpGetString(url, AccessToken).Result;
        }

        /// <summary>
        /// Envoi les données à l'URL indiquée par paramètre et retourne la réponse
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string HttpPost(string url, string data, string AccessToken)
        {
            // Blocks on the async post and returns either the response body or "ERR:" and the message
            // of a request exception.
            return HttpPostString(url, data, AccessToken).Result;
        }

        /// <summary>
        /// Effectue une requete HttpGet vers l'URL indiquée en paramètre, avec élevation des autorisations.
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static async Task<string> HttpGetString(string url, string AccessToken)
        {
            // A null or empty url short-circuits to null before any client is created or any
            // request is sent.
            if (string.IsNullOrEmpty(url))
                return null;
            try
            {
                // A separate client is built per call so the authorization header stays per
                // request and is not set on the shared static client.
                using System.Net.Http.HttpClient hc = new System.Net.Http.HttpClient();
                hc.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Sq", AccessToken);
                // GetStringAsync throws on a non-success status, so any HTTP error status ends up
                // as null through the catch below.
                return await hc.GetStringAsync(url).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Effectue une requete HttpGet vers l'URL indiquée en paramètre. Retourne un byte[]
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static async Task<byte[]> HttpGetBytes(string url)
        {
            try
            {
                // Any failure, including a non-success status or an invalid url, is swallowed and
                // returned as null.
                return await httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Effectue une requete HttpGet vers l'URL indiquée en paramètre. Retourne un Stream
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static async Task<System.IO.Stream> HttpGetStream(string url)
        {
            try
            {
                // The caller owns the returned stream and must dispose it; null means the request
                // failed.
                return await httpClient.GetStreamAsync(url).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Effectue une requete HttpPost vers l'URL indiquée en paramètre, avec élevation des autorisations.
        /// </summary>
        /// <param name="url">URL de destination</param>
        /// <param name="content">Données en chaine de caractère à envoyer</param>
        /// <returns>Retourne la réponse de l'URL sollicitée</returns>
        public static async Task<string> HttpPostString(string url, string content, string AccessToken)
        {
            try
            {
                var sc = new System.Net.Http.StringContent(content, Encoding.UTF8, "application/json");
                using System.Net.Http.HttpClient hc = new System.Net.Http.HttpClient();
                hc.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Sq", AccessToken);
                // The continuations don't need the caller's context, so a caller blocking on the
                // result (HttpPost) can't deadlock.
                using var r = await hc.PostAsync(url, sc).ConfigureAwait(false);
                // The body is returned whatever the status code, so an error response reads like a
                // normal reply.
                return await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                // Only request exceptions are caught, and reported as "ERR:" text as CallApi does;
                // other failures, such as a null url, propagate to the caller.
                return "ERR:" + e.Message;
            }
        }

        /// <summary>
        /// Fonction d'appel de l'API LANDEVIK_API pour retourner une valeur scalaire par lecture en BD
        /// </summary>
        /// <param name="apiUrl">Adresse de l'API LANDEVIK</param>
        /// <param name="connectionString">Chaine de connexion à SQL</param>
        /// <param name="keyValues">Liste des autres paramètres pour l'appel de l'API</param>
        /// <param name="timeOut">Par défaut, 5 secondes de timeout</param>
        /// <returns></returns>
        public static string GetDataScalarFromLandevikApi(string apiUrl, string connectionString, System.Collections.Generic.Dictionary<string, string> keyValues, int timeOut = 5000)
        {
            // CallApi reports failures as text starting with "ERR:", which is returned as is; the
            // fallback to an empty string covers only a null result.
            return CallApi(apiUrl, connectionString, keyValues, timeOut).Result ?? "";
        }

        /// <summary>
        /// Fonction d'appel de l'API LANDEVIK_API pour retourner un résultat sous forme de DataTable par lecture en BD
        /// </summary>
        /// <param name="apiUrl">Adresse de l'API LANDEVIK</param>
        /// <param name="connectionString">Chaine de connexion à SQL</param>
        /// <param name="keyValues">Liste des autres paramètres pour l'appel de l'API</param>
        /// <param name="timeOut">Par défaut, 5 secondes de timeout</param>
        /// <returns></returns>
        public static DataTable GetDataTableFromLandevikApi(string apiUrl, string connectionString, System.Collections.Generic.Dictionary<string, string> keyValues, int timeOut = 5000)
        {
            // Mutates the caller's dictionary; an existing "outputformat" entry is kept, so a
            // non-XML format makes ReadXml fail and return null.
            if (!keyValues.ContainsKey("outputformat"))
                keyValues.Add("outputformat", "xml");
            Task<string> rp = CallApi(apiUrl, connectionString, keyValues, timeOut);
            // Error replies from CallApi begin with "ERR:" and map to null instead of being
            // parsed.
            if (rp.Result.StartsWith("ERR:"))
                return null;

            try
            {
                DataTable dt = new DataTable();
                dt.ReadXml(new System.IO.StringReader(rp.Result));

                // A "__ERR" column marks an error result from the service; such a table is dropped
                // and null returned.
                if (!dt.Columns.Contains("__ERR"))
                    return dt;
            }
            catch { return null; }

            return null;
        }

        /// <summary>
        /// Fonction d'appel de l'API LANDEVIK_API pour retourner la réponse sous forme de chaine
        /// </summary>
        /// <param name="apiUrl">Adresse de l'API LANDEVIK</param>
        /// <param name="connectionString">Chaine de connexion à SQL</param>
        /// <param name="keyValues">Liste des autres paramètres pour l'appel de l'API</param>
        /// <param name="timeOut">Par défaut, 5 secondes de timeout</param>
        /// <returns></returns>
        public static async Task<string> CallApi(string apiUrl, string connectionString, System.Collections.Generic.Dictionary<string, string> keyValues, int timeOut = 5000)
        {
            try
            {
                // The caller's dictionary gains a "key" entry here, and a key already present is
                // never replaced by the encrypted connection string.
                if (!keyValues.ContainsKey("key"))
                    keyValues.Add("key", General.Crypt(connectionString));
                // The timeout is in milliseconds; zero means no limit.
                using System.Net.Http.HttpClient client = new System.Net.Http.HttpClient()
                {
                    Timeout = timeOut > 0 ? System.TimeSpan.FromMilliseconds(timeOut) : System.Threading.Timeout.InfiniteTimeSpan
                };
                var content = new System.Net.Http.FormUrlEncodedContent(keyValues);
                var rp = await client.PostAsync(apiUrl, content).ConfigureAwait(false);

                // A non-success status returns a generic "ERR:" message without reading the body.
                if (rp.IsSuccessStatusCode)
                {
                    return await rp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                else
                    return "ERR:Erreur de communication";
            }
            catch (System.Exception ex)
            {
                // Every exception, timeouts included, is turned into an "ERR:"-prefixed string so
                // callers can test the prefix.
                return "ERR:" + ex.Message;
            }
        }

        /// <summary>
        /// Télécharge le fichier depuis l'URL indiquée en paramètre
        /// </summary>
        /// <param name="url"></param>
        public static void DownloadFile(string url, string filename)
        {
            byte[] src = GetByteFromAPI(url);
            // A failed download writes nothing, and any existing file at the target path is left
            // unchanged.
            if (src != null)
                System.IO.File.WriteAllBytes(filename, src);
        }
    }
}
