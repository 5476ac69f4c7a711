/*
 * A fixed-size WinForms launcher window that draws scaled artwork behind its controls, runs the
 * engine's update on a background task and then lets the user start game clients. The constructor
 * installs two engine callbacks that post status text, percentages and transfer figures onto the
 * UI thread. Two flags, busy during an update and launching during a client start, combine with a
 * once-per-second count of running clients to decide which buttons are enabled. An update runs
 * when the window is first shown, when the check button is clicked, and when the timer sees the
 * last client close, but it refuses to start while any client from the install folder is open.
 */
using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

[assembly: AssemblyVersion("1.2.0.0")]

namespace ObmeLio {
    public class LauncherForm : Form {
        private readonly Engine engine;
        private readonly Label status = new Label(), version = new Label(), transfer = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button play = new Button(), check = new Button();
        /// <summary>
        /// Created fresh by each RefreshRelease and disposed in its finally, so it is only live
        /// while busy is true, which is the only time FormClosing calls Cancel on it.
        /// </summary>
        private CancellationTokenSource cancel;
        private bool busy, launching;
        /// <summary>
        /// Client count from the last timer tick or launch; a drop from above zero to zero marks
        /// that the user has closed every client.
        /// </summary>
        private int previousClientCount;
        private readonly System.Windows.Forms.Timer clientWatch = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly Image artwork;
        private static Color Gold = Color.FromArgb(216, 181, 111), Bg = Color.FromArgb(16,24,21), Card = Color.FromArgb(28,43,35), Green = Color.FromArgb(130,221,155);

        protected override void OnPaintBackground(PaintEventArgs args) {
            if (artwork == null) { base.OnPaintBackground(args); return; }
            Rectangle r = ClientRectangle;
            if (r.Width <= 0 || r.Height <= 0) return;
            // Cover scaling: the larger ratio makes the image fill both dimensions. For an 880x540
            // area and a 1920x1080 image, max(0.458, 0.5) is 0.5, giving a centred 960x540 drawing
            // with 40 px cropped on each side.
            float scale = Math.Max((float)r.Width / artwork.Width, (float)r.Height / artwork.Height);
            float width = artwork.Width*scale, height = artwork.Height*scale;
            args.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            args.Graphics.DrawImage(artwork, (r.Width-width)/2f, (r.Height-height)/2f, width, height);
            using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.Transparent, Color.FromArgb(190, 8, 14, 20),
                            System.Drawing.Drawing2D.LinearGradientMode.Vertical)) {
                // The overlay stays fully transparent over the top 36%, then darkens to alpha 155
                // at 70% and 190 at the bottom, behind the labels and buttons.
                fade.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend {
                    Colors = new[] { Color.FromArgb(0, 8, 14, 20), Color.FromArgb(0, 8, 14, 20),
                    Color.FromArgb(155, 8, 14, 20), Color.FromArgb(190, 8, 14, 20) },
                    Positions = new[] { 0f, .36f, .70f, 1f } };
                args.Graphics.FillRectangle(fade, r);
            }
            // At y=304 the line sits just above the title label at 324, between the artwork and
            // the controls.
            using (var pen = new Pen(Color.FromArgb(95, 148, 111))) args.Graphics.DrawLine(pen, 40, 304, r.Width-40, 304);
        }

        protected override void Dispose(bool disposing) {
            // The timer is stopped before disposal so no tick runs against a form being torn down;
            // artwork is a Bitmap the form created, so the form disposes it.
            if (disposing) { clientWatch.Stop(); clientWatch.Dispose(); if (artwork != null) artwork.Dispose(); }
            base.Dispose(disposing);
        }

        public LauncherForm(Engine value, bool preview = false) {
            // Copying into a new Bitmap lets both the resource stream and the decoded image be
            // disposed at once. If the resource is missing, artwork stays null and
            // OnPaintBackground falls back to the plain background colour.
            using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-background.png"))
            if (image != null) using (Image loaded = Image.FromStream(image)) artwork = new Bitmap(loaded);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ShowIcon = true; DoubleBuffered = true; engine = value; Text = "OBMELIO • Launcher"; ClientSize = new Size(880, 540);
            MinimumSize = MaximumSize = Size; StartPosition = FormStartPosition.CenterScreen; BackColor = Bg;
            ForeColor = Color.White; Font = new Font("Segoe UI", 10); MaximizeBox = false; AutoScaleMode = AutoScaleMode.Dpi;
            version.BackColor = status.BackColor = transfer.BackColor = Color.Transparent;

            Label title=new Label{Text="OBMELIO  /  LAUNCHER OFICIAL",Location=new Point(43,324),Size=new Size(410,22),BackColor=Color.Transparent,ForeColor=Gold,Font=new Font("Segoe UI",9,FontStyle.Bold)};
            Controls.Add(title);
            version.Location=new Point(560,324); version.Size=new Size(273,22); version.TextAlign=ContentAlignment.TopRight; version.ForeColor=Color.FromArgb(181,197,183); version.Font=new Font("Segoe UI",9); version.Text="Verificando versão"; Controls.Add(version);
            status.Location = new Point(43,354); status.Size = new Size(790,47); status.ForeColor = Gold; status.Font = new Font("Segoe UI", 12, FontStyle.Bold); status.Text = "Preparando seu cliente..."; Controls.Add(status);
            transfer.Location = new Point(43,405); transfer.Size = new Size(790,19); transfer.ForeColor = Color.FromArgb(168,188,173); transfer.Font = new Font("Segoe UI",9); transfer.Text="Seus arquivos são conferidos antes de jogar."; Controls.Add(transfer);
            progress.Location = new Point(43, 429); progress.Size = new Size(790, 6); Controls.Add(progress);
            play.Text = "JOGAR"; play.Location = new Point(607, 456); play.Size = new Size(226, 50); play.BackColor = Green; play.ForeColor = Bg;
            play.FlatStyle = FlatStyle.Flat; play.FlatAppearance.BorderSize = 0; play.FlatAppearance.MouseOverBackColor=Color.FromArgb(161,237,181);
            play.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            play.Enabled = false; Controls.Add(play);
            check.Text = "Verificar e reparar"; check.Location = new Point(43, 456); check.Size = new Size(202, 50); check.BackColor = Card; check.ForeColor=Color.FromArgb(203,222,207);
            check.FlatStyle = FlatStyle.Flat; check.FlatAppearance.BorderColor=Color.FromArgb(81,112,90); Controls.Add(check);
            // The engine may report from the worker thread that runs Update, so the changes are
            // posted with BeginInvoke. The percent is clamped to 0–100 before it reaches the
            // ProgressBar, and exactly 100 turns the status green.
            engine.Progress = (text, percent) => { if (IsDisposed) return; BeginInvoke(new Action(() => { status.Text = text; status.ForeColor = percent == 100 ? Color.FromArgb(144, 232, 168) : Gold; progress.Value = Math.Max(0, Math.Min(100, percent)); })); };
            // Byte counts are divided by 1048576 to show MB; for example 5242880 of 10485760 bytes
            // at 1048576 bytes per second shows 5.0 of 10.0 MB at 1.0 MB/s.
            engine.TransferProgress = (count, total, speed) => { if (IsDisposed) return; BeginInvoke(new Action(() => { transfer.Text = string.Format("{0:0.0} de {1:0.0} MB  ·  {2:0.0} MB/s", count / 1048576.0, total / 1048576.0, speed / 1048576.0); })); };
            // Preview mode never updates, watches clients or launches; it only shows a ready
            // state.
            if (!preview) Shown += async (sender, args) => await RefreshRelease();
            check.Click += async (sender, args) => { if (!preview) await RefreshRelease(); }; play.Font = new Font("Segoe UI", 11, FontStyle.Bold); play.Click += async (sender, args) => {
                if (preview) return;
                launching = true; play.Enabled = false;
                // launching blocks RefreshRelease and both buttons while Play is awaited. Only the
                // returned Process object is disposed. previousClientCount is taken after the
                // start so the timer can later see the count fall to zero.
                try { using (Process _ = await engine.Play(false)) { previousClientCount = RunningClients(); status.Text = "Cliente iniciado. Boa aventura!"; status.ForeColor=Color.FromArgb(144,232,168); } }
                catch (Exception error) { status.Text = UserMessages.Error(error, "serviço de acesso ao jogo"); status.ForeColor=Color.FromArgb(255,168,151); }
                finally { launching = false; RefreshClientButtons(); }
            };
            clientWatch.Tick += async (sender, args) => {
                // finished is true only on the step from some clients to none, which then triggers
                // an update unless one is already running.
                int count=RunningClients(); bool finished=previousClientCount>0 && count==0; previousClientCount=count; RefreshClientButtons();
                if (finished && !busy) await RefreshRelease();
            };
            if (!preview) clientWatch.Start(); else {
                version.Text="Versão · prévia"; status.Text="Cliente atualizado. Pronto para jogar."; status.ForeColor=Green;
                transfer.Text="Tudo pronto. Seu mundo está esperando."; play.Enabled=true; progress.Value=100;
            }
            // Closing during an update is refused and the token is signalled; the user must close
            // again after RefreshRelease's finally has cleared busy.
            FormClosing += (sender, args) => { if (busy) { args.Cancel = true; cancel.Cancel(); status.Text = "Cancelando com segurança. Feche novamente ao concluir."; } };
        }

        private int RunningClients() {
            // The trailing separator keeps a sibling folder that shares a prefix from matching, so
            // a root of C:\Game does not match C:\Game2\.
            int count = 0; string root = engine.Root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            foreach (Process process in Process.GetProcessesByName("OldObmelio-PvE-v3-DX")) using (process) {
                // A process whose module path cannot be read still counts, so it keeps blocking
                // updates; one that exits between listing and inspection is skipped.
                try { if (!process.HasExited && process.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) count++; }
                catch (System.ComponentModel.Win32Exception) { count++; } catch (InvalidOperationException) { }
            }
            return count;
        }
        private void RefreshClientButtons() {
            // Play needs engine.Ready, which is set only by a successful update; check stays
            // disabled while any client is running.
            int count=RunningClients(); play.Text=count>0?"ABRIR OUTRO CLIENTE":"JOGAR"; play.Enabled=!busy && !launching && engine.Ready!=null; check.Enabled=!busy&&!launching&&count==0;
        }

        private async Task RefreshRelease() {
            // This guard stops overlapping runs from the Shown, click and timer triggers.
            if (busy || launching) return;
            if (RunningClients()>0) { status.Text="Feche todos os clientes antes de atualizar."; RefreshClientButtons(); return; }
            busy = true; play.Enabled = check.Enabled = false; cancel = new CancellationTokenSource();
            // Update runs on the thread pool, and the code after the await resumes on the UI
            // thread, so it can set the labels and read engine.Ready.version directly.
            try { await Task.Run(() => engine.Update(cancel.Token)); version.Text = "Versão " + engine.Ready.version; transfer.Text="Tudo pronto. Seu mundo está esperando."; play.Enabled=true; }
            catch (OperationCanceledException) { status.Text = "Atualização cancelada. A instalação anterior foi preservada."; }
            catch (Exception error) { status.Text = UserMessages.Error(error, "servidor de atualizações"); status.ForeColor=Color.FromArgb(255,168,151); }
            finally { busy=false; RefreshClientButtons(); cancel.Dispose(); }
        }
    }
}
