using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ObmeLio;
using Xunit;

namespace ObmeLio.Tests {
    public class ProgramTests {
        /// <summary>
        /// Every argument is wrapped in quotes so that temp paths with spaces stay single
        /// arguments. The wait is capped at 90 s, so a launcher that hangs fails the assertion
        /// instead of blocking the test run.
        /// </summary>
        private static int Run(string session, params string[] args) {
            var start = new ProcessStartInfo("mono", "\"" + typeof(Engine).Assembly.Location + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
            // The variable is removed first so that a value inherited from the test process cannot
            // reach the launcher or the client it starts. With null, the variable stays absent.
            start.EnvironmentVariables.Remove("OBMELIO_SESSION");
            if (session != null) start.EnvironmentVariables["OBMELIO_SESSION"] = session;
            using (Process process = Process.Start(start)) {
                Assert.True(process.WaitForExit(90000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void CheckAndLaunchCheckPassAgainstTheServer() {
            using (var published = new Published(Published.Folder(false), 1)) {
                string root = Published.Temp(), manifest = published.Url + "manifest.json";
                Assert.Equal(0, Run(null, "--check", "--root", root, "--manifest", manifest));
                Assert.Contains("\"build\":1", File.ReadAllText(Path.Combine(root, "check-result.json")));
                // Deleting the file makes the next assertion read what --launch-check wrote, not
                // what is left over from --check.
                File.Delete(Path.Combine(root, "check-result.json"));
                Assert.Equal(0, Run(null, "--launch-check", "--root", root, "--manifest", manifest));
                // This second run uses the same root as the check run, and it is expected to
                // report that nothing was downloaded.
                Assert.Contains("\"downloaded\":0", File.ReadAllText(Path.Combine(root, "check-result.json")));
                // The client refuses a malformed session, and the launch check fails with it.
                Assert.Equal(1, Run("não-é-um-ticket", "--launch-check", "--root", root, "--manifest", manifest));
                Assert.Contains("recusou", File.ReadAllText(Path.Combine(Path.GetTempPath(), "obmelio-launcher-error.txt")));
            }
        }

        [Fact]
        public void CheckFailsWithNothingListening() {
            string root = Published.Temp();
            // FreePort hands back a port it has already released, so nothing answers there. The
            // check must exit 1 and must not write check-result.json.
            Assert.Equal(1, Run(null, "--check", "--root", root, "--manifest", "http://127.0.0.1:" + Published.FreePort() + "/manifest.json"));
            Assert.False(File.Exists(Path.Combine(root, "check-result.json")));
        }

        [Fact]
        public void PreviewWritesAPicture() {
            string root = Published.Temp();
            Assert.Equal(0, Run(null, "--preview", "--root", root));
            Assert.True(new FileInfo(Path.Combine(root, "launcher-preview.png")).Length > 0);
        }

        [Fact]
        public void WindowInstallsRepairsAndCancelsOnClose() {
            // With a large folder, world.pak is over 4 MiB, so a repair has a big file to fetch
            // while the form is being closed.
            using (var published = new Published(Published.Folder(true), 1)) {
                string root = Published.Temp();
                var engine = new Engine(published.Settings(root), Published.Key);
                string seen = "";
                // Application.Run needs an STA thread with its own message loop. SetApartmentState
                // must be called before Start.
                var thread = new Thread(() => {
                    using (var form = new LauncherForm(engine)) {
                        var poll = new System.Windows.Forms.Timer { Interval = 50 };
                        var clock = Stopwatch.StartNew();
                        int step = 0;
                        poll.Tick += (sender, args) => {
                            // The controls are found by their order on the form: the third Label
                            // is the status, the first Button is play and the last Button is
                            // check. Reordering the form breaks these lookups.
                            string status = form.Controls.OfType<Label>().ElementAt(2).Text;
                            Button play = form.Controls.OfType<Button>().First(), check = form.Controls.OfType<Button>().Last();
                            if (step == 0 && status == "Cliente atualizado. Pronto para jogar." && play.Enabled) {
                                seen += "ready;"; step = 1;
                                // Deleting world.pak from the ready release and clicking check
                                // starts a repair download of that file.
                                File.Delete(Path.Combine(engine.ReadyDirectory, "data", "world.pak"));
                                check.PerformClick();
                            }
                            else if (step == 1 && status == "Baixando arquivos do jogo...") { step = 2; form.Close(); if (!form.IsDisposed) seen += "kept open;"; }
                            else if (step == 2 && status == "Atualização cancelada. A instalação anterior foi preservada.") { seen += "cancelled;"; step = 3; }
                            // The 60 s limit stops the timer and closes the form if a state never
                            // shows up. At step 3 the close comes after the cancellation has
                            // ended.
                            if (step == 3 || clock.Elapsed > TimeSpan.FromSeconds(60)) { poll.Stop(); form.Close(); }
                        };
                        poll.Start();
                        Application.Run(form);
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(thread.Join(90000));
                // Any missing state makes the string shorter, so the test fails. For example,
                // "ready;cancelled;" means the form closed during the download instead of staying
                // open.
                Assert.Equal("ready;kept open;cancelled;", seen);
                // Even after the cancelled repair, Current() still names the release that was
                // ready before it.
                Assert.Equal("releases/" + Path.GetFileName(engine.ReadyDirectory), engine.Current().directory);
            }
        }
    }
}
