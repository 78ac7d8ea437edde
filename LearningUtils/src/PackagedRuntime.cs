using System.Runtime.InteropServices;

namespace LearningUtils;

/// <summary>Whether the process runs with a package identity (MSIX), whose installer owns updates.</summary>
public static class PackagedRuntime
{
    // APPMODEL_ERROR_NO_PACKAGE: the process has no package identity.
    private const int NoPackage = 15700;

    public static bool IsPackaged { get; } = Detect();

    private static bool Detect()
    {
        // A zero-length query answers "buffer too small" when packaged and NoPackage otherwise.
        uint length = 0;
        return GetCurrentPackageFullName(ref length, IntPtr.Zero) != NoPackage;
    }

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
}
