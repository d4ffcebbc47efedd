// STAND-IN, not Google: Google's OAuth token endpoint and the FCM v1 send endpoint cannot be reached
// here, so this HttpListener program on 127.0.0.1 plays both. Start: mono GoogleStandIn.exe PORT CERT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HSPI_TaskerLink
{
    internal sealed class GoogleStandIn
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly RSA _publicKey;
        private readonly string _clientEmail;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly List<JObject> _delivered = new List<JObject>();

        // The certificate (CN = client_email) is all it knows of the account, as Google has only its public key.
        public GoogleStandIn(int port, string certificatePath)
        {
            var certificate = new X509Certificate2(certificatePath);
            _publicKey = certificate.GetRSAPublicKey();
            _clientEmail = certificate.GetNameInfo(X509NameType.SimpleName, false);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }
        public int TokensGranted { get { lock (_tokens) return _tokens.Count; } }
        public JObject[] Delivered { get { lock (_delivered) return _delivered.ToArray(); } }

        // Points the fixed Google hosts at a stand-in, in this process; a prefix's first registration holds.
        public static void RouteGoogleHostsTo(string baseUrl)
        {
            var redirect = new Redirect { BaseUrl = baseUrl.TrimEnd('/') };
            WebRequest.RegisterPrefix("https://fcm.googleapis.com/", redirect);
            WebRequest.RegisterPrefix("https://oauth2.googleapis.com/", redirect);
        }

        private static void Main(string[] args)
        {
            Console.WriteLine("Google stand-in on " + new GoogleStandIn(int.Parse(args[0]), args[1]).BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                int status = 200;
                JObject answer;
                try
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    answer = path == "/token" ? Grant(body) : Deliver(path, context.Request.Headers["Authorization"], body);
                }
                catch (Exception e)
                {
                    status = e is UnauthorizedAccessException ? 401 : 400;
                    answer = path == "/token"
                        ? new JObject { ["error"] = "invalid_grant", ["error_description"] = e.Message }
                        : new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = e.Message } };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        // A JWT bearer grant signed by the account's key, with its email as iss, the FCM scope and an
        // exp still to come, earns a new random access token.
        private JObject Grant(string form)
        {
            Dictionary<string, string> fields = form.Split('&').Select(p => p.Split('='))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Last()));
            if (fields["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer")
                throw new InvalidDataException("Expected a jwt-bearer grant.");
            string[] parts = fields["assertion"].Split('.');
            if (!_publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Invalid JWT signature.");
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            if ((string)claims["iss"] != _clientEmail)
                throw new InvalidDataException("Unknown issuer " + claims["iss"]);
            if (!((string)claims["scope"]).Split(' ').Contains("https://www.googleapis.com/auth/firebase.messaging"))
                throw new InvalidDataException("The scope does not name firebase.messaging.");
            // Only the signature, iss, scope and exp are checked here. Google's token endpoint
            // also requires aud to be its token URL and an iat, and takes exp no later than an
            // hour after iat.
            if ((long)claims["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                throw new InvalidDataException("The JWT has expired.");
            string token = Guid.NewGuid().ToString("N");
            lock (_tokens)
                _tokens.Add(token);
            return new JObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" };
        }

        // messages:send wants an issued bearer, a phone token and data values that are all strings.
        private JObject Deliver(string path, string authorization, string body)
        {
            lock (_tokens)
                if (authorization?.StartsWith("Bearer ") != true || !_tokens.Contains(authorization.Substring(7)))
                    throw new UnauthorizedAccessException("Unknown bearer token.");
            Match project = Regex.Match(path, "^/v1/projects/([^/]+)/messages:send$");
            var message = (JObject)JObject.Parse(body)["message"];
            if (!project.Success || string.IsNullOrEmpty((string)message["token"])
                || message["data"]?.Values().Any(v => v.Type != JTokenType.String) == true)
                throw new InvalidDataException("Expected a token and string data values.");
            Console.WriteLine(message.ToString(Formatting.None));
            lock (_delivered)
            {
                _delivered.Add(message);
                // Message names count deliveries from 1 across the whole run. FCM returns its own
                // message ids instead.
                return new JObject { ["name"] = "projects/" + Uri.UnescapeDataString(project.Groups[1].Value) + "/messages/" + _delivered.Count };
            }
        }

        private static byte[] FromBase64Url(string text)
        {
            return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + "==".Substring(0, (4 - text.Length % 4) % 4));
        }

        private sealed class Redirect : IWebRequestCreate
        {
            public string BaseUrl;

            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(BaseUrl + uri.PathAndQuery);
            }
        }
    }
}
