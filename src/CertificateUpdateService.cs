using Microsoft.Win32;

namespace DaltaNia;

/// <summary>
/// Reads and checks the keystore values that CWS takes from the registry.
/// </summary>
internal static class CertificateUpdateService
{
    private const string CwsRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Ralsavan\CWS";

    /// <summary>The keystore path and password that CWS reads; a missing value is null.</summary>
    internal static (string KeystorePath, string KeystorePassword) ReadCwsRegistryValues()
    {
        return (Registry.GetValue(CwsRegistryKey, "KeystorePath", null) as string,
            Registry.GetValue(CwsRegistryKey, "KeystorePassword", null) as string);
    }

    /// <summary>
    /// True when a value is missing or empty, or when CWS's keystore isn't the certificate store.
    /// The paths are compared in full and with case ignored, as Windows does.
    /// </summary>
    internal static bool NeedsCwsRegistryRepair(string keystorePath, string keystorePassword, string certificateStorePath)
    {
        return string.IsNullOrEmpty(keystorePath)
            || string.IsNullOrEmpty(keystorePassword)
            || !string.Equals(Path.GetFullPath(keystorePath), Path.GetFullPath(certificateStorePath), StringComparison.OrdinalIgnoreCase);
    }
}
