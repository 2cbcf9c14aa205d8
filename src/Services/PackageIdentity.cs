using System.Runtime.InteropServices;
using System.Text;

namespace JaldaZa.Services;

/// <summary>
/// Reads the package identity at runtime. Falls back to "direct" if the process is not packaged.
/// </summary>
public static class PackageIdentity
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(
        ref int packageFullNameLength, StringBuilder? packageFullName);

    // ERROR_INSUFFICIENT_BUFFER (122) when packaged + APPMODEL_ERROR_NO_PACKAGE (15700) when not.
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    private static bool Detect()
    {
        // Calling with a zero length and a null buffer returns the no-package error when
        // unpackaged, and a buffer-size error when packaged; any code other than 15700 counts as
        // packaged.
        try { int length = 0; return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE; }
        catch { return false; }   // can't even P/Invoke -> treat as unpackaged, never crash bootstrap
    }

    /// <summary>
    /// Evaluated once at type initialization and cached for the life of the process.
    /// </summary>
    public static bool IsPackaged { get; } = Detect();
    public static string InstallSource => IsPackaged ? "store" : "direct";
}
