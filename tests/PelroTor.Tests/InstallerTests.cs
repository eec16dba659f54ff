using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PelroTor.Tests
{
    // Jobs 1 e 2: instalar (cópia e registro) e desinstalar, no HOME novo de tests/run,
    // com stubs/ no PATH (cmd.exe apaga a pasta).
    public class InstallerTests
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalveniaAssinador";
        const string ProtocolKey = @"Software\Classes\galvenia-assinador";

        [Fact]
        public void RegisterThenRemoveAll()
        {
            string exe = Installer.TargetExe;
            Directory.CreateDirectory(Installer.InstallDir);
            File.Copy(typeof(Installer).Assembly.Location, exe, true);
            Installer.Register(exe);
            using (var run = Registry.CurrentUser.CreateSubKey(Installer.RunKey))
                run.SetValue(Installer.RunName, "\"" + exe + "\" --no-autostart --background");

            using (var u = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.Equal("\"" + exe + "\" --uninstall", u.GetValue("UninstallString"));
            using (var cmd = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command"))
                Assert.Equal("\"" + exe + "\" --abrir \"%1\"", cmd.GetValue(""));

            Installer.RemoveAll();

            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ProtocolKey));
            using (var run = Registry.CurrentUser.OpenSubKey(Installer.RunKey))
                Assert.Null(run.GetValue(Installer.RunName));
            for (int i = 0; i < 100 && Directory.Exists(Installer.InstallDir); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(Installer.InstallDir));
        }
    }
}
