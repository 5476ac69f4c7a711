/*
 * Builds folders of game files in fresh temp directories, publishes them with UpdateServer on a
 * loopback port chosen by FreePort, and hands out Settings that point at that server. Key is read
 * from the release-public.xml resource of the launcher assembly, and the tests pass it to Engine
 * for checking the signed manifests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ObmeLio.Stubs;

namespace ObmeLio.Tests {
    /// <summary>A folder of game files published by the update stand-in on a free loopback port.</summary>
    internal sealed class Published : IDisposable {
        public static readonly string Key = new StreamReader(typeof(Engine).Assembly.GetManifestResourceStream("release-public.xml")).ReadToEnd();
        public static readonly string Client = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OldObmelio-PvE-v3-DX.exe");
        /// <summary>
        /// 4194304 + 65536 is 4,259,840 bytes, 64 KiB past the 4 MiB mark.
        /// </summary>
        public const int Large = 4194304 + 65536;
        public readonly string Url;
        private readonly UpdateServer server;

        public Published(string folder, int build, bool session = false, bool maintenance = false) {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            // The version is the build number followed by ".0", so build 2 is published as "2.0".
            server = new UpdateServer(folder, build, build + ".0", port, session, maintenance);
            server.Start();
        }

        public Settings Settings(string root, string channel = "stable") {
            // sessionUrl ends in "session", the path the server answers for POST requests.
            return new Settings { manifestUrl = Url + "manifest.json", sessionUrl = Url + "session", channel = channel, installRoot = root, development = true };
        }

        public void Dispose() { server.Dispose(); }

        public static string Temp() {
            // The "N" format gives 32 hex digits with no dashes, so every call gets a new, empty
            // directory. Nothing here deletes it.
            string path = Path.Combine(Path.GetTempPath(), "obmelio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>The stand-in client, and with large a data file over 4 MiB, so it comes in ranged chunks.</summary>
        public static string Folder(bool large) {
            string folder = Temp();
            File.Copy(Client, Path.Combine(folder, "OldObmelio-PvE-v3-DX.exe"));
            if (large) {
                byte[] data = new byte[Large];
                // The fixed seed 7 makes world.pak hold the same bytes on every run.
                new Random(7).NextBytes(data);
                Directory.CreateDirectory(Path.Combine(folder, "data"));
                File.WriteAllBytes(Path.Combine(folder, "data", "world.pak"), data);
            }
            return folder;
        }

        public static int FreePort() {
            // Port 0 lets the system pick a free port, and reading LocalEndpoint after Start tells
            // which one it chose. Stop then frees the port for the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
