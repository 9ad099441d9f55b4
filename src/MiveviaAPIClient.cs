/*
 * Reaches the server in two ways. A WebClient subclass sends a Basic Authorization header on every
 * request and is kept statically once an account call succeeds. A shared RestSharp client is
 * rebuilt whenever the host or the stored credentials change. APICredentials keeps the user name
 * and password in user settings, saving on every set and protecting the password with DPAPI for
 * the current user.
 */
using ExcelDna.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Serialization;
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace SyneDex
{
    /// <summary>
    /// The Mivevia web API client: a WebClient carrying the user's credentials, and a RestSharp client for the JSON API.
    /// </summary>
    public class MiveviaAPIClient : WebClient
    {
        /// <summary>
        /// Set only by a successful Login; null until then and after any failed attempt.
        /// </summary>
        private static MiveviaAPIClient loggedInClient;
        private static RestClient restSharpClient;
        /// <summary>
        /// Host, user name and password joined with newlines; a change in any of them makes the
        /// next RestSharpClient access build a new client.
        /// </summary>
        private static string restSharpClientKey;

        /// <summary>
        /// Enums are written and read by name rather than by number.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        };

        public MiveviaAPIClient(string userName, string password)
        {
            Encoding = Encoding.UTF8;
            // The header value is "Basic " plus the Base64 of "user:password" in UTF-8.
            Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        public string Host => Properties.Settings.Default.MiveviaHost;

        public bool IsPremiumUserExcludingFreeTrials { get; private set; }

        /// <summary>
        /// The logged-in client; logs in with the stored credentials when there are some, and with prompt, asks for them when it has to.
        /// </summary>
        public static MiveviaAPIClient GetLoggedInClient(bool prompt = true)
        {
            // Stored credentials are tried silently first. The Credentials dialog is shown only
            // when that leaves no client and prompt is true, and the result can still be null.
            if (loggedInClient == null && !string.IsNullOrEmpty(APICredentials.StoredUserName))
                Login(APICredentials.StoredUserName, APICredentials.storedPassword);
            if (loggedInClient == null && prompt)
                new Credentials(true).ShowDialog();
            return loggedInClient;
        }

        /// <summary>
        /// Logs in with these credentials; gives the server's answer (OK when logged in).
        /// </summary>
        public static HttpStatusCode Login(string userName, string password)
        {
            // Cleared first, so a failed attempt never leaves the previous account's client in
            // place.
            loggedInClient = null;
            var client = new MiveviaAPIClient(userName, password);
            try
            {
                // A successful account call is what counts as logging in; its premium flag is
                // copied onto the client.
                var account = JsonConvert.DeserializeObject<Account>(client.DownloadString($"https://{client.Host}/api/account"));
                client.IsPremiumUserExcludingFreeTrials = account.IsPremiumUserExcludingFreeTrials;
                loggedInClient = client;
                LogDisplay.RecordLine("Logged in as {0}", userName);
                return HttpStatusCode.OK;
            }
            catch (WebException ex)
            {
                LogDisplay.RecordLine("Login failed for {0}: {1}", userName, ex.Message);
                // The server's HTTP status when it answered, such as Unauthorized;
                // ServiceUnavailable when the request failed without any response.
                return (ex.Response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.ServiceUnavailable;
            }
        }

        public static RestClient RestSharpClient
        {
            get
            {
                var key = string.Join("\n", Properties.Settings.Default.MiveviaHost, APICredentials.StoredUserName, APICredentials.storedPassword);
                if (restSharpClient == null || key != restSharpClientKey)
                {
                    // Missing credentials become empty strings for the authenticator.
                    var client = new RestClient($"https://{Properties.Settings.Default.MiveviaHost}/")
                    {
                        Authenticator = new HttpBasicAuthenticator(APICredentials.StoredUserName ?? "", APICredentials.storedPassword ?? "")
                    };
                    client.UseSerializer(() => new NewtonsoftRestSerializer());
                    restSharpClient = client;
                    restSharpClientKey = key;
                }
                return restSharpClient;
            }
        }

        public Stream CBOpenRead(string url) => OpenRead(url);

        public string CBUploadString(Uri uri, string json)
        {
            // The JSON content type is set only for this upload and removed in finally, so later
            // downloads on the same client do not send it.
            Headers[HttpRequestHeader.ContentType] = "application/json";
            try
            {
                return UploadString(uri, json);
            }
            finally
            {
                Headers.Remove(HttpRequestHeader.ContentType);
            }
        }

        /// <summary>
        /// Empty or null data means a GET; otherwise the data goes out with UploadString's default
        /// POST.
        /// </summary>
        public string GetResultsFromServer(string url, string data) =>
            string.IsNullOrEmpty(data) ? DownloadString(url) : UploadString(url, data);

        [DataContract]
        private class Account
        {
            [DataMember(Name = "isPremiumUserExcludingFreeTrials")]
            public bool IsPremiumUserExcludingFreeTrials { get; set; }
        }

        // JSON through Newtonsoft, so the [DataContract] names are the wire names.
        private class NewtonsoftRestSerializer : IRestSerializer
        {
            public string[] SupportedContentTypes { get; } = { "application/json", "text/json", "*+json" };
            public DataFormat DataFormat => DataFormat.Json;
            public string ContentType { get; set; } = "application/json";
            public string Serialize(object obj) => JsonConvert.SerializeObject(obj, JsonSettings);
            public string Serialize(Parameter parameter) => Serialize(parameter.Value);
            /// <summary>
            /// Responses are read with the same settings, so enum names deserialize back to their
            /// values.
            /// </summary>
            public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content, JsonSettings);
        }
    }

    public static class APICredentials
    {
        public static string StoredUserName
        {
            get => Properties.Settings.Default.StoredUserName;
            set
            {
                // Each assignment is saved to the settings file at once.
                Properties.Settings.Default.StoredUserName = value;
                Properties.Settings.Default.Save();
            }
        }

        // Kept in the user settings file encrypted for this user (DPAPI), not in plain text.
        public static string storedPassword
        {
            get
            {
                var stored = Properties.Settings.Default.StoredPassword;
                try
                {
                    // An empty value is returned as it is; otherwise it is Base64-decoded and
                    // unprotected for the current Windows user.
                    return string.IsNullOrEmpty(stored) ? stored : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
                {
                    return stored;   // saved in plain text by an earlier version; encrypted when next saved
                }
            }
            set
            {
                // Null or empty is stored unchanged, which clears the password; other values are
                // encrypted, then Base64-encoded to fit the string setting.
                Properties.Settings.Default.StoredPassword = string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
                Properties.Settings.Default.Save();
            }
        }

        public static bool DebugMode => Properties.Settings.Default.DebugMode;
    }
}
