/*
 * Installs, verifies or removes the application from one console executable. The mode depends on
 * the arguments: --print-version, then --verify-payload with a hash, then --uninstall, and
 * otherwise an install. An install extracts a zip embedded in the assembly into a temporary
 * folder. It then stops running processes, services and scheduled tasks, copies the app, services
 * and tools into the chosen folders around a backup and restore of the local monitor settings, and
 * writes tokens, ACLs, registry entries and shortcuts. Last, it re-registers and starts three
 * Windows services. The version read once from the assembly travels in InstallerState to the
 * version stamps and the uninstall entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using IntegracaoMix.Setup;
using Microsoft.Win32;

internal class Program
{
    private static void Main(string[] args)
    {
        var state= new InstallerState();
        // GetAppVersion runs before any argument is checked, so a build without a real version
        // throws even for --print-version.
        state.AppVersion = GetAppVersion();
        if (args.Any(a => string.Equals(a, "--print-version", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine(state.AppVersion);
            return;
        }

        // Verification needs no elevation: it only extracts into the temporary folder, hashes one
        // file and deletes the folder again.
        if (TryGetVerificationHash(args, out var expectedHash))
        {
            VerifyEmbeddedPayload(expectedHash);
            return;
        }

        if (args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            // After EnsureElevated returns, the code is running as an administrator; a
            // non-elevated process has already relaunched itself and exited inside that call.
            EnsureElevated(args);
            RunUninstall();
            return;
        }

        EnsureElevated(args);
        // Silent mode skips every prompt: it takes the folder defaults, creates the desktop
        // shortcut and leaves the API key empty.
        var silent = args.Any(a => string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase));

        Console.Title = "Instalador IntegracaoMix";
        Console.WriteLine("===============================================");
        Console.WriteLine("        Instalador IntegracaoMix Windows");
        Console.WriteLine("===============================================");
        Console.WriteLine();

        // Values saved in the registry by an earlier install become the defaults, so a reinstall
        // reuses the same folders unless the user types others.
        var defaultAppRoot = RegistryString("SOFTWARE\\IntegracaoMix", "AppRoot")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IntegracaoMix");
        var defaultBackendRoot = RegistryString("SOFTWARE\\IntegracaoMix", "BackendRoot")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IntegracaoMix\\Backends");

        var appRoot = silent ? defaultAppRoot : Ask("Pasta do aplicativo", defaultAppRoot);
        var backendRoot = silent ? defaultBackendRoot : Ask("Pasta dos backends e logs", defaultBackendRoot);
        var desktop = silent || Confirm("Criar atalho na area de trabalho?", true);
        // This flag only chooses the prompt and summary wording; WriteApiToken checks the file
        // again when it decides which key to store.
        var apiKeyExists = File.Exists(Path.Combine(backendRoot, "fiscal-internal-api-key.txt"));
        var apiKeyPrompt = apiKeyExists
            ? "FISCAL_INTERNAL_API_KEY opcional (Enter para manter a atual)"
            : "FISCAL_INTERNAL_API_KEY opcional (Enter para gerar uma chave local segura)";
        // An empty key means the stored key is kept or, when there is none, a new random key is
        // generated.
        var apiKey = silent ? string.Empty : AskSecret(apiKeyPrompt);

        Console.WriteLine();
        Console.WriteLine("Resumo da instalacao");
        Console.WriteLine("  Aplicativo: " + appRoot);
        Console.WriteLine("  Backends:   " + backendRoot);
        Console.WriteLine("  Servicos:   GarrobexIntegracaoMixSPED, GarrobexIntegracaoMixMonitorNotas, GarrobexIntegracaoMix");
        Console.WriteLine("  Atalho:     " + (desktop ? "Sim" : "Nao"));
        Console.WriteLine("  Chave API:  " + (string.IsNullOrWhiteSpace(apiKey)
            ? (apiKeyExists ? "Preservada" : "Gerada localmente")
            : "Informada"));
        Console.WriteLine();
        if (!silent && !Confirm("Confirmar instalacao?", true))
        {
            Console.WriteLine("Instalacao cancelada.");
            return;
        }

        // The GUID in "N" format adds 32 hex digits, so every run extracts into its own folder;
        // the finally block removes it even when a step throws.
        var tempRoot = Path.Combine(Path.GetTempPath(), "IntegracaoMix-Setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            ExtractPayload(tempRoot);
            // Processes, services and scheduled tasks are all stopped before any folder is
            // replaced, so no executable or open file blocks the copy or the delete.
            StopRunningApp(appRoot);
            StopExistingServices(backendRoot);
            DeleteScheduledTasks();
            // The settings are copied out before the services folder is written and put back right
            // after it. If a step in between throws, the backup stays in backendRoot, and the next
            // install refuses to start until it is recovered.
            var preservedMonitorSettings = BackupPreviousMonitorSettings(backendRoot);
            // CopyDirectory deletes the destination first, so the app folder is replaced as a
            // whole rather than merged with the old files.
            CopyDirectory(Path.Combine(tempRoot, "app"), appRoot);
            ConfigurationPreservingCopy.Copy(Path.Combine(tempRoot, "services"), Path.Combine(backendRoot, "services"));
            CopyDirectory(Path.Combine(tempRoot, "tools"), Path.Combine(backendRoot, "tools"));
            RestorePreviousMonitorSettings(backendRoot, preservedMonitorSettings);
            // The stamps are written into service folders that the services copy has just created;
            // File.WriteAllText does not create folders.
            UpdateRuntimeVersionStamps(backendRoot, ref state);
            Directory.CreateDirectory(Path.Combine(backendRoot, "logs"));
            Directory.CreateDirectory(Path.Combine(backendRoot, "run"));

            var readme = Path.Combine(tempRoot, "README.md");
            if (File.Exists(readme))
            {
                File.Copy(readme, Path.Combine(backendRoot, "README.md"), overwrite: true);
            }

            // Both tokens are written before ProtectBackendRoot. Their files carry their own
            // protected ACLs, which the inheritable folder rules set afterwards do not override.
            WriteApiToken(backendRoot, apiKey);
            WriteLocalControlToken(backendRoot);
            ProtectBackendRoot(backendRoot);
            WriteRegistry(appRoot, backendRoot, ref state);
            WriteShortcuts(appRoot, backendRoot, desktop);
            // Existing services are deleted first because the sc create in RegisterServices runs
            // without ignoreErrors and would throw for a name that already exists.
            DeleteRegisteredServices();
            RegisterServices(backendRoot);
            // Start failures are ignored, so the install still reports success when a service does
            // not start.
            StartServices();

            Console.WriteLine();
            Console.WriteLine("IntegracaoMix instalado com sucesso.");
            if (!silent && Confirm("Abrir o IntegracaoMix agora?", true))
            {
                Process.Start(new ProcessStartInfo(Path.Combine(appRoot, "integracao_mix.exe"))
                {
                    WorkingDirectory = appRoot,
                    UseShellExecute = true,
                });
            }
        }
        finally
        {
            TryDeleteDirectory(tempRoot);
        }

        // An exception skips this pause and leaves Main, so the pause is reached only after a
        // successful or cancelled install.
        if (!silent)
        {
            Pause();
        }

        // Uses the same registry values and defaults as the install to find the folders. The
        // uninstaller always asks for confirmation, even without a silent option.
        void RunUninstall()
        {
            var installedAppRoot = RegistryString("SOFTWARE\\IntegracaoMix", "AppRoot")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IntegracaoMix");
            var installedBackendRoot = RegistryString("SOFTWARE\\IntegracaoMix", "BackendRoot")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IntegracaoMix\\Backends");

            Console.Title = "Remover IntegracaoMix";
            Console.WriteLine("Remover IntegracaoMix");
            Console.WriteLine();
            Console.WriteLine("Aplicativo: " + installedAppRoot);
            Console.WriteLine("Backends:   " + installedBackendRoot);
            Console.WriteLine();
            if (!Confirm("Confirmar remocao?", true))
            {
                Console.WriteLine("Remocao cancelada.");
                return;
            }

            DeleteScheduledTasks();
            StopExistingServices(installedBackendRoot);
            DeleteRegisteredServices();
            RemoveShortcuts();
            // A running app holds its files, so it is stopped before its folder is deleted.
            StopRunningApp(installedAppRoot);
            TryDeleteDirectory(installedAppRoot);
            // Registry keys are removed after the folders, and DeleteSubKeyTree swallows any
            // error, so a missing key does not stop the removal.
            DeleteSubKeyTree(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\IntegracaoMix");
            DeleteSubKeyTree(Registry.LocalMachine, "SOFTWARE\\IntegracaoMix");
            Console.WriteLine("IntegracaoMix removido.");
            Pause();

            // The running executable and backendRoot cannot be deleted by this process. A detached
            // cmd, started after the final Enter, waits about two seconds for this process to exit
            // and then removes both.
            var currentExecutable = CurrentExecutablePath();
            // Each part is joined with &, which runs the next command whether or not the previous
            // one succeeded. For example, a failed rmdir still lets del remove the executable.
            var cleanupArguments = "/C timeout /t 2 >nul & rmdir /S /Q " + Quote(installedBackendRoot)
                + " & del /F /Q " + Quote(currentExecutable);
            // The cleanup process is started and not waited for, so this process can exit and
            // release its executable before the two-second timeout ends.
            Process.Start(new ProcessStartInfo("cmd.exe", cleanupArguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }

        void RemoveShortcuts()
        {
            // Removes the all-users Start menu folder and the public desktop link;
            // TryDeleteDirectory and TryDeleteFile ignore any failure.
            TryDeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs\\IntegracaoMix"));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "IntegracaoMix.lnk"));
        }
    }

    /// <summary>
    /// Checks whether the current token is in the Administrators role. If it is not, the method
    /// relaunches the same executable with the runas verb, re-quotes every argument and waits for
    /// that process. It then exits with code 0 whatever the elevated run returned. If the user
    /// cancels the UAC prompt, Process.Start throws and nothing runs.
    /// </summary>
    internal static void EnsureElevated(string[] args)
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            return;
        }

        var startInfo = new ProcessStartInfo(CurrentExecutablePath())
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = string.Join(" ", args.Select(Quote)),
        };
        Process.Start(startInfo)?.WaitForExit();
        Environment.Exit(0);
    }

    /// <summary>
    /// Reads the manifest resource named payload.zip. With overwriteFiles set to true, it can
    /// extract into a folder that already holds files; the folder is created first if it is
    /// missing.
    /// </summary>
    internal static void ExtractPayload(string destination)
    {
        Directory.CreateDirectory(destination);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("Payload do instalador nao encontrado.");
        ZipFile.ExtractToDirectory(stream, destination, overwriteFiles: true);
    }

    /// <summary>
    /// Returns the trimmed informational version. An empty value or the literal 1.0.0, the SDK
    /// default when no version is passed, is treated as missing and aborts the program.
    /// </summary>
    internal static string GetAppVersion()
    {
        var informationalVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Trim();
        if (string.IsNullOrWhiteSpace(informationalVersion) || informationalVersion == "1.0.0")
        {
            throw new InvalidOperationException(
                "O instalador foi compilado sem a versao do IntegracaoMix. Recompile pelo Build-WindowsInstaller.ps1.");
        }

        return informationalVersion;
    }

    /// <summary>
    /// Only the first --verify-payload counts, compared without regard to case, and its next
    /// argument is the hash. For example, ["--verify-payload", " ab12… "] yields "ab12…". A flag in
    /// last position throws, and a hash that is present is checked only later, in
    /// VerifyEmbeddedPayload.
    /// </summary>
    internal static bool TryGetVerificationHash(string[] arguments, out string expectedHash)
    {
        for (var index = 0; index < arguments.Length; index++)
        {
            if (!string.Equals(arguments[index], "--verify-payload", StringComparison.OrdinalIgnoreCase)) continue;
            if (index + 1 >= arguments.Length)
            {
                throw new ArgumentException("--verify-payload exige o SHA-256 esperado do data\\app.so.");
            }

            expectedHash = arguments[index + 1].Trim();
            return true;
        }

        expectedHash = string.Empty;
        return false;
    }

    internal static void VerifyEmbeddedPayload(string expectedAppBundleHash)
    {
        // SHA-256 yields 32 bytes, which is 64 hex characters. Convert.ToHexString returns upper
        // case, so the comparison below ignores case to accept either form.
        if (expectedAppBundleHash.Length != 64 || expectedAppBundleHash.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("SHA-256 esperado do payload invalido.", nameof(expectedAppBundleHash));
        }

        var temporaryRoot = Path.Combine(
            Path.GetTempPath(),
            "IntegracaoMix-PayloadVerify-" + Guid.NewGuid().ToString("N"));
        try
        {
            ExtractPayload(temporaryRoot);
            // The whole payload is extracted only to hash this single file; app\data\app.so must
            // be there, or verification fails.
            var extractedBundle = Path.Combine(temporaryRoot, "app", "data", "app.so");
            if (!File.Exists(extractedBundle))
            {
                throw new InvalidOperationException("Payload embutido sem app\\data\\app.so.");
            }

            using (var stream = File.OpenRead(extractedBundle))
            {
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!actual.Equals(expectedAppBundleHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Payload embutido divergente. Esperado {expectedAppBundleHash}, obtido {actual}.");
                }

                Console.WriteLine("Payload IntegracaoMix verificado: " + actual);
            }
        }
        finally
        {
            TryDeleteDirectory(temporaryRoot);
        }
    }

    /// <summary>
    /// A missing source throws before anything is deleted. Otherwise the destination is removed
    /// recursively, its parent folder is ensured, and the contents are copied fresh.
    /// </summary>
    internal static void CopyDirectory(string source, string destination)
    {
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        CopyDirectoryContents(source, destination);
    }

    internal static void StopRunningApp(string appRoot)
    {
        // Only processes whose main module path equals this full path are killed, compared without
        // regard to case. An instance started from another folder under the same name is left
        // running.
        var executable = Path.GetFullPath(Path.Combine(appRoot, "integracao_mix.exe"));
        foreach (var process in Process.GetProcessesByName("integracao_mix"))
        {
            try
            {
                if (!string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                process.Kill(entireProcessTree: true);
                // Waits up to ten seconds for the exit and then moves on whether or not the
                // process has ended.
                process.WaitForExit(10_000);
            }
            catch (InvalidOperationException)
            {
                // O processo terminou entre a listagem e a leitura do modulo.
            }
        }
    }

    /// <summary>
    /// Each target path is built by replacing the source prefix with the destination. For example,
    /// C:\t\app\data\x with source C:\t\app and destination D:\App becomes D:\App\data\x. Folders
    /// are created before files so every File.Copy has an existing target folder.
    /// </summary>
    internal static void CopyDirectoryContents(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(source, destination));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(source, destination), overwrite: true);
        }
    }

    internal static string Ask(string label, string defaultValue)
    {
        Console.Write(label + " [" + defaultValue + "]: ");
        var value = Console.ReadLine();
        // A blank line, or null when input has ended, returns the default; any other answer is
        // trimmed.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
    }

    /// <summary>
    /// Loops until the answer is empty or recognized. It accepts s, sim, y or yes and n, nao or no
    /// in any case, and the capital letter in the suffix marks the default.
    /// </summary>
    internal static bool Confirm(string label, bool defaultValue)
    {
        var suffix = defaultValue ? "S/n" : "s/N";
        while (true)
        {
            Console.Write(label + " [" + suffix + "]: ");
            var value = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            value = value.Trim().ToLowerInvariant();
            if (value is "s" or "sim" or "y" or "yes") return true;
            if (value is "n" or "nao" or "no") return false;
            Console.WriteLine("Responda com S ou N.");
        }
    }

    /// <summary>
    /// Reads keys without echoing them and prints one asterisk for each character kept. Backspace
    /// removes the last character, and "\b \b" erases its asterisk; Backspace on an empty buffer
    /// does nothing. Every other key's KeyChar is appended until Enter.
    /// </summary>
    internal static string AskSecret(string label)
    {
        Console.Write(label + ": ");
        var chars = new List<char>();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return new string(chars.ToArray());
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (chars.Count > 0)
                {
                    chars.RemoveAt(chars.Count - 1);
                    Console.Write("\b \b");
                }

                continue;
            }

            chars.Add(key.KeyChar);
            Console.Write("*");
        }
    }

    /// <summary>
    /// The key is chosen in this order: the typed key, then the trimmed content of the existing
    /// file, then 32 random bytes written as 64 upper-case hex characters. The file is always
    /// rewritten and then locked down.
    /// </summary>
    internal static void WriteApiToken(string backendRoot, string requestedApiKey)
    {
        var tokenPath = Path.Combine(backendRoot, "fiscal-internal-api-key.txt");
        var apiKey = requestedApiKey.Trim();
        if (string.IsNullOrWhiteSpace(apiKey) && File.Exists(tokenPath))
        {
            apiKey = File.ReadAllText(tokenPath).Trim();
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        }

        File.WriteAllText(tokenPath, apiKey);
        ProtectApiTokenFile(tokenPath);
    }

    internal static void ProtectApiTokenFile(string path)
    {
        var security = new FileSecurity();
        // Protecting the DACL without keeping inherited rules leaves only the two rules added
        // here. SYSTEM and Administrators get full control, and no other account has any access.
        security.SetAccessRuleProtection(true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid: null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));

        new FileInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// An existing token is kept only if it has at least 32 characters after trimming; a shorter or
    /// missing token is replaced with 64 hex characters. The ACL is applied in both cases. It
    /// matches the API key file's ACL plus read-only access for the current user, who is the
    /// elevated account running the installer.
    /// </summary>
    internal static void WriteLocalControlToken(string backendRoot)
    {
        var tokenPath = Path.Combine(backendRoot, "local-control-api-key.txt");
        var token = File.Exists(tokenPath) ? File.ReadAllText(tokenPath).Trim() : string.Empty;
        if (token.Length < 32)
        {
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(tokenPath, token);
        }

        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid: null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User is not null)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                identity.User,
                FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
                    FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                AccessControlType.Allow));
        }

        new FileInfo(tokenPath).SetAccessControl(security);
    }

    /// <summary>
    /// Replaces the backend folder's ACL with a protected one. SYSTEM and Administrators get full
    /// control, and the current user gets read and execute; all three rules are inherited by
    /// subfolders and files. Files that carry their own protected DACL, such as the two token
    /// files, keep their own rules.
    /// </summary>
    internal static void ProtectBackendRoot(string backendRoot)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, preserveInheritance: false);
        const InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, domainSid: null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User is not null)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                identity.User,
                FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
                    FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                inheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        new DirectoryInfo(backendRoot).SetAccessControl(security);
    }

    internal static void RegisterServices(string backendRoot)
    {
        var host = Path.Combine(backendRoot, "tools", "Garrobex.ServiceHost.exe");
        foreach (var service in Services())
        {
            // Every service runs the same host executable and is told apart by --service. Quote
            // escapes the inner quotes with backslashes, so the whole command survives as one
            // binPath argument to sc.
            var binPath = $"{Quote(host)} --service {Quote(service.Name)} --backend-root {Quote(backendRoot)}";
            // sc.exe needs the space after binPath=, start= and DisplayName=. A failed create
            // throws because ignoreErrors is false here, while the description and failure
            // settings below may fail without stopping the install.
            Run("sc.exe", $"create {service.Name} binPath= {Quote(binPath)} start= auto DisplayName= {Quote(service.DisplayName)}", wait: true);
            Run("sc.exe", "description " + service.Name + " " + Quote(service.Description), wait: true, ignoreErrors: true);
            // Restarts the service after 60000 ms on each of the first three failures; reset= is
            // in seconds, so the failure count resets after 60 seconds without failures.
            Run("sc.exe", $"failure {service.Name} reset= 60 actions= restart/60000/restart/60000/restart/60000", wait: true, ignoreErrors: true);
        }
    }

    internal static string? BackupPreviousMonitorSettings(string backendRoot)
    {
        var settingsPath = Path.Combine(backendRoot, "services", "monitor-api", "monitor-settings.local.json");
        // When the live settings file is missing but a preserved copy from an interrupted run is
        // still in backendRoot, the install stops. Going on would let a new install overwrite that
        // copy.
        if (!File.Exists(settingsPath))
        {
            if (Directory.Exists(backendRoot) && Directory.EnumerateFiles(
                    backendRoot,
                    "monitor-settings-preserved-*.json").Any())
            {
                throw new InvalidOperationException(
                    "Há configurações preservadas de uma instalação interrompida. " +
                    "Recupere o arquivo antes de continuar; nenhuma configuração será substituída.");
            }

            return null;
        }

        // The backup sits in backendRoot, outside the services folder that is about to be
        // rewritten. The GUID makes its name unique, and overwrite false makes a name clash throw
        // rather than replace a file.
        var preservedPath = Path.Combine(
            backendRoot,
            $"monitor-settings-preserved-{Guid.NewGuid():N}.json");
        File.Copy(settingsPath, preservedPath, overwrite: false);
        return preservedPath;
    }

    internal static void RestorePreviousMonitorSettings(string backendRoot, string? preservedPath)
    {
        // A null path, when there was nothing to preserve, or a backup that has already
        // disappeared leaves the settings as the payload installed them.
        if (string.IsNullOrWhiteSpace(preservedPath) || !File.Exists(preservedPath)) return;
        var settingsPath = Path.Combine(
            backendRoot,
            "services",
            "monitor-api",
            "monitor-settings.local.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        if (File.Exists(settingsPath))
        {
            // An existing file that equals the backup byte for byte counts as already restored, and
            // the backup is removed. Any difference aborts so neither version is overwritten.
            if (!SHA256.HashData(File.ReadAllBytes(settingsPath)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(preservedPath))))
            {
                throw new InvalidOperationException(
                    "A configuração local mudou durante a instalação. " +
                    "O original e o backup foram preservados; confira antes de iniciar os serviços.");
            }

            File.Delete(preservedPath);
            return;
        }

        // The backup is deleted only after the copy succeeds, so a failure here leaves it in place
        // for the next run's check.
        File.Copy(preservedPath, settingsPath, overwrite: false);
        File.Delete(preservedPath);
    }

    /// <summary>
    /// Writes the version string into both stamp files in each of the three service folders, six
    /// files in all. The state passed by reference is only read.
    /// </summary>
    private static void UpdateRuntimeVersionStamps(string backendRoot, ref InstallerState state)
    {
        foreach (var serviceName in new[]
        {
            "monitor-api",
            "fiscal-documents-engine",
            "sped-engine",
        })
        {
            var serviceRoot = Path.Combine(backendRoot, "services", serviceName);
            foreach (var stampName in new[]
            {
                ".garrobex-runtime-version",
                ".garrobexengine-version",
            })
            {
                File.WriteAllText(Path.Combine(serviceRoot, stampName), state.AppVersion);
            }
        }
    }

    internal static void StartServices()
    {
        // Services start in list order; errors are ignored so that one failed start does not stop
        // the next.
        foreach (var service in Services())
        {
            Run("sc.exe", "start " + service.Name, wait: true, ignoreErrors: true);
        }
    }

    internal static void StopServices()
    {
        // Current services stop in reverse list order, then the legacy names. Errors are ignored
        // because any of these services may not exist.
        foreach (var service in Services().Reverse())
        {
            Run("sc.exe", "stop " + service.Name, wait: true, ignoreErrors: true);
        }

        foreach (var legacy in LegacyServices().Reverse())
        {
            Run("sc.exe", "stop " + legacy.Name, wait: true, ignoreErrors: true);
        }
    }

    internal static void DeleteRegisteredServices()
    {
        foreach (var service in Services().Reverse())
        {
            Run("sc.exe", "delete " + service.Name, wait: true, ignoreErrors: true);
        }

        // Legacy names are removed as well so that an older install leaves no stale services
        // behind; none of them is created again.
        foreach (var service in LegacyServices().Reverse())
        {
            Run("sc.exe", "delete " + service.Name, wait: true, ignoreErrors: true);
        }
    }

    internal static void DeleteScheduledTasks()
    {
        // /F deletes without asking for confirmation, and a missing task only gives an ignored
        // error.
        Run("schtasks.exe", "/Delete /TN \"\\IntegracaoMix\\IntegracaoMix-Backends-Startup\" /F", wait: true, ignoreErrors: true);
        Run("schtasks.exe", "/Delete /TN \"\\IntegracaoMix\\IntegracaoMix-Backends-Watchdog\" /F", wait: true, ignoreErrors: true);
    }

    /// <summary>
    /// Stops the backends in three layers. First it stops the services, then it runs the stop
    /// script left by the previous install, if present, against the same backendRoot. Last it
    /// force-kills the three backend executables by image name together with their child process
    /// trees.
    /// </summary>
    internal static void StopExistingServices(string backendRoot)
    {
        StopServices();
        var stopScript = Path.Combine(backendRoot, "tools", "Stop-AllBackends.cmd");
        if (File.Exists(stopScript))
        {
            RunScript(stopScript, Quote(backendRoot), wait: true, ignoreErrors: true);
        }

        foreach (var executable in new[]
        {
            "integracao-mix-fiscal-documents-engine.exe",
            "IntegracaoMix.Api.exe",
            "IntegracaoMix.Sped.Api.exe",
        })
        {
            Run("taskkill.exe", "/IM " + executable + " /T /F", wait: true, ignoreErrors: true);
        }
    }

    internal static void WriteShortcuts(string appRoot, string backendRoot, bool desktop)
    {
        // Shortcuts go into the all-users Start menu, and the optional desktop link goes on the
        // public desktop, so every account sees them.
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "IntegracaoMix");
        Directory.CreateDirectory(programs);

        CreateShortcut(
            Path.Combine(programs, "IntegracaoMix.lnk"),
            Path.Combine(appRoot, "integracao_mix.exe"),
            appRoot,
            "IntegracaoMix");
        CreateShortcut(
            Path.Combine(programs, "Servicos Garrobex.lnk"),
            "mmc.exe",
            backendRoot,
            "Abrir servicos do Windows",
            arguments: "services.msc");

        if (desktop)
        {
            CreateShortcut(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "IntegracaoMix.lnk"),
                Path.Combine(appRoot, "integracao_mix.exe"),
                appRoot,
                "IntegracaoMix");
        }
    }

    internal static void CreateShortcut(string shortcutPath, string target, string workingDirectory, string description, string arguments = "")
    {
        // Creates the .lnk file through the WScript.Shell COM object with late binding. The icon
        // is taken from the target itself, and both COM objects are released once the link is
        // saved.
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell indisponivel.");
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = target;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.Description = description;
        shortcut.IconLocation = target;
        shortcut.Save();
        Marshal.FinalReleaseComObject(shortcut);
        Marshal.FinalReleaseComObject(shell);
    }

    [SuppressMessage("Security", "CA1416:Validate platform compatibility", Justification = "O instalador inteiro exige Windows.")]
    private static void WriteRegistry(string appRoot, string backendRoot, ref InstallerState state)
    {
        Directory.CreateDirectory(Path.Combine(backendRoot, "tools"));
        var source = CurrentExecutablePath();
        // The running installer copies itself into the tools folder, and the uninstall entry calls
        // that copy with --uninstall. That way uninstalling does not depend on the setup file
        // still being where it was run from.
        var safeCopy = Path.Combine(backendRoot, "tools", "IntegracaoMix-Uninstall.exe");
        File.Copy(source, safeCopy, overwrite: true);

        using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\IntegracaoMix"))
        {
            key.SetValue("AppRoot", appRoot);
            key.SetValue("BackendRoot", backendRoot);
        }

        using var uninstall = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\IntegracaoMix");
        uninstall.SetValue("DisplayName", "IntegracaoMix");
        uninstall.SetValue("DisplayVersion", state.AppVersion);
        uninstall.SetValue("Publisher", "Garrobex Sistemas");
        uninstall.SetValue("InstallLocation", appRoot);
        uninstall.SetValue("UninstallString", Quote(safeCopy) + " --uninstall");
        uninstall.SetValue("DisplayIcon", Path.Combine(appRoot, "integracao_mix.exe"));
        // NoModify and NoRepair set to 1 leave only the remove option in the Windows list of
        // installed programs.
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Returns null when the key is missing or the value is not a string, so callers fall back to
    /// their default path.
    /// </summary>
    internal static string? RegistryString(string subKey, string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(subKey);
        return key?.GetValue(name) as string;
    }

    internal static void DeleteSubKeyTree(RegistryKey root, string subKey)
    {
        try
        {
            root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// cmd /C strips the first and the last quote of the command line that follows it, so the
    /// quoted script and its arguments are wrapped in one more pair of quotes for it to strip.
    /// </summary>
    internal static void RunScript(string script, string arguments, bool wait, bool ignoreErrors = false)
    {
        // For example, a script C:\b\tools\Stop.cmd with the arguments "C:\b" becomes /C
        // ""C:\b\tools\Stop.cmd" "C:\b"".
        Run("cmd.exe", "/C \"" + Quote(script) + " " + arguments + "\"", wait, ignoreErrors);
    }

    /// <summary>
    /// Starts the process with no shell and no window. Without wait it returns at once and never
    /// checks the exit code; with wait, a non-zero exit code throws unless ignoreErrors is set.
    /// </summary>
    internal static void Run(string fileName, string arguments, bool wait, bool ignoreErrors = false)
    {
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        if (process is null || !wait) return;
        process.WaitForExit();
        if (process.ExitCode != 0 && !ignoreErrors)
        {
            throw new InvalidOperationException($"{fileName} retornou codigo {process.ExitCode}.");
        }
    }

    /// <summary>
    /// Deletes the folder and all its contents if it exists; any failure, such as a locked file, is
    /// swallowed, so callers get no error back.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    internal static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    internal static string Quote(string value)
    {
        // Wraps the value in double quotes and escapes embedded quotes with a backslash; for
        // example, a"b becomes "a\"b".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// The order of this list is the start order; stop and delete walk it in reverse. Each entry
    /// carries the service name, display name and description passed to sc.exe.
    /// </summary>
    internal static IReadOnlyList<WindowsServiceSpec> Services()
    {
        return
        [
            new WindowsServiceSpec("GarrobexIntegracaoMixMonitorNotas", "Garrobex IntegracaoMix MonitorNotas", "Motor local de monitoramento e documentos fiscais do IntegracaoMix."),
            new WindowsServiceSpec("GarrobexIntegracaoMix", "Garrobex IntegracaoMix", "API local de integracao MixFiscal e Gestores."),
            new WindowsServiceSpec("GarrobexIntegracaoMixSPED", "Garrobex IntegracaoMix SPED", "Motor SPED local do IntegracaoMix."),
        ];
    }

    internal static IReadOnlyList<WindowsServiceSpec> LegacyServices()
    {
        return
        [
            new WindowsServiceSpec("garrobex-MonitorNotas", "garrobex-MonitorNotas", "Servico legado de documentos fiscais do IntegracaoMix."),
            new WindowsServiceSpec("garrobex-integracao", "garrobex-integracao", "Servico legado da API local do IntegracaoMix."),
            new WindowsServiceSpec("garrobex-SPED", "garrobex-SPED", "Servico legado do motor SPED do IntegracaoMix."),
        ];
    }

    internal static string CurrentExecutablePath()
    {
        // Prefers Environment.ProcessPath, falls back to the main module's file name, and throws
        // only when neither can be found.
        return Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Nao foi possivel localizar o executavel atual.");
    }

    internal static void Pause()
    {
        Console.WriteLine();
        Console.WriteLine("Pressione Enter para sair.");
        Console.ReadLine();
    }

    /// <summary>
    /// A mutable struct passed by ref; Main sets its single field once, and the other methods only
    /// read it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct InstallerState
    {
        public string AppVersion;
    }
}
