/*
 * Reads the embedded settings and release public key, then takes a mutex tied to the install
 * folder before doing anything else. It then does one of three things. It runs a headless update
 * check, which may also start the client and wait for it. In development builds it can render a
 * preview instead. Otherwise it opens the launcher window. Check modes report failure through a
 * temp file and exit code 1, while the interactive path shows a message box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObmeLio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Limits ServicePointManager to TLS 1.2 before the engine makes any web request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                Assembly me = Assembly.GetExecutingAssembly();
                string json;
                // A missing resource makes GetManifestResourceStream return null, so the
                // StreamReader constructor throws and the outer catch reports it.
                using (StreamReader reader = new StreamReader(me.GetManifestResourceStream("launcher.settings.json")))
                {
                    json = reader.ReadToEnd();
                }
                string releaseKey;
                using (StreamReader reader = new StreamReader(me.GetManifestResourceStream("release-public.xml")))
                {
                    releaseKey = reader.ReadToEnd();
                }
                Settings settings = new JavaScriptSerializer().Deserialize<Settings>(json);
                bool check = args.Contains("--check");
                // Path and manifest overrides are honoured only in development builds. The loop
                // stops one short of the end so the value read by args[++i] always exists. For
                // example, with {"--root","D:\g"}, i=0 matches and installRoot becomes "D:\g".
                if (settings.development && args.Length > 1)
                {
                    for (int i = 0; i < args.Length - 1; i++)
                    {
                        if (args[i] == "--root")
                        {
                            settings.installRoot = args[++i];
                        }
                        else if (args[i] == "--manifest")
                        {
                            settings.manifestUrl = args[++i];
                        }
                    }
                }
                // Expands variables, resolves to a full path and lowercases it, so differently
                // written forms of the same folder give the same name. The SHA-256 hex string,
                // with its dashes removed, is 64 characters with no path separators, so it fits in
                // a mutex name.
                string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.installRoot)).ToLowerInvariant()))).Replace("-", "");
                bool created;
                // "Local\" scopes the name to the current session. If created is false, another
                // launcher already holds this folder. Disposing the mutex on return releases the
                // handle.
                using (new Mutex(true, "Local\\ObmeLioLauncher-" + hash, out created))
                {
                    if (!created)
                    {
                        throw new IOException("O launcher já está aberto para esta instalação.");
                    }
                    Engine engine = new Engine(settings, releaseKey);
                    // Both check flags run the update first. Only --launch-check also starts the
                    // client.
                    if (check || args.Contains("--launch-check"))
                    {
                        engine.Update(CancellationToken.None).GetAwaiter().GetResult();
                        if (args.Contains("--launch-check"))
                        {
                            using (Process process = engine.Play(true).GetAwaiter().GetResult())
                            {
                                // Gives the client 15 seconds. A timeout kills it, and a non-zero
                                // exit code counts as a refused launch.
                                if (!process.WaitForExit(15000))
                                {
                                    process.Kill();
                                    throw new IOException("O diagnóstico de abertura expirou.");
                                }
                                if (process.ExitCode != 0)
                                {
                                    throw new IOException("O cliente recusou a autorização nativa de abertura.");
                                }
                            }
                        }
                        // Written only on success, to the install root, recording the ready build
                        // and the Downloaded value.
                        File.WriteAllText(Path.Combine(engine.Root, "check-result.json"), new JavaScriptSerializer().Serialize(new { build = engine.Ready.build, downloaded = engine.Downloaded }));
                        return 0;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    if (settings.development && args.Contains("--preview"))
                    {
                        using (LauncherForm f = new LauncherForm(engine, true))
                        {
                            // The form is placed off-screen so it can lay out and paint unseen.
                            // DoEvents handles pending messages before DrawToBitmap captures it.
                            f.ShowInTaskbar = false; f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-32000, -32000); f.Show(); Application.DoEvents();
                            using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size)); bmp.Save(Path.Combine(engine.Root, "launcher-preview.png")); }
                        }
                        return 0;
                    }
                    if (settings.development && args.Contains("--preview-window"))
                    {
                        Application.Run(new LauncherForm(engine, true));
                        return 0;
                    }
                    Application.Run(new LauncherForm(engine, false));
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // The flags are tested again from args because check is declared inside the try.
                // The diagnostic goes to the temp folder because settings may have failed before
                // the install root was known.
                if (args.Contains("--check") || args.Contains("--launch-check"))
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "obmelio-launcher-error.txt"), UserMessages.Diagnostic(ex));
                    return 1;
                }
                MessageBox.Show(UserMessages.Error(ex, "serviço Obmelio"), "ObmeLio", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return 1;
            }
        }
    }
}
