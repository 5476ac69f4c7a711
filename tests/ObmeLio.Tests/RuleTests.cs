using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ObmeLio;
using Xunit;

namespace ObmeLio.Tests {
    public class SafePathTests {
        /// <summary>
        /// Each path is refused for a different reason: it leaves the root with "..", uses a
        /// backslash, is drive-relative, is rooted, uses the reserved Windows device name CON, or
        /// ends in a dot.
        /// </summary>
        [Theory]
        [InlineData("../outside.dll")]
        [InlineData("data\\world.pak")]
        [InlineData("c:world.pak")]
        [InlineData("/etc/passwd")]
        [InlineData("data/CON.txt")]
        [InlineData("data/world.")]
        public void RefusesPathsThatLeaveOrBreakTheInstallation(string relative) {
            Assert.Throws<IOException>(() => Engine.SafePath(Published.Temp(), relative));
        }

        [Fact]
        public void MapsAGoodPathUnderTheRoot() {
            string root = Published.Temp();
            // Forward slashes in the manifest path become platform separators under the root.
            Assert.Equal(Path.Combine(root, "data", "world.pak"), Engine.SafePath(root, "data/world.pak"));
        }
    }

    public class UserMessagesTests {
        [Fact]
        public void NetworkFailuresGiveTheirCodes() {
            Assert.EndsWith("(CON-01)", UserMessages.Error(new WebException("x", WebExceptionStatus.NameResolutionFailure), "servidor"));
            // The timeout is wrapped in an AggregateException, yet it still gets its own code, so
            // Error must look inside the aggregate.
            Assert.EndsWith("(CON-02)", UserMessages.Error(new AggregateException(new WebException("x", WebExceptionStatus.Timeout)), "servidor"));
        }

        [Fact]
        public async Task AFailedConnectionGivesItsCodeAndNoAddress() {
            var engine = new Engine(new Settings { manifestUrl = "http://127.0.0.1:" + Published.FreePort() + "/manifest.json", channel = "stable", installRoot = Published.Temp(), development = true }, Published.Key);
            Exception error = await Assert.ThrowsAnyAsync<Exception>(() => engine.Update(CancellationToken.None));
            // The text names the service passed in and gives the code, but never the port or URL
            // that failed.
            Assert.Equal("Não foi possível conectar ao servidor de atualizações. Verifique sua conexão e tente novamente. (CON-03)", UserMessages.Error(error, "servidor de atualizações"));
        }

        [Fact]
        public async Task AnHttpStatusGivesItsCode() {
            using (var published = new Published(Published.Folder(false), 1)) {
                Settings settings = published.Settings(Published.Temp());
                settings.manifestUrl = published.Url + "missing.json";
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => new Engine(settings, Published.Key).Update(CancellationToken.None));
                Assert.EndsWith("(HTTP 404)", UserMessages.Error(error, "servidor de atualizações"));
            }
        }

        [Fact]
        public void ServerAddressesAreRedacted() {
            string text = UserMessages.Error(new IOException("https://updates.obmelio.example:8443/v1/manifest.json game.obmelio.example/login ou 203.0.113.76:7000 falharam"));
            // Each address form is replaced by a bracketed label: a full URL with port and path, a
            // bare host with a path, and an IP with a port.
            Assert.Equal("[servidor de atualizações] [servidor do jogo] ou [serviço Obmelio] falharam", text);
        }
    }

    public class DeviceInstallationTests {
        /// <summary>
        /// The nonce is 32 zero bytes in base64, and expiresUtc is a number of seconds held as a
        /// long.
        /// </summary>
        private static Dictionary<string, object> Proof() {
            return new Dictionary<string, object> {
                { "audience", "https://game.obmelio.example" }, { "deviceId", "device" }, { "challengeId", "0123456789abcdef0123456789abcdef" },
                { "nonce", Convert.ToBase64String(new byte[32]) }, { "build", 7 }, { "channel", "stable" }, { "manifestHash", "hash" }, { "expiresUtc", 1700000000L } };
        }

        private static void Validate(Dictionary<string, object> proof, TimeSpan elapsed) {
            // The expected values here must match those in Proof(); the tests change one field at
            // a time to make them differ.
            DeviceInstallation.ValidateChallenge(proof, "https://game.obmelio.example", "device", 7, "stable", "hash", elapsed);
        }

        [Fact]
        public void IdentityAndSigningTextKeepTheirLayout() {
            // The expected hex digest is pinned, so any change to how Identity builds its input
            // changes the result and fails this test.
            Assert.Equal("5df83b9aab6bf67bffca6e14f6100fdc2489b53623e5dd5561b84eb6f527b173", DeviceInstallation.Identity(new Dictionary<string, string> { { "n", "bW9kdWx1cw==" }, { "e", "AQAB" } }));
            // The signing text is a fixed tag followed by each field on its own line in a fixed
            // order, each ending in "\n", with build and expiresUtc written as plain numbers.
            Assert.Equal("OBMELIO-DEVICE-PROOF-1\nhttps://game.obmelio.example\ndevice\n0123456789abcdef0123456789abcdef\n" + Convert.ToBase64String(new byte[32]) + "\n7\nstable\nhash\n1700000000\n",
                System.Text.Encoding.UTF8.GetString(DeviceInstallation.SigningText(Proof())));
        }

        [Fact]
        public void ChallengeMustEchoTheRequestInTime() {
            Validate(Proof(), TimeSpan.FromSeconds(1));
            // An elapsed time of 1 s is accepted and 90 s is refused as too slow.
            Assert.Contains("demorou", Assert.Throws<IOException>(() => Validate(Proof(), TimeSpan.FromSeconds(90))).Message);
            // Each change breaks the match: build off by one, challengeId in upper case (so the
            // comparison is case-sensitive), and a nonce one byte short.
            foreach (var change in new[] { new KeyValuePair<string, object>("build", 8), new KeyValuePair<string, object>("challengeId", "0123456789ABCDEF0123456789ABCDEF"), new KeyValuePair<string, object>("nonce", Convert.ToBase64String(new byte[31])) }) {
                var proof = Proof(); proof[change.Key] = change.Value;
                Assert.Contains("não corresponde", Assert.Throws<IOException>(() => Validate(proof, TimeSpan.Zero)).Message);
            }
            var missing = Proof(); missing.Remove("channel");
            // A missing field is reported as incomplete, not as a mismatch.
            Assert.Contains("incompleta", Assert.Throws<IOException>(() => Validate(missing, TimeSpan.Zero)).Message);
            var malformed = Proof(); malformed["nonce"] = "não é base64";
            Assert.Contains("inválida", Assert.Throws<IOException>(() => Validate(malformed, TimeSpan.Zero)).Message);
        }

        [Fact]
        public async Task AuthorizeRefusesPlainHttpAwayFromThisMachine() {
            // Plain HTTP to a host that is not this machine is refused, and the message names
            // HTTPS.
            IOException error = await Assert.ThrowsAsync<IOException>(() => DeviceInstallation.Authorize("http://game.obmelio.example/session", 7, "stable", "hash", Published.Temp()));
            Assert.Contains("HTTPS", error.Message);
        }
    }

    public class LaunchGateTests {
        [Fact]
        public async Task StartRefusesAMalformedTicket() {
            var start = new ProcessStartInfo("OldObmelio-PvE-v3-DX.exe") { UseShellExecute = false };
            // The upper-case ticket has the right length but is still refused, as is a null
            // ticket. This matches the lowercase hex that the server issues.
            await Assert.ThrowsAsync<IOException>(() => LaunchGate.Start(start, "0123456789ABCDEF0123456789ABCDEF"));
            await Assert.ThrowsAsync<IOException>(() => LaunchGate.Start(start, null));
        }
    }
}
