/*
 * Binds a launcher installation to a per-server 2048-bit RSA key held in the Windows software key
 * storage provider, and uses that key to get a session ticket. Authorize checks the endpoint and
 * derives an audience from it. It then opens or creates the key for that audience and sends three
 * JSON POSTs in order: register, challenge and authorize. The device identity is a hash of the
 * public key, and the server must echo it back. The challenge must match the values sent and
 * arrive within 90 seconds before its fields are signed in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObmeLio {
    public static class DeviceInstallation {
        /// <summary>
        /// Serializer limit shared by every request body and response parse in this class.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8192 };
        /// <summary>
        /// SHA-256 of the audience's UTF-8 bytes as 64 lowercase hex characters, so each server
        /// authority gets its own fixed-length key name.
        /// </summary>
        public static string KeyName(string audience) { using (SHA256 h = SHA256.Create()) { return "ObmeLio.Installation." + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(audience))).Replace("-", "").ToLowerInvariant(); } }
        public static CngKey OpenKey(string audience) {
            string name = KeyName(audience);
            CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
            // Only a missing key is created; its export policy None keeps the private key
            // non-exportable.
            if (!CngKey.Exists(name, provider, CngKeyOpenOptions.None)) {
                var create = new CngKeyCreationParameters {
                    Provider = provider,
                    KeyCreationOptions = CngKeyCreationOptions.None,
                    KeyUsage = CngKeyUsages.Signing,
                    ExportPolicy = CngExportPolicies.None
                };
                // Requests a 2048-bit key, the size PublicKey later requires as a 256-byte
                // modulus.
                create.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                try { return CngKey.Create(CngAlgorithm.Rsa, name, create); }
                catch (CryptographicException) {
                    // If creation failed but the key now exists, for example because another
                    // process created it after the check, control falls through to open it;
                    // otherwise the error is rethrown.
                    if (!CngKey.Exists(name, provider, CngKeyOpenOptions.None)) { throw; }
                }
            }
            CngKey key = CngKey.Open(name, provider, CngKeyOpenOptions.None);
            // An existing key with any other export policy is disposed before throwing, so the
            // caller never receives or leaks it.
            if (key.ExportPolicy != CngExportPolicies.None) { key.Dispose(); throw new CryptographicException("Installation key has an unexpected export policy."); }
            return key;
        }
        public static Dictionary<string, string> PublicKey(CngKey key) {
            using (var rsa = new RSACng(key)) {
                RSAParameters p = rsa.ExportParameters(false);
                if (p.Modulus.Length != 256) { throw new CryptographicException("Invalid installation key size."); }
                return new Dictionary<string, string> { { "n", Convert.ToBase64String(p.Modulus) }, { "e", Convert.ToBase64String(p.Exponent) } };
            }
        }
        public static string Identity(Dictionary<string, string> value) {
            // The text is a versioned header plus base64 n and e, each ending in a newline. Its
            // hash is the deviceId the server must return during registration.
            string text = "OBMELIO-DEVICE-KEY-1\n" + value["n"] + "\n" + value["e"] + "\n";
            using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
        }
        public static byte[] SigningText(Dictionary<string, object> proof) {
            var text = new StringBuilder("OBMELIO-DEVICE-PROOF-1\n");
            // The field order and newline framing must match what the verifier rebuilds. A missing
            // field throws KeyNotFoundException. Invariant culture keeps numbers such as build and
            // expiresUtc free of locale formatting.
            foreach (string name in new[] { "audience", "deviceId", "challengeId", "nonce", "build", "channel", "manifestHash", "expiresUtc" }) { text.Append(Convert.ToString(proof[name], CultureInfo.InvariantCulture)).Append('\n'); }
            return Encoding.UTF8.GetBytes(text.ToString());
        }
        private static async Task<Dictionary<string, object>> Post(string url, object data) {
            // Redirects are refused, so each request reaches only the endpoint URL that Authorize
            // validated.
            var request = (HttpWebRequest)WebRequest.Create(url); request.Method = "POST"; request.ContentType = "application/json"; request.UserAgent = "ObmeLioLauncher/1"; request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(data)); request.ContentLength = payload.Length;
            using (Stream requestStream = await request.GetRequestStreamAsync()) { await requestStream.WriteAsync(payload, 0, payload.Length); }
            using (var response = (HttpWebResponse)await request.GetResponseAsync()) using (Stream responseStream = response.GetResponseStream()) using (var buffer = new MemoryStream()) {
                var chunk = new byte[1024]; int count;
                // The size check runs before each write and caps the body at 4096 bytes; with 4000
                // bytes buffered, a 1024-byte chunk throws.
                while ((count = await responseStream.ReadAsync(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + count > 4096) { throw new IOException("Invalid installation authorization response."); } buffer.Write(chunk, 0, count); }
                return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer.ToArray()));
            }
        }
        public static void ValidateChallenge(Dictionary<string, object> proof, string audience, string device, int build, string channel, string manifest, TimeSpan elapsed) {
            // Elapsed time covers the challenge round trip, and a negative value is rejected as
            // well.
            if (elapsed < TimeSpan.Zero || elapsed >= TimeSpan.FromSeconds(90)) { throw new IOException("A autorização da instalação demorou demais. Clique em Jogar novamente."); }
            try {
                // Echoed fields must equal what was sent. challengeId must be 32 lowercase hex
                // characters, the nonce must decode to 32 bytes, and expiresUtc must be positive.
                if (Convert.ToString(proof["audience"]) != audience || Convert.ToString(proof["deviceId"]) != device || Convert.ToInt32(proof["build"]) != build || Convert.ToString(proof["channel"]) != channel || Convert.ToString(proof["manifestHash"]) != manifest || Convert.ToInt64(proof["expiresUtc"]) <= 0 || !Regex.IsMatch(Convert.ToString(proof["challengeId"]), "^[0-9a-f]{32}$") || Convert.FromBase64String(Convert.ToString(proof["nonce"])).Length != 32) { throw new IOException("A resposta de autorização da instalação não corresponde a este launcher. Baixe o launcher oficial atualizado."); }
            } catch (KeyNotFoundException) { throw new IOException("Resposta de autorização da instalação incompleta."); }
            catch (FormatException) { throw new IOException("Resposta de autorização da instalação inválida."); }
            catch (InvalidCastException) { throw new IOException("Resposta de autorização da instalação inválida."); }
            catch (OverflowException) { throw new IOException("Resposta de autorização da instalação inválida."); }
        }
        public static async Task<string> Authorize(string url, int build, string channel, string manifest, string root) {
            Uri endpoint = new Uri(url);
            // Accepts HTTPS, or plain HTTP only to a loopback host, and rejects user info, query
            // and fragment.
            if ((endpoint.Scheme != "https" && !(endpoint.Scheme == "http" && endpoint.IsLoopback)) || endpoint.UserInfo != "" || endpoint.Query != "" || endpoint.Fragment != "") { throw new IOException("Installation authorization requires HTTPS or a local test endpoint."); }
            string audience = endpoint.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
            using (CngKey key = OpenKey(audience)) {
                Dictionary<string, string> publicKey = PublicKey(key);
                string identity = Identity(publicKey);
                Dictionary<string, object> registration = await Post(url, new { command = "register", build, channel, manifest, publicKey });
                // The server must return the locally computed identity, tying the registration to
                // this key.
                if (Convert.ToString(registration["deviceId"]) != identity) { throw new IOException("Invalid installation registration."); }
                string status = Convert.ToString(registration["status"]);
                Directory.CreateDirectory(root);
                // Written before the approval check, so a pending or rejected installation still
                // leaves its identity on disk; each run overwrites it.
                File.WriteAllText(Path.Combine(root, "installation-reference.json"), Json.Serialize(new { deviceId = identity, status, audience }));
                if (status != "approved") { throw new IOException("Installation " + status + ". Approval reference: " + identity); }
                // Started before the challenge request so that network time counts toward the
                // 90-second limit.
                Stopwatch challengeTimer = Stopwatch.StartNew();
                Dictionary<string, object> challenge = await Post(url, new { command = "challenge", deviceId = identity, build, channel, manifest });
                ValidateChallenge(challenge, audience, identity, build, channel, manifest, challengeTimer.Elapsed);
                string signature;
                // RSA PKCS#1 v1.5 over SHA-256 of the validated challenge's signing text, made
                // with the same key whose public half was registered.
                using (var signer = new RSACng(key))
                    signature = Convert.ToBase64String(signer.SignData(SigningText(challenge), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Dictionary<string, object> authorized = await Post(url, new { command = "authorize", deviceId = identity, challengeId = challenge["challengeId"], signature, build, channel, manifest });
                string ticket = Convert.ToString(authorized["ticket"]);
                // A null ticket becomes empty and fails the 32-character lowercase hex check.
                if (!Regex.IsMatch(ticket ?? "", "^[0-9a-f]{32}$")) { throw new IOException("Invalid installation session grant."); }
                return ticket;
            }
        }
    }
}
