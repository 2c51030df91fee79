using System.IO;

namespace IntegracaoMix.Setup;

internal static class ConfigurationPreservingCopy
{
    /// <summary>
    /// Copies the package's services over the installed ones without wiping the destination
    /// first, so settings and data that only the installed copy holds stay (such as
    /// monitor-api\monitor-settings.local.json). Each file the package brings replaces its older
    /// copy.
    /// </summary>
    internal static void Copy(string source, string destination)
    {
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        Program.CopyDirectoryContents(source, destination);
    }
}
