/*
 * Handles the network login and hashing helpers. login gathers a hardware id from WMI and sends
 * the credentials as escaped query parameters in an HTTPS GET. It then reads a JSON array and
 * treats the first element's r value of "1" as success. While that single request runs,
 * ServerCertificateValidationScope installs a global certificate callback that sends only that
 * request to ValidateSslCertificate, and removes the callback when disposed. CreateMD5 is
 * separate: it hashes a string with a fixed salt appended and returns uppercase hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using System.Net.Security;

namespace TradeManager
{
    /// <summary>
    /// Carries the values that login copies into the query string.
    /// </summary>
    public class LoginInfo
    {
        public string login;
        public string pwd;
        public string version;
        public string id;
        public string hwid;
    };

    /// <summary>
    /// Matches one element of the JSON array the auth endpoint returns; r is compared against "1".
    /// </summary>
    public class LoginResponse
    {
        public string r { set; get; }
    };
        

    public static class Utils
    {
        private static string salt = "SALT_PLACEHOLDER";
        private class HardDrive
        {
            private string model = null;
            private string type = null;
            private string serialNo = null;
            public string Model
            {
                get { return model; }
                set { model = value; }
            }
            public string Type
            {
                get { return type; }
                set { type = value; }
            }
            public string SerialNo
            {
                get { return serialNo; }
                set { serialNo = value; }
            }
        }
        private static System.Collections.ArrayList hdCollection = new System.Collections.ArrayList();
        /// <summary>
        /// Enumerates Win32_PhysicalMedia through WMI and returns the first SerialNumber that is
        /// not null. If no medium reports one, the fixed string "0" is returned instead, so the
        /// result is never null.
        /// </summary>
        private static string getid()
        {

            {
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                System.Management.ManagementObjectSearcher search = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                int n = 0;
                foreach (System.Management.ManagementObject info in search.Get())
                {
                    if (info["SerialNumber"] != null)
                        return info["SerialNumber"].ToString();
                    n++;
                }
            }
            return "0";
        }

        /// <summary>
        /// Accepts the certificate only when the chain's first status is UntrustedRoot and the last
        /// chain element, the root, has exactly this thumbprint. The thumbprint comparison ignores
        /// case. Any other first status, or any other root, returns false, so this callback accepts
        /// only the one pinned root.
        /// </summary>
        public static bool ValidateSslCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            X509Certificate2 cert = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            if (chain.ChainStatus.First().Status == X509ChainStatusFlags.UntrustedRoot
                  && cert.Thumbprint.Equals("E465D860B8C0A227B956ABF773B8E46AB3121851", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }
        /// <summary>
        /// Scopes a certificate callback to a single request object for the lifetime of a using
        /// block.
        /// </summary>
        public class ServerCertificateValidationScope : IDisposable
        {
            private readonly System.Net.Security.RemoteCertificateValidationCallback _callback;
            public ServerCertificateValidationScope(
                object request, System.Net.Security.RemoteCertificateValidationCallback callback)
            {
                    RemoteCertificateValidationCallback previous =
                        ServicePointManager.ServerCertificateValidationCallback;
                    // For the registered request, the supplied callback decides. Any other sender
                    // goes to the callback that was installed before this scope. When there was
                    // none, the connection is accepted only if there were no policy errors at all.
                    _callback = (sender, certificate, chain, errors) =>
                        ReferenceEquals(sender, request)
                            ? callback(sender, certificate, chain, errors)
                            : previous == null
                              ? errors == SslPolicyErrors.None
                              : previous(sender, certificate, chain, errors);
                // ServicePointManager's callback is process-wide, so Dispose must run to take this
                // handler off again; the using block in login guarantees that.
                ServicePointManager.ServerCertificateValidationCallback += _callback;
            }

            public void Dispose()
            {
                ServicePointManager.ServerCertificateValidationCallback -= _callback;
            }
        }

        /// <summary>
        /// Returns true only when the server's first JSON element has r == "1". Network,
        /// certificate or parse failures surface as exceptions from GetResponse or the deserializer
        /// rather than as false.
        /// </summary>
        public static bool login(string login, string pwd)
        {
            string id = getid();
            LoginInfo info = new LoginInfo();
            info.login = login;
            info.pwd = pwd;
            info.version = "1";
            info.id = "1";
            info.hwid = id;
            string json = JsonConvert.SerializeObject(info);

            string responseStr = string.Empty;
            // Login, password and hwid are percent-escaped, and null login or password become
            // empty strings. version and id are fixed at "1" and are not escaped.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://auth.manager.example/auth?login=" + Uri.EscapeDataString(info.login ?? "") + "&pass=" + Uri.EscapeDataString(info.pwd ?? "") +
                "&version=" + info.version + "&id=" + info.id + "&hwid=" + Uri.EscapeDataString(info.hwid));
            request.AutomaticDecompression = DecompressionMethods.GZip;
            HttpWebResponse response;
            // The scope covers only GetResponse, because the TLS handshake, and therefore
            // certificate validation, happens there.
            using (new ServerCertificateValidationScope(request, ValidateSslCertificate))
                response = (HttpWebResponse)request.GetResponse();
            using (Stream stream = response.GetResponseStream())

            using (StreamReader reader = new StreamReader(stream))
            {
                responseStr = reader.ReadToEnd();
            }

            List<LoginResponse> r = JsonConvert.DeserializeObject<List<LoginResponse>>(responseStr);
            if (r.First().r == "1")
                return true;
            else
                return false;
        }

        /// <summary>
        /// The salt is appended before hashing, so equal inputs give equal 32-character hashes.
        /// Encoding.ASCII turns any non-ASCII character into '?', so such characters are not told
        /// apart from one another.
        /// </summary>
        public static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                string s = input + salt;
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(s);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" gives two uppercase hex digits per byte, e.g. 10 becomes "0A", so 16
                    // MD5 bytes become 32 characters.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }

}
