/*
 * Exercises the upgrade steps that guard the monitor API's local settings file, each test in its
 * own temporary folder that Dispose removes. Backup refuses to run when an earlier backup remains
 * but the settings file is gone; restore recreates a missing file but throws and keeps both when
 * they differ; and the preserving copy is contrasted with CopyDirectory, which drops files the
 * package lacks.
 */
using System;
using System.IO;
using IntegracaoMix.Setup;
using Xunit;

public sealed class InstallStepTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so a fresh GUID gives every test its own folder
    /// and no files are shared.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "Installer.Tests-" + Guid.NewGuid().ToString("N"));

    private string SettingsPath => Path.Combine(root, "services", "monitor-api", "monitor-settings.local.json");

    public void Dispose()
    {
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void BackupCopiesTheSettingsAsideAndRefusesALeftoverBackupWhoseFileIsGone()
    {
        Write(SettingsPath, "{\"porta\":1}");

        var backup = Program.BackupPreviousMonitorSettings(root);

        Assert.Equal("{\"porta\":1}", File.ReadAllText(backup!));
        File.Delete(SettingsPath);
        // The first backup still exists while the settings file is gone, so a second backup call
        // must throw.
        Assert.Throws<InvalidOperationException>(() => Program.BackupPreviousMonitorSettings(root));
    }

    [Fact]
    public void RestoreBringsBackAMissingFileAndKeepsBothWhenTheyDiffer()
    {
        var backup = Path.Combine(root, "monitor-settings-preserved-1.json");
        Write(backup, "{\"porta\":1}");

        Program.RestorePreviousMonitorSettings(root, backup);
        Assert.Equal("{\"porta\":1}", File.ReadAllText(SettingsPath));

        // The backup is written again so the conflict case starts from a known backup file
        // whatever the first restore did with it.
        Write(backup, "{\"porta\":1}");
        File.WriteAllText(SettingsPath, "{\"porta\":2}");
        Assert.Throws<InvalidOperationException>(() => Program.RestorePreviousMonitorSettings(root, backup));
        Assert.Equal("{\"porta\":2}", File.ReadAllText(SettingsPath));
        // After the throw both versions are still on disk, the installed one unchanged and the
        // backup intact.
        Assert.Equal("{\"porta\":1}", File.ReadAllText(backup));
    }

    [Fact]
    public void ServicesCopyKeepsInstalledOnlyFilesWhereCopyDirectoryWipesThem()
    {
        var package = Path.Combine(root, "package");
        var services = Path.Combine(root, "services");
        var tools = Path.Combine(root, "tools");
        Write(Path.Combine(package, "monitor-api", "app.dll"), "novo");
        foreach (var installed in new[] { services, tools })
        {
            Write(Path.Combine(installed, "monitor-api", "app.dll"), "antigo");
            Write(Path.Combine(installed, "monitor-api", "monitor-settings.local.json"), "{}");
        }

        ConfigurationPreservingCopy.Copy(package, services);
        // Both folders start from the same state, so any difference afterwards comes only from
        // which copy method ran.
        Program.CopyDirectory(package, tools);

        Assert.Equal("novo", File.ReadAllText(Path.Combine(services, "monitor-api", "app.dll")));
        Assert.True(File.Exists(Path.Combine(services, "monitor-api", "monitor-settings.local.json")));
        Assert.Equal("novo", File.ReadAllText(Path.Combine(tools, "monitor-api", "app.dll")));
        // CopyDirectory leaves only what the package brings, so the installed-only settings file
        // is gone from tools.
        Assert.False(File.Exists(Path.Combine(tools, "monitor-api", "monitor-settings.local.json")));
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
