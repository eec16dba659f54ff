/*
 * Installs the program for the current user and removes it again. Register points an uninstall
 * entry and a URL scheme handler, both under the current-user hive, at the given exe.
 * EnsureRegistered repeats that at startup, but only when the running exe is the one at TargetExe.
 * Ask shows InstallDialog and turns the button pressed into an InstallChoice, passing back the
 * autostart checkbox. Uninstall confirms unless quiet, then RemoveAll stops other copies of the
 * installed exe, deletes the Run value and both registry trees, and finally hands the folder to a
 * delayed command-line delete.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelroTor
{
    static class Installer
    {
        public const string UninstallKey = "GalveniaAssinador";
        public const string FolderName = "GALVENIA";
        public const string RunName = "GALVENIA Assinador";
        public const string ProtocolName = "galvenia-assinador";
        /// <summary>
        /// RemoveAll deletes the value named RunName from this per-user autostart key.
        /// </summary>
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        // A pasta do usuário (localappdata -> AppData\Local\Programs\GALVENIA) não pede administrador para copiar nem apagar.
        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", FolderName); }
        }

        public static string TargetExe
        {
            get { return Path.Combine(InstallDir, "PelroTor.exe"); }
        }

        /// <summary>
        /// Every value lands under HKEY_CURRENT_USER, so no elevation is needed. All steps share
        /// one try, so if one throws (FileInfo on a missing exe, for example), the values already
        /// set stay, the protocol key is skipped and only a log line remains. CreateSubKey opens an
        /// existing key, so calling this again just overwrites the values.
        /// </summary>
        public static void Register(string exe)
        {
            try
            {
                using (var u = Registry.CurrentUser.CreateSubKey(UninstallRoot + "\\" + UninstallKey))
                {
                    u.SetValue("DisplayName", "Assinador GALVENIA");
                    u.SetValue("DisplayVersion", Program.Version);
                    u.SetValue("Publisher", "WELTERA");
                    u.SetValue("DisplayIcon", exe);
                    u.SetValue("InstallLocation", Path.GetDirectoryName(exe));
                    // The exe path is quoted so a folder with spaces still parses; uninstalling
                    // runs this same exe with --uninstall, plus --quiet for the silent form.
                    u.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    u.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                    u.SetValue("URLInfoAbout", "https://galvenia.example/assinador");
                    u.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    u.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Size in KB as a DWORD: a 2,500,000-byte exe gives 2,500,000 / 1024 = 2441.
                    u.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024L), RegistryValueKind.DWord);
                }
                using (var proto = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProtocolName))
                {
                    // The empty name sets the key's default value; the URL Protocol value is what
                    // makes Windows treat the key name as a URL scheme.
                    proto.SetValue("", "URL:Assinador GALVENIA");
                    proto.SetValue("URL Protocol", "");
                    // When a link with this scheme is opened, %1 becomes the whole URL, passed
                    // quoted after --abrir.
                    using (var cmd = proto.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", "\"" + exe + "\" --abrir \"%1\"");
                }
            }
            catch (Exception ex) { Log.Write("registro da instalação: " + ex.Message); }
        }

        // Roda a toda abertura e recria o registro. Só mexe se já estiver instalado.
        public static void EnsureRegistered()
        {
            try
            {
                // Full paths are compared without case, since Windows paths are case-insensitive,
                // so a copy started from anywhere else leaves the registry untouched. Any
                // exception is swallowed.
                var running = Path.GetFullPath(Application.ExecutablePath);
                if (string.Equals(running, Path.GetFullPath(TargetExe), StringComparison.OrdinalIgnoreCase))
                    Register(running);
            }
            catch (Exception) { }
        }

        public static bool IsInstalledCopy()
        {
            return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(TargetExe), StringComparison.OrdinalIgnoreCase);
        }

        public static InstallChoice Ask(out bool autoStart)
        {
            using (var d = new InstallDialog(InstallDir))
            {
                var r = d.ShowDialog();
                // Read even when the user cancels, so the out value is always set from the
                // checkbox.
                autoStart = d.AutoStart;
                // The Instalar button carries OK and the open-now button carries Retry; Cancelar,
                // Esc and closing the window all fall through to Cancel.
                if (r == DialogResult.OK) return InstallChoice.Install;
                if (r == DialogResult.Retry) return InstallChoice.RunOnce;
                return InstallChoice.Cancel;
            }
        }

        public static int Uninstall(bool quiet)
        {
            // Quiet mode skips both message boxes; any answer but Yes returns before anything is
            // removed. Every path returns 0.
            if (!quiet && MessageBox.Show("Remover o Assinador GALVENIA deste computador?\n\n" +
                "• O programa será fechado e apagado.\n• O início automático com o Windows será desligado.\n\n" +
                "Os documentos que você já assinou não são afetados.",
                "Assinador GALVENIA", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

            RemoveAll();
            if (!quiet) MessageBox.Show("Assinador GALVENIA removido.", "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        public static void RemoveAll()
        {
            var dir = InstallDir;
            var target = Path.GetFullPath(TargetExe);

            // Tira da memória antes de apagar, para o Windows nunca achar que "não tem acesso ao arquivo".
            try
            {
                // Candidates are found by the running exe's file name, then narrowed to those
                // whose main module is the installed exe, so a same-named program elsewhere is
                // left alone.
                var name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // Skips this process, which may itself be the installed copy running
                    // --uninstall; its own file goes with the delayed folder delete.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    try
                    {
                        // MainModule can throw for a process it cannot inspect; the inner catch
                        // keeps that from ending the loop.
                        if (string.Equals(Path.GetFullPath(p.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                            // Waits up to three seconds for the process to exit; a timeout is not
                            // treated as an error.
                            p.WaitForExit(3000);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // Opened writable because DeleteValue needs it; the key may be null, and false lets a
            // missing value pass.
            try { using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null) run.DeleteValue(RunName, false); }
            catch (Exception) { }

            // Each registry removal has its own try so one failure does not block the next; false
            // lets a missing tree pass silently.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + "\\" + UninstallKey, false); }
            catch (Exception) { }

            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProtocolName, false); }
            catch (Exception) { }

            DeleteFolderLater(dir);
        }

        /// <summary>
        /// The folder can hold the exe running right now, so the delete goes to a hidden cmd.exe
        /// that outlives this process. ping with four echoes to the loopback address waits about
        /// three seconds, then rmdir /s /q removes the folder and its contents without asking. The
        /// child is not awaited, and if it cannot start only a log line records it.
        /// </summary>
        static void DeleteFolderLater(string dir)
        {
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + dir + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception ex) { Log.Write("não consegui agendar a remoção da pasta: " + ex.Message); }
        }
    }

    sealed class InstallDialog : Form
    {
        public bool AutoStart { get { return auto.Checked; } }
        readonly CheckBox auto = new CheckBox();

        public InstallDialog(string dir)
        {
            Text = "Assinador GALVENIA";
            Icon = Program.AppIcon(SystemInformation.SmallIconSize);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            ClientSize = new Size(560, 396);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            var band = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(2, 11, 31) };
            var logo = new PictureBox { Left = 16, Top = 10, Width = 44, Height = 44, SizeMode = PictureBoxSizeMode.Zoom, Image = MainWindow.IconImage(44) };
            var title = new Label
            {
                Left = 70, Top = 12, Width = 470, Height = 40,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 13f),
                Text = "Instalar o Assinador GALVENIA neste computador?",
                TextAlign = ContentAlignment.MiddleLeft
            };
            band.Controls.Add(logo);
            band.Controls.Add(title);
            Controls.Add(band);

            var msg = new Label
            {
                Left = 22, Top = 78, Width = 516, Height = 190,
                Text = "O Assinador GALVENIA é um programa gratuito que assina documentos com o seu certificado digital (token, cartão ou arquivo). Se você instalar, ele vai:\n\n"
                     + "•  copiar-se para a sua pasta de usuário:\n    " + dir + "\n"
                     + "•  aparecer na lista de programas do Windows, com o botão Desinstalar;\n"
                     + "•  ficar perto do relógio, só esperando o GALVENIA pedir uma assinatura.\n\n"
                     + "Ele só conversa com o galvenia.example, dentro do seu computador, e você escolhe o certificado a cada assinatura. Não pede senha de administrador."
            };

            auto.Text = "Abrir sozinho quando eu entrar no Windows (recomendado: o site precisa dele aberto)";
            auto.Left = 22; auto.Top = 276; auto.Width = 516; auto.Height = 40;
            auto.Checked = true;

            // Each button carries a DialogResult, so a click closes the modal form with that value
            // and needs no Click handler; Ask maps OK, Retry and Cancel.
            var install = new Button
            {
                Text = "Instalar", Left = 22, Top = 334, Width = 150, Height = 40,
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10f)
            };
            install.FlatAppearance.BorderSize = 0;
            var once = new Button
            {
                Text = "Só abrir agora, sem instalar", Left = 184, Top = 334, Width = 216, Height = 40,
                DialogResult = DialogResult.Retry
            };
            var cancel = new Button
            {
                Text = "Cancelar", Left = 412, Top = 334, Width = 126, Height = 40,
                DialogResult = DialogResult.Cancel
            };
            // Enter triggers Instalar and Esc triggers Cancelar.
            AcceptButton = install;
            CancelButton = cancel;

            Controls.Add(msg);
            Controls.Add(auto);
            Controls.Add(install);
            Controls.Add(once);
            Controls.Add(cancel);
        }
    }
}
