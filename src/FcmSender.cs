using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSPI_TaskerLink
{
    /// <summary>
    /// Direct FCM v1 HTTP sender for private/self-hosted use.
    ///
    /// This deliberately does NOT use the Firebase Admin .NET SDK. That SDK is
    /// .NET Standard 2.0 and drags in Google.Apis/gRPC surface that is painful
    /// inside HomeSeer's old plugin host. For FCM we only need an OAuth2 JWT
    /// bearer grant plus one HTTPS POST.
    /// </summary>
    internal sealed class FcmSender
    {
        private const string FcmScope = "https://www.googleapis.com/auth/firebase.messaging";

        private readonly object _tokenLock = new object();
        private string _accessToken;
        private DateTime _accessTokenExpiresUtc = DateTime.MinValue;
        private readonly string _projectId;
        private readonly string _clientEmail;
        private readonly string _tokenUri;
        private readonly RSAParameters _key;

        public string ProjectId { get { return _projectId; } }

        /// <summary>
        /// This runs once per process before the first sender is created. Setting the flag with OR
        /// adds TLS 1.2 without removing protocols already enabled.
        /// </summary>
        static FcmSender()
        {
            // .NET 4.6.2 defaults may not negotiate TLS1.2 for old Mono/HomeSeer
            // builds.
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public FcmSender(string serviceAccountJsonPath)
        {
            // A blank path and a missing file are reported separately, so the settings error says
            // which one applies.
            if (string.IsNullOrWhiteSpace(serviceAccountJsonPath))
                throw new InvalidOperationException("No service account file is set in TaskerLink settings.");
            if (!File.Exists(serviceAccountJsonPath))
                throw new FileNotFoundException("Service account file not found: " + serviceAccountJsonPath);

            JObject svc = JObject.Parse(File.ReadAllText(serviceAccountJsonPath));
            _projectId = (string)svc["project_id"];
            _clientEmail = (string)svc["client_email"];
            // If the key file has no token_uri, the standard Google endpoint is used. The same
            // value is also the JWT audience.
            _tokenUri = (string)svc["token_uri"] ?? "https://oauth2.googleapis.com/token";
            string pem = (string)svc["private_key"];
            if (string.IsNullOrEmpty(_projectId) || string.IsNullOrEmpty(_clientEmail) || string.IsNullOrEmpty(pem))
                throw new InvalidOperationException("The service account file is missing project_id, client_email or private_key. Use the JSON key downloaded for the 'tasker' service account, not google-services.json.");
            // The PEM is parsed once here, so a malformed key fails at construction instead of on
            // the first send.
            _key = Pkcs8.ReadRsaPrivateKey(pem);
        }

        public string Send(string deviceToken, IDictionary<string, string> data)
        {
            if (string.IsNullOrWhiteSpace(deviceToken))
                throw new InvalidOperationException("No phone FCM token is set in TaskerLink settings.");

            // Every data value is a string, so the Android side receives each entry as a plain
            // key/value string.
            var message = new JObject
            {
                ["message"] = new JObject
                {
                    ["token"] = deviceToken.Trim(),
                    // FCM data messages are strings only. Put JSON in specific
                    // fields when the Android side needs structured payloads.
                    ["android"] = new JObject { ["priority"] = "high" },
                    ["data"] = JObject.FromObject(data)
                }
            };

            // The project id is escaped because it is inserted as a URL path segment.
            string resp = Post("https://fcm.googleapis.com/v1/projects/" + Uri.EscapeDataString(_projectId) + "/messages:send", "application/json", message.ToString(Formatting.None), GetAccessToken());
            // The message resource name is returned when FCM supplies one. Otherwise the raw
            // response text is returned.
            return (string)JObject.Parse(resp)["name"] ?? resp;
        }

        private string GetAccessToken()
        {
            // Holding the lock across the network call keeps two callers from
            // both doing the full RSA sign + token round-trip; it's one
            // round-trip per token lifetime, so there's nothing useful for the
            // callers to do in parallel.
            lock (_tokenLock)
            {
                // The cached token is reused only while the clock is before the early-refresh
                // cutoff. Past that point a new JWT is signed and exchanged while the lock is
                // still held.
                if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiresUtc)
                    return _accessToken;

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
                var claims = new JObject
                {
                    ["iss"] = _clientEmail,
                    ["scope"] = FcmScope,
                    ["aud"] = _tokenUri,
                    ["iat"] = now,
                    ["exp"] = now + 3600
                };
                string payload = Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
                string unsigned = header + "." + payload;
                // The signature covers the ASCII bytes of "header.payload". Both parts are
                // base64url, so they contain only ASCII characters.
                string jwt = unsigned + "." + Base64Url(Sign(Encoding.ASCII.GetBytes(unsigned)));

                string form = "grant_type=" + Uri.EscapeDataString("urn:ietf:params:oauth:grant-type:jwt-bearer")
                            + "&assertion=" + Uri.EscapeDataString(jwt);
                // The token request passes no bearer, so it is sent without an Authorization
                // header.
                JObject tok = JObject.Parse(Post(_tokenUri, "application/x-www-form-urlencoded", form, null));
                _accessToken = (string)tok["access_token"];
                // If the response has no expires_in, the token is treated as lasting 3600 s.
                int expiresIn = ((int?)tok["expires_in"]).GetValueOrDefault(3600);
                // Token lifetime is ~3600s; refreshing a few minutes early keeps
                // the in-flight message from racing expiry.
                _accessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 300));
                if (string.IsNullOrEmpty(_accessToken))
                    throw new InvalidOperationException(
                          "Google did not return an access token: " + tok);
                return _accessToken;
            }
        }

        private byte[] Sign(byte[] data)
        {
            try
            {
                // A new provider is created for every signature. The key is kept only as
                // RSAParameters, so nothing native outlives the call.
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(_key);
                    return rsa.SignData(data, HashAlgorithmName.SHA256,
                                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                // CNG is not available everywhere (e.g. Mono); fall back to the
                // AES-capable CSP, which supports SHA-256 signatures, and to the
                // default CSP if that cannot be created.
                RSACryptoServiceProvider csp;
                try
                {
                    // If this provider cannot be created, the default CSP is tried next.
                    csp = new RSACryptoServiceProvider(new CspParameters(24));
                }
                catch (Exception)
                {
                    csp = new RSACryptoServiceProvider();
                }
                using (csp)
                {
                    // The imported key lives only in this provider instance and is not left in a
                    // named key container.
                    csp.PersistKeyInCsp = false;
                    csp.ImportParameters(_key);
                    return csp.SignData(data, HashAlgorithmName.SHA256,
                                        RSASignaturePadding.Pkcs1);
                }
            }
        }

        private static string Post(string url, string contentType, string body, string bearer)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            // A 20 s limit applies to getting the request stream and response, and separately to
            // each stream read or write.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            if (bearer != null)
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;

            byte[] data = Encoding.UTF8.GetBytes(body);
            // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII bodies
            // are framed correctly.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            HttpWebResponse errorResponse = null;
            // Only WebExceptions that carry an HTTP response are rewrapped with the status and
            // body. Timeouts and connection failures propagate as the original WebException.
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null))
                    return reader.ReadToEnd();
            }
            catch (WebException e) when ((errorResponse = e.Response as HttpWebResponse) != null)
            {
                string errorBody;
                using (var reader = new StreamReader(errorResponse.GetResponseStream() ?? Stream.Null))
                    errorBody = reader.ReadToEnd();
                throw new InvalidOperationException(string.Format("HTTP {0} from {1}: {2}", (int)errorResponse.StatusCode, new Uri(url).Host, errorBody), e);
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            // This converts standard Base64 to the unpadded URL-safe alphabet that JWT requires,
            // for example "+/8=" becomes "-_8".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
