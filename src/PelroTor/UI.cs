// Tipos de estado da UI.
namespace PelroTor {
    internal enum InstallChoice { Install, RunOnce, Cancel }
    internal enum SignMode { Alone, OthersAfter, NoManifest }
}
