using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HSPI_TaskerLink
{
    public class LoadingTests
    {
        /// <summary>
        /// The key file and its certificate are read from a data folder beside the test assembly.
        /// </summary>
        internal static readonly string KeyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "service-account.json");
        internal static readonly string Certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "service-account.der");

        // A copy of the test key file with one field changed.
        internal static string KeyFileWith(string field, string value)
        {
            JObject json = JObject.Parse(File.ReadAllText(KeyFile));
            json[field] = value;
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json.ToString());
            return path;
        }

        [Fact]
        public void LoadsTheKeyFile()
        {
            Assert.Equal("home-test", new FcmSender(KeyFile).ProjectId);
        }

        [Fact]
        public void SettingsErrorsSayWhatIsWrong()
        {
            // A blank path counts as no file, so it fails with a message instead of a file lookup.
            Assert.Contains("No service account file", Assert.Throws<InvalidOperationException>(() => new FcmSender(" ")).Message);
            Assert.Throws<FileNotFoundException>(() => new FcmSender(KeyFile + ".missing"));
            // Like google-services.json: a project_id, but no client_email or private_key.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"project_id\":\"home-test\"}");
            Assert.Contains("missing project_id, client_email or private_key", Assert.Throws<InvalidOperationException>(() => new FcmSender(path)).Message);
        }

        [Fact]
        public void DamagedKeyFailsInTheConstructor()
        {
            // One base64 line less is still base64, but its DER runs past the end.
            List<string> lines = ((string)JObject.Parse(File.ReadAllText(KeyFile))["private_key"]).Split('\n').ToList();
            lines.RemoveAt(10);
            string path = KeyFileWith("private_key", string.Join("\n", lines));
            Assert.Contains("not a PKCS#8 RSA key", Assert.Throws<InvalidOperationException>(() => new FcmSender(path)).Message);
        }

        [Fact]
        public void Pkcs8KeySignsWhatTheCertificateVerifies()
        {
            RSAParameters key = Pkcs8.ReadRsaPrivateKey((string)JObject.Parse(File.ReadAllText(KeyFile))["private_key"]);
            RSA publicKey = new X509Certificate2(Certificate).GetRSAPublicKey();
            Assert.Equal(publicKey.ExportParameters(false).Modulus, key.Modulus);
            // The test key's D is one byte short before padding.
            Assert.Equal(256, key.D.Length);
            Assert.All(new[] { key.P, key.Q, key.DP, key.DQ, key.InverseQ }, value => Assert.Equal(128, value.Length));
            byte[] data = Encoding.ASCII.GetBytes("header.payload");
            var csp = new RSACryptoServiceProvider();
            csp.ImportParameters(key);
            // Signing with the imported key and verifying with the certificate's public key checks
            // all parameters together, not just the modulus.
            Assert.True(publicKey.VerifyData(data, csp.SignData(data, "SHA256"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    // RegisterPrefix keeps its first registration for the process, so these tests share one stand-in
    // for Google's endpoints; being one class, they run one at a time.
    public class SendTests
    {
        private static readonly GoogleStandIn Google = StartStandIn();

        private static GoogleStandIn StartStandIn()
        {
            // Port 0 lets the system pick a free port, which is released again for HttpListener to
            // bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var standIn = new GoogleStandIn(port, LoadingTests.Certificate);
            GoogleStandIn.RouteGoogleHostsTo(standIn.BaseUrl);
            return standIn;
        }

        [Fact]
        public void SendsDataMessagesWithOneToken()
        {
            int tokensBefore = Google.TokensGranted;
            var sender = new FcmSender(LoadingTests.KeyFile);
            // A non-ASCII value that looks like JSON must still arrive as the same string.
            var first = new Dictionary<string, string> { ["event"] = "door", ["state"] = "open", ["note"] = "Küche {\"x\":1}" };
            var second = new Dictionary<string, string> { ["event"] = "temp", ["value"] = "21.5" };

            // The token's spaces and newline must be trimmed away. The second send must reuse the
            // first access token, which gives exactly one more grant.
            Assert.StartsWith("projects/home-test/messages/", sender.Send("  phone-token \n", first));
            Assert.StartsWith("projects/home-test/messages/", sender.Send("phone-token", second));

            Assert.Equal(tokensBefore + 1, Google.TokensGranted);
            // Only the last two deliveries belong to this test.
            JObject[] delivered = Google.Delivered.Skip(Google.Delivered.Length - 2).ToArray();
            Assert.All(delivered, m => Assert.Equal("phone-token high", m["token"] + " " + m["android"]["priority"]));
            Assert.Equal(first, delivered[0]["data"].ToObject<Dictionary<string, string>>());
            Assert.Equal(second, delivered[1]["data"].ToObject<Dictionary<string, string>>());
        }

        [Fact]
        public void BlankPhoneTokenFailsBeforeAnyRequest()
        {
            int tokensBefore = Google.TokensGranted;
            // Null data is never reached, because the blank token must fail before any grant is
            // asked for.
            var e = Assert.Throws<InvalidOperationException>(() => new FcmSender(LoadingTests.KeyFile).Send(" ", null));
            Assert.Contains("No phone FCM token", e.Message);
            Assert.Equal(tokensBefore, Google.TokensGranted);
        }

        [Fact]
        public void RefusedGrantSaysStatusAndHost()
        {
            var sender = new FcmSender(LoadingTests.KeyFileWith("client_email", "someone-else@home-test.iam"));
            var e = Assert.Throws<InvalidOperationException>(() => sender.Send("phone-token", new Dictionary<string, string>()));
            Assert.Contains("HTTP 400 from oauth2.googleapis.com", e.Message);
            Assert.Contains("invalid_grant", e.Message);
        }
    }
}
