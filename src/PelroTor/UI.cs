using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Windows.Foundation;
using Windows.Storage;

// Tipos de estado da UI.
namespace PelroTor {
    internal enum InstallChoice { Install, RunOnce, Cancel }
    internal enum SignMode { Alone, OthersAfter, NoManifest }
}
