using System.Runtime.InteropServices;

namespace MiriLix.Core.Bootstrap;

/// <summary>
/// The setup installs only on Windows 11 (build 22000 or later) from an x64 process. Windows 11 on
/// ARM qualifies too: its system architecture is Arm64 while the setup and the studio run under x64
/// emulation.
/// </summary>
public static class SetupPlatform
{
    public static bool CanInstall(bool windows11, Architecture os, Architecture process) =>
        windows11 && process == Architecture.X64 && os is Architecture.X64 or Architecture.Arm64;
}
