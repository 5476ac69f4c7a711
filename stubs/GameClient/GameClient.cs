// Stand-in for the game client OldObmelio-PvE-v3-DX.exe, for development and tests only: it is
// no game. It reports what the launcher handed it, answers the launcher's guard check and
// otherwise stays running for a minute, as a game would.
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObmeLio.Stubs {
    internal static class GameClient {
        private static int Main(string[] args) {
            string session = Environment.GetEnvironmentVariable("OBMELIO_SESSION");
            Console.WriteLine("OldObmelio stand-in: arguments [" + string.Join(" ", args) + "], OBMELIO_SESSION " + (session == null ? "absent" : "received"));
            if (Array.IndexOf(args, "--obmelio-guard-check") >= 0) return session == null || Regex.IsMatch(session, "^[0-9a-f]{32}$") ? 0 : 1;
            Thread.Sleep(60000);
            return 0;
        }
    }
}
