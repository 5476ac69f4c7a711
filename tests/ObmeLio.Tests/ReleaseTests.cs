/*
 * Drives Engine.Update and Engine.Play against UpdateServer. The cases are a first install, a
 * repeat with nothing to fetch, a repair after local damage, a new build that reuses files, and
 * refusals for a wrong key, a wrong channel, an older build and maintenance. Each test keeps one
 * install root across several Published servers run in turn, so a later build sees the state the
 * earlier ones left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ObmeLio;
using Xunit;

namespace ObmeLio.Tests {
    public class UpdateTests {
        [Fact]
        public async Task InstallsRepairsAndReusesFiles() {
            string folder = Published.Folder(true), root = Published.Temp();
            // The expected download is the whole publication: world.pak plus the copied client
            // executable.
            long size = Published.Large + new FileInfo(Published.Client).Length;
            using (var published = new Published(folder, 1)) {
                var engine = new Engine(published.Settings(root), Published.Key);
                await engine.Update(CancellationToken.None);
                Assert.Equal(1, engine.Ready.build);
                Assert.Equal(size, engine.Downloaded);
                Assert.Contains("\"build\":1", File.ReadAllText(Path.Combine(root, "current.json")));
                string world = Path.Combine(engine.ReadyDirectory, "data", "world.pak");
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "data", "world.pak")), File.ReadAllBytes(world));

                await engine.Update(CancellationToken.None);
                // The same build over an intact installation finds nothing to fetch.
                Assert.Equal(0, engine.Downloaded);

                File.WriteAllText(world, "changed");
                File.Delete(Path.Combine(engine.ReadyDirectory, "OldObmelio-PvE-v3-DX.exe"));
                // Both files are damaged, one overwritten and one deleted, so the repair downloads
                // both again in full and Downloaded equals size once more.
                await engine.Update(CancellationToken.None);
                Assert.Equal(size, engine.Downloaded);
                Assert.Equal(Engine.Hash(Path.Combine(folder, "data", "world.pak")), Engine.Hash(world));
            }
            // The same folder is republished as build 2, so every file keeps its hash. The new
            // release installs with nothing downloaded and still contains world.pak.
            using (var published = new Published(folder, 2)) {
                var engine = new Engine(published.Settings(root), Published.Key);
                await engine.Update(CancellationToken.None);
                Assert.Equal(2, engine.Ready.build);
                Assert.Equal(0, engine.Downloaded);
                Assert.True(File.Exists(Path.Combine(engine.ReadyDirectory, "data", "world.pak")));
            }
        }

        [Fact]
        public async Task RefusesReleasesItMustNotInstall() {
            string folder = Published.Folder(false), root = Published.Temp();
            using (var published = new Published(folder, 2)) {
                string otherKey;
                // This is a fresh key pair, and only its public half is kept. The server's
                // signature cannot verify against it, and ThrowsAnyAsync also accepts subclasses
                // of CryptographicException.
                using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; otherKey = rsa.ToXmlString(false); }
                await Assert.ThrowsAnyAsync<CryptographicException>(() => new Engine(published.Settings(root), otherKey).Update(CancellationToken.None));
                // The server publishes only "stable", so settings that ask for "beta" are refused.
                IOException channel = await Assert.ThrowsAsync<IOException>(() => new Engine(published.Settings(root, "beta"), Published.Key).Update(CancellationToken.None));
                Assert.Contains("incompatível", channel.Message);
                // Neither refused update wrote current.json.
                Assert.False(File.Exists(Path.Combine(root, "current.json")));
                // Installing build 2 here gives the next block a newer release to refuse a
                // rollback from.
                await new Engine(published.Settings(root), Published.Key).Update(CancellationToken.None);
            }
            using (var published = new Published(folder, 1)) {
                IOException rollback = await Assert.ThrowsAsync<IOException>(() => new Engine(published.Settings(root), Published.Key).Update(CancellationToken.None));
                Assert.Contains("versão antiga", rollback.Message);
                // After the refused rollback, current.json still records build 2.
                Assert.Contains("\"build\":2", File.ReadAllText(Path.Combine(root, "current.json")));
            }
            // Build 3 is newer, yet the maintenance status alone is enough to refuse it.
            using (var published = new Published(folder, 3, maintenance: true)) {
                IOException maintenance = await Assert.ThrowsAsync<IOException>(() => new Engine(published.Settings(root), Published.Key).Update(CancellationToken.None));
                Assert.Contains("manutenção", maintenance.Message);
            }
        }
    }

    public class PlayTests {
        [Fact]
        public async Task GetsATicketAndStartsTheClient() {
            using (var published = new Published(Published.Folder(false), 1, session: true)) {
                var engine = new Engine(published.Settings(Published.Temp()), Published.Key);
                // In this fresh root nothing is installed yet, and Play is expected to throw.
                await Assert.ThrowsAsync<IOException>(() => engine.Play(true));
                await engine.Update(CancellationToken.None);
                using (Process client = await engine.Play(true)) {
                    // The server's ticket is 16 random bytes written as 32 lowercase hex digits.
                    // Play passes it to the client in OBMELIO_SESSION.
                    Assert.Matches("^[0-9a-f]{32}$", client.StartInfo.EnvironmentVariables["OBMELIO_SESSION"]);
                    Assert.True(client.WaitForExit(15000));
                    Assert.Equal(0, client.ExitCode);
                }
            }
        }
    }
}
