// Stand-in for the Windows registry off Windows: a value is the text of the file
// registry/<the key's parts>/<value name> under the current folder.
namespace Microsoft.Win32;

/// <summary>
/// Reads registry values from files, under the framework's name so that one source builds everywhere.
/// </summary>
internal static class Registry
{
    public static object GetValue(string keyName, string valueName, object defaultValue)
    {
        var file = Path.Combine(["registry", .. keyName.Split('\\'), valueName]);

        // Files written by echo end in a line break that isn't part of the value.
        return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\r', '\n') : defaultValue;
    }
}
