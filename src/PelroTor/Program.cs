/*
 * Runs a tray-resident PDF signing helper. Main handles uninstall, optionally copies the program
 * to the install folder and relaunches it, and registers it. It then uses a named mutex so only
 * one instance runs, and any later launch sets a named event to make the running instance show its
 * window. TrayContext owns a hidden form that carries work onto the UI thread, plus the tray icon
 * and menu, the Server and the Windows autostart registry value. Static helpers pull the holder
 * name and document number from a certificate, export its chain as DER, and pick output file names
 * that don't overwrite existing files. ChooseDialog lets the user pick a certificate, and Log
 * appends to a size-capped text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace PelroTor
{
    static class Program
    {
        public const string Version = "1.4.0";
        /// <summary>
        /// Port is also quoted in the startup error message shown when Server.Start throws.
        /// </summary>
        public const int Port = 65178;

        public static readonly string[] AllowedOrigins = { "https://galvenia.com.br", "https://www.galvenia.com.br" };

        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Stays null until a TrayContext has been constructed; after that it posts
        /// ShowMainAndChoose to the UI thread through the hidden owner form.
        /// </summary>
        public static Action OpenSignHandler;

        /// <summary>
        /// Loads the embedded icon at the requested size; a missing resource or any load error
        /// falls back to SystemIcons.Shield, so callers always get an icon.
        /// </summary>
        public static Icon AppIcon(Size size)
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelroTor.icon.ico"))
                    if (s != null) return new Icon(s, size);
            }
            catch { }
            return SystemIcons.Shield;
        }

        /// <summary>
        /// The Local\ prefix scopes both names to the current session; the mutex marks the running
        /// instance and the event asks it to show its window.
        /// </summary>
        public const string ShowEventName = @"Local\PelroTorShow";
        public const string MutexName = @"Local\PelroTor";

        public static void SignalShow()
        {
            try
            {
                // -1 lets any process take the foreground, so the running instance can bring its
                // window to the front when woken.
                AllowSetForegroundWindow(-1);
                // When no instance has created the event yet, ev is null and only a log line is
                // written.
                EventWaitHandle.TryOpenExisting(ShowEventName, out var ev);
                if (ev != null) { ev.Set(); ev.Dispose(); }
                else Log.Write("sinal: evento nao encontrado");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Revocation checks are off and every verification flag is ignored, so a chain is built
        /// even for untrusted or expired certificates, and the result of Build is not checked.
        /// Self-signed elements after the first are skipped, so leaf, intermediate, self-signed
        /// root yields [leaf, intermediate]. A self-signed leaf is still kept because the list is
        /// empty at that point, and an empty chain falls back to the leaf alone.
        /// </summary>
        public static List<byte[]> ChainDer(X509Certificate2 cert)
        {
            var list = new List<byte[]>();
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                chain.Build(cert);
                foreach (var el in chain.ChainElements)
                {
                    var c = el.Certificate;
                    if (c.Subject == c.Issuer && list.Count > 0) continue;
                    list.Add(c.RawData);
                }
            }
            if (list.Count == 0) list.Add(cert.RawData);
            return list;
        }

        /// <summary>
        /// Cuts a trailing ":digits" suffix at the first colon, e.g. "NOME:12345678901" becomes
        /// "NOME"; if any non-digit follows that colon the name is returned unchanged.
        /// </summary>
        public static string HolderName(X509Certificate2 cert)
        {
            var n = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject;
            var i = n.IndexOf(':');
            if (i > 0 && n.Substring(i + 1).All(char.IsDigit)) n = n.Substring(0, i);
            return n;
        }

        /// <summary>
        /// Uses the last colon: 11 digits give "CPF …", 14 give "CNPJ …", and any other length, a
        /// non-digit, or no colon gives null.
        /// </summary>
        public static string HolderDoc(X509Certificate2 cert)
        {
            try
            {
                var n = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject;
                var i = n.LastIndexOf(':');
                if (i <= 0) return null;
                var d = n.Substring(i + 1).Trim();
                if (d.Length == 0 || !d.All(char.IsDigit)) return null;
                if (d.Length == 11) return "CPF " + SignatureSheet.FormatDoc(d);
                if (d.Length == 14) return "CNPJ " + SignatureSheet.FormatDoc(d);
            }
            catch { }
            return null;
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Asks the shell for a known folder by id and uses it only if the call succeeds and the
        /// folder exists. Otherwise it tries UserProfile\Downloads, then the Personal folder.
        /// </summary>
        public static string DownloadsFolder()
        {
            try
            {
                IntPtr p;
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
                {
                    var path = Marshal.PtrToStringUni(p);
                    // The shell allocates the string with CoTaskMem, so it is freed here after
                    // being copied into a managed string.
                    Marshal.FreeCoTaskMem(p);
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
                }
            }
            catch { }
            var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(f) ? f : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Writes "&lt;stem&gt;_assinado.pdf" into the downloads folder and counts up from 2 while
        /// the name is taken, e.g. contrato.pdf gives contrato_assinado (2).pdf when
        /// contrato_assinado.pdf exists.
        /// </summary>
        public static string OutputPath(string input)
        {
            var dir = DownloadsFolder();
            var name = Path.GetFileNameWithoutExtension(input);
            var outPath = Path.Combine(dir, name + "_assinado.pdf");
            var n = 2;
            while (File.Exists(outPath))
            {
                outPath = Path.Combine(dir, name + "_assinado (" + n + ").pdf");
                n++;
            }
            return outPath;
        }

        /// <summary>
        /// Uses the same numbering scheme as OutputPath but places the report beside the signed
        /// file, e.g. x_assinado.pdf gives x_assinado_relatorio-de-assinaturas.pdf.
        /// </summary>
        public static string ReportPath(string signedFile)
        {
            var dir = Path.GetDirectoryName(signedFile);
            var name = Path.GetFileNameWithoutExtension(signedFile);
            var p = Path.Combine(dir, name + "_relatorio-de-assinaturas.pdf");
            var n = 2;
            while (File.Exists(p)) { p = Path.Combine(dir, name + "_relatorio-de-assinaturas (" + n + ").pdf"); n++; }
            return p;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Uninstall returns Installer.Uninstall's exit code directly and skips installing,
            // registration and the single-instance check.
            if (args.Contains("--uninstall"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return Installer.Uninstall(args.Contains("--quiet"));
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A true result means this process should exit: another copy was started, a running
            // instance was signalled, or the user canceled. args may come back with --no-autostart
            // added.
            if (!args.Contains("--no-install") && InstallAndRelaunch(ref args))
                return 0;

            Installer.EnsureRegistered();

            bool created;
            // created is false when another instance already holds the mutex; the using block
            // keeps it owned for the whole message loop.
            using (new Mutex(true, MutexName, out created))
            {
                if (!created)
                {
                    // Background launches, such as the one from the Run key, exit quietly instead
                    // of waking the window.
                    if (!args.Contains("--background")) SignalShow();
                    return 0;
                }
                Application.Run(new TrayContext(args));
                return 0;
            }
        }

        /// <summary>
        /// Returns false to keep running here when this is the installed copy, on a --background
        /// launch with no running instance, on RunOnce, or on any exception. Otherwise it returns
        /// true after signalling a running instance, after Cancel, or after installing and starting
        /// the installed copy.
        /// </summary>
        private static bool InstallAndRelaunch(ref string[] args)
        {
            try
            {
                if (Installer.IsInstalledCopy()) return false;
                // Checked before asking, so launching the uninstalled exe again only wakes the
                // instance that is already running.
                if (Mutex.TryOpenExisting(MutexName, out var m))
                {
                    m.Dispose();
                    if (!args.Contains("--background")) SignalShow();
                    return true;
                }
                if (args.Contains("--background")) return false;

                bool startWithWindows;
                var choice = Installer.Ask(out startWithWindows);
                if (choice == InstallChoice.Cancel) return true;
                if (choice == InstallChoice.RunOnce)
                {
                    // ref lets Main pass the appended flag on to TrayContext.
                    args = args.Concat(new[] { "--no-autostart" }).ToArray();
                    return false;
                }

                Directory.CreateDirectory(Installer.InstallDir);
                // Overwrite is true so an older installed executable is replaced.
                File.Copy(Application.ExecutablePath, Installer.TargetExe, true);
                Installer.Register(Installer.TargetExe);
                // Autostart flags are dropped and --autostart is added back only when the user
                // ticked start with Windows.
                var rest = string.Join(" ", args.Where(a => a != "--autostart" && a != "--no-autostart"));
                if (startWithWindows) rest += " --autostart";
                Process.Start(new ProcessStartInfo(Installer.TargetExe, rest.Trim()) { UseShellExecute = false });
                return true;
            }
            catch { return false; }
        }
    }

    internal sealed class TrayContext : ApplicationContext
    {
        /// <summary>
        /// IsAutoStart treats the mere presence of the RunName value under this HKCU key as
        /// autostart being on.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "GALVENIA Assinador";

        private readonly NotifyIcon icon;
        private readonly Form owner;
        private readonly Server server;
        private readonly ToolStripMenuItem autoStart;
        private MainWindow main;
        private EventWaitHandle showEvent;

        public TrayContext(string[] args)
        {
            // Off-screen, zero-opacity 1x1 form. Show, Hide and then reading Handle force its
            // window handle to exist on the UI thread, so BeginInvoke from Server and thread-pool
            // callbacks can marshal work here.
            owner = new Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                Opacity = 0,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
                Size = new Size(1, 1),
                TopMost = true
            };
            owner.Show();
            owner.Hide();
            var h = owner.Handle;

            var menu = new ContextMenuStrip();
            var openItem = new ToolStripMenuItem("Abrir o Assinador (assinar PDF)")
            {
                Font = new Font(SystemFonts.MenuFont, FontStyle.Bold)
            };
            openItem.Click += (s, e) => ShowMain();
            var ver = new ToolStripMenuItem("Assinador GALVENIA " + Program.Version) { Enabled = false };
            autoStart = new ToolStripMenuItem("Iniciar com o Windows") { CheckOnClick = true };
            // Also fires when Checked is set in code, so the assignment below rewrites the Run
            // value when it is on.
            autoStart.CheckedChanged += (s, e) => SetAutoStart(autoStart.Checked);
            var exit = new ToolStripMenuItem("Sair");
            exit.Click += (s, e) => Quit();
            menu.Items.Add(openItem);
            menu.Items.Add(ver);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(autoStart);
            menu.Items.Add(exit);

            icon = new NotifyIcon
            {
                Icon = Program.AppIcon(SystemInformation.SmallIconSize),
                Text = "Assinador GALVENIA — pronto",
                ContextMenuStrip = menu,
                Visible = true
            };
            icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };

            // --auto-select goes to Server and also stops the main window opening at startup.
            var autoSel = args.Contains("--auto-select");
            Program.OpenSignHandler = () =>
            {
                // Exceptions are swallowed, e.g. when the owner handle no longer exists.
                try { owner.BeginInvoke(new Action(ShowMainAndChoose)); } catch { }
            };

            server = new Server(owner, autoSel);
            // If the server cannot start, the icon is hidden, the error is shown and the process
            // exits with code 1.
            try { server.Start(); }
            catch (Exception e)
            {
                icon.Visible = false;
                MessageBox.Show("Não foi possível iniciar o Assinador GALVENIA (porta " + Program.Port + " em uso?).\n\n" + e.Message,
                    "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
                return;
            }

            // InstallAndRelaunch passes --autostart when the user chose to start with Windows.
            if (args.Contains("--autostart"))
            {
                SetAutoStart(true);
                icon.ShowBalloonTip(6000, "Assinador GALVENIA", "Pronto. Ele abre sozinho com o Windows; para desligar, clique com o botão direito neste ícone.", ToolTipIcon.Info);
            }
            // Rewriting an existing value points it at the current ExecutablePath and arguments.
            if (IsAutoStart()) SetAutoStart(true);
            autoStart.Checked = IsAutoStart();

            // With AutoReset, each Set wakes one wait. The registered wait has no timeout and is
            // not one-shot, so every later launch is handled. Its callback runs on a pool thread,
            // hence the BeginInvoke.
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
            ThreadPool.RegisterWaitForSingleObject(showEvent, (st, timedOut) =>
            {
                try { Log.Write("sinal para mostrar a janela"); owner.BeginInvoke(new Action(ShowMain)); }
                catch (Exception e) { Log.Write("sinal: falha " + e.Message); }
            }, null, -1, false);

            // --abrir opens the PDF chooser straight away; otherwise only the main window is
            // shown.
            if (!autoSel && !args.Contains("--background"))
                owner.BeginInvoke(args.Contains("--abrir") ? new Action(ShowMainAndChoose) : new Action(ShowMain));
        }

        private void ShowMainAndChoose()
        {
            ShowMain();
            try { if (main != null && !main.IsDisposed) main.StartChoose(); }
            catch (Exception e) { Log.Write("abrir a escolha do PDF: " + e.Message); }
        }

        private void ShowMain()
        {
            try
            {
                // A closed MainWindow is disposed, so a new one is created; otherwise the existing
                // one is reused and brought forward.
                if (main == null || main.IsDisposed) main = new MainWindow();
                main.Bring();
            }
            catch (Exception e)
            {
                Log.Write("janela principal: " + e);
                MessageBox.Show("Não foi possível abrir a janela do Assinador.\n\n" + e.Message, "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static bool IsAutoStart()
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false))
                return k != null && k.GetValue(RunName) != null;
        }

        /// <summary>
        /// The Run command adds --no-autostart --background so login launches stay in the tray.
        /// Deleting a missing value does not throw, and registry errors are ignored.
        /// </summary>
        private static void SetAutoStart(bool on)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --no-autostart --background");
                    else k.DeleteValue(RunName, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops the server first and disposes the icon so it doesn't linger in the tray.
        /// Application.Exit then ends Application.Run in Main, which releases the mutex.
        /// </summary>
        private void Quit()
        {
            server.Stop();
            icon.Visible = false;
            icon.Dispose();
            Application.Exit();
        }
    }

    /// <summary>
    /// Certificate picker: Chosen is set only when a row is accepted and stays null on Cancel.
    /// </summary>
    internal sealed class ChooseDialog : Form
    {
        public X509Certificate2 Chosen;
        private readonly List<X509Certificate2> certs;
        private readonly ListView list = new ListView();

        /// <summary>
        /// When text is given, it replaces the default prompt that names the site.
        /// </summary>
        public ChooseDialog(List<X509Certificate2> certs, string site, string text = null)
        {
            this.certs = certs;
            Text = "Assinador GALVENIA — escolha o certificado";
            Icon = Program.AppIcon(SystemInformation.SmallIconSize);
            TopMost = true;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 320);
            Font = new Font("Segoe UI", 9f);

            var lbl = new Label
            {
                Text = text ?? ("O site " + site + " quer assinar um documento.\nEscolha o certificado digital que vai assinar:"),
                Left = 12,
                Top = 12,
                Width = 616,
                Height = 38
            };

            list.Left = 12;
            list.Top = 56;
            list.Width = 616;
            list.Height = 210;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.Columns.Add("Titular", 270);
            list.Columns.Add("Emitido por", 210);
            list.Columns.Add("Validade", 110);
            foreach (var c in certs)
            {
                // Trims the name the same way as HolderName.
                var n = c.GetNameInfo(X509NameType.SimpleName, false) ?? c.Subject;
                var i = n.IndexOf(':');
                if (i > 0 && n.Substring(i + 1).All(char.IsDigit)) n = n.Substring(0, i);
                var it = new ListViewItem(n);
                // Passing true reads the issuer's simple name.
                it.SubItems.Add(c.GetNameInfo(X509NameType.SimpleName, true) ?? "");
                it.SubItems.Add(c.NotAfter.ToString("dd/MM/yyyy"));
                list.Items.Add(it);
            }
            // Preselecting the first row lets Enter accept at once; with an empty list, OK does
            // nothing.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            list.DoubleClick += (s, e) => Accept();

            var ok = new Button { Text = "Usar este certificado", Left = 372, Top = 278, Width = 150, Height = 30 };
            ok.Click += (s, e) => Accept();
            // The Cancel button's DialogResult closes the modal dialog without needing a handler.
            var cancel = new Button { Text = "Cancelar", Left = 530, Top = 278, Width = 98, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[] { lbl, list, ok, cancel });
        }

        private void Accept()
        {
            if (list.SelectedIndices.Count == 0) return;
            // Rows were added in certs order, so the selected index maps straight to the
            // certificate; setting DialogResult closes the dialog.
            Chosen = certs[list.SelectedIndices[0]];
            DialogResult = DialogResult.OK;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Activating the dialog and focusing the list lets arrow keys and Enter work without a
            // click.
            Activate();
            BringToFront();
            list.Focus();
        }
    }

    /// <summary>
    /// Appends timestamped lines to a log file under LocalApplicationData. Once the file exceeds
    /// 200000 bytes it is deleted and started again. The lock serializes writers within this
    /// process, and every error is ignored.
    /// </summary>
    internal static class Log
    {
        private static readonly object FileLock = new object();
        public static void Write(string m)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALVENIA");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "assinador.log");
                lock (FileLock)
                {
                    if (File.Exists(path) && new FileInfo(path).Length > 200000) File.Delete(path);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + m + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
