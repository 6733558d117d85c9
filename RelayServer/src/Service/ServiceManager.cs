/*
 * Installs, removes, starts and stops the relay as a Windows service through the ServiceController
 * API and the sc.exe, netsh.exe and icacls.exe tools, which Run launches to collect each tool's
 * exit code and output. Install follows a fixed order: it writes settings, optionally migrates the
 * per-user store, sets the data directory's ACL, replaces any existing registration, creates and
 * configures the service, adds firewall rules and starts it. Public operations return a
 * ServiceActionResult instead of throwing. RunElevatedAsync relaunches the same executable through
 * UAC and reads the child's message back from a temporary file.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;

namespace RelayServer.Service;

/// Бэкенд управления службой Windows (`sc` / `netsh` / `icacls`) и миграция
/// пользовательского хранилища в каталог службы.
internal static class ServiceManager
{
    /// <summary>
    /// Service name used for every sc.exe call and ServiceController lookup; the event log source
    /// uses the same string.
    /// </summary>
    public const string Name = "ZENMEVEL-Relay";
    /// <summary>
    /// Names the inbound TCP and UDP rules that EnsureFirewallRule adds and RemoveFirewallRule
    /// deletes by name, so both methods depend on these values matching.
    /// </summary>
    public const string FirewallRule = "ZENMEVEL Relay (TCP)";
    public const string FirewallRuleUdp = "ZENMEVEL Relay (UDP)";
    public const string EventSource = "ZENMEVEL-Relay";

    /// <summary>
    /// Looked up in the localisation table on every access, so the name written at install follows
    /// the language active at that moment.
    /// </summary>
    public static string DisplayName => Shared.L.T("relay.svc.displayName");
    public static string Description => Shared.L.T("relay.svc.description");

    /// <summary>
    /// Machine-wide store under the common application data folder. Uninstall reports this path and
    /// StartService reads logs from it, even when Install was given another directory.
    /// </summary>
    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZENMEVEL", "Relay");

    /// Пользовательский каталог хранилища по умолчанию (для миграции).
    public static string UserDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENMEVEL", "Relay");

    /// <summary>
    /// True only when the current token is in the Administrators role; a non-elevated administrator
    /// session under UAC returns false, so the operations below refuse to run.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Reading Status probes the service: an unknown name throws InvalidOperationException and a
    /// service-manager failure throws Win32Exception, and both count as not installed.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var service = new ServiceController(Name);
            _ = service.Status; // invalid name throws InvalidOperationException
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Any failure, including a missing service, yields null, so callers see null as absent or
    /// unknown.
    /// </summary>
    public static ServiceControllerStatus? TryGetStatus()
    {
        try
        {
            using var service = new ServiceController(Name);
            return service.Status;
        }
        catch
        {
            return null;
        }
    }

    /// Порт прежней конфигурации (дефолт — если её нет).
    public static int ReadServicePort() => RelaySettingsFile.ReadPort(DefaultDataDirectory);

    /// <summary>
    /// Stops at the first failing step. Elevation and .exe checks return a failure result, a
    /// non-zero sc create exit returns with the tool's output, and any exception becomes a failure
    /// with the tail of the data directory's log appended.
    /// </summary>
    public static ServiceActionResult Install(int port, string dataDirectory, bool firewall, bool migrate)
    {
        if (!IsElevated)
        {
            return Fail(Shared.L.T("svc.needAdminInstall"));
        }

        var exe = Environment.ProcessPath;
        // The service binPath must name a real executable, so a run without a process path, or
        // with one not ending in .exe, is refused.
        if (string.IsNullOrWhiteSpace(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Fail(Shared.L.T("relay.svc.needPublished"));
        }

        try
        {
            Directory.CreateDirectory(dataDirectory);

            // Настройки пишем ДО создания службы: её первый запуск читает порт отсюда.
            // Язык переносим из пользовательского хранилища (или сохраняем прежний).
            var language = RelaySettingsFile.ReadLanguage(UserDataDirectory);
            RelaySettingsFile.Save(dataDirectory, port, language);

            // Migration runs before the service exists, so its first start finds the migrated CA;
            // a migration error throws and aborts the install through the catch below.
            var migrationNote = migrate ? MigrateUserStore(dataDirectory) : null;

            ApplyDataDirectoryAcl(dataDirectory);
            EnsureEventSource();

            // An existing registration is stopped and deleted first so sc create can reuse the
            // name; StopAndDelete throws if deletion fails.
            if (IsInstalled())
            {
                StopAndDelete(TimeSpan.FromSeconds(30));
            }

            // Arguments go through ArgumentList, so values with spaces are quoted one by one. For
            // example, a data directory of C:\Relay\ becomes "C:\Relay\\" inside binPath, which
            // keeps the closing quote.
            var create = Run(
                "sc.exe",
                "create", Name,
                // A trailing backslash is doubled: Windows would read \" as a literal quote.
                "binPath=", $"\"{exe}\" --service --data-dir \"{(dataDirectory.EndsWith('\\') ? dataDirectory + "\\" : dataDirectory)}\"",
                "start=", "auto",
                "DisplayName=", DisplayName,
                "obj=", "LocalSystem");
            if (create.Code != 0)
            {
                return Fail(Shared.L.T("svc.createFailed", ("code", create.Code)) + "\n" + create.Output);
            }

            // The exit codes of the description and failure commands are not checked, and the
            // install goes on regardless.
            Run("sc.exe", "description", Name, Description);
            // Перезапуск при падении: 5с, 10с, 30с; счётчик сбрасывается через сутки.
            Run("sc.exe", "failure", Name, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/30000");

            if (firewall)
            {
                EnsureFirewallRule(port);
            }

            using (var service = new ServiceController(Name))
            {
                // A start error, or a timeout after 30 seconds in WaitForStatus, throws into the
                // catch, which appends the service log tail.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }

            // The migration note appears only when MigrateUserStore returned text, meaning a
            // migration actually ran.
            var extra = migrationNote is null ? string.Empty : "\n" + migrationNote;
            return Ok(Shared.L.T("relay.svc.installed", ("name", DisplayName), ("port", port)) + extra + "\n" + Shared.L.T("relay.svc.data", ("dir", dataDirectory)));
        }
        catch (Exception ex)
        {
            return Fail(Shared.L.T("svc.installFailed", ("error", ex.Message)) + Environment.NewLine + LogTail(dataDirectory));
        }
    }

    public static ServiceActionResult Uninstall(bool removeFirewall)
    {
        if (!IsElevated)
        {
            return Fail(Shared.L.T("svc.needAdminUninstall"));
        }

        // A missing service is reported as success rather than as an error.
        if (!IsInstalled())
        {
            return Ok(Shared.L.T("svc.notInstalled"));
        }

        try
        {
            // Firewall rules are removed only after the service has been deleted, and only on
            // request.
            StopAndDelete(TimeSpan.FromSeconds(30));
            if (removeFirewall)
            {
                RemoveFirewallRule();
            }

            // Данные (CA, база) НЕ удаляются: иначе все выпущенные клиентам
            // сертификаты станут недоверенными.
            return Ok(Shared.L.T("relay.svc.uninstalled", ("name", DisplayName), ("dir", DefaultDataDirectory)));
        }
        catch (Exception ex)
        {
            return Fail(Shared.L.T("svc.uninstallFailed", ("error", ex.Message)));
        }
    }

    public static ServiceActionResult StartService()
    {
        if (!IsElevated)
        {
            return Fail(Shared.L.T("svc.needAdminStart"));
        }

        try
        {
            using var service = new ServiceController(Name);
            // An already running service is reported as success without calling Start. Otherwise a
            // 30-second timeout or start error becomes a failure with the default store's log
            // tail.
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }

            return Ok(Shared.L.T("svc.running"));
        }
        catch (Exception ex)
        {
            return Fail(Shared.L.T("svc.startFailed", ("error", ex.Message)) + Environment.NewLine + LogTail(DefaultDataDirectory));
        }
    }

    public static ServiceActionResult StopService()
    {
        if (!IsElevated)
        {
            return Fail(Shared.L.T("svc.needAdminStop"));
        }

        try
        {
            using var service = new ServiceController(Name);
            // Mirrors StartService: an already stopped service succeeds at once, and otherwise the
            // wait is limited to 30 seconds.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }

            return Ok(Shared.L.T("svc.stopped"));
        }
        catch (Exception ex)
        {
            return Fail(Shared.L.T("svc.stopFailed", ("error", ex.Message)));
        }
    }

    /// Операция с повышением прав: повторный запуск этого же exe с `--result <файл>`.
    public static async System.Threading.Tasks.Task<ServiceActionResult> RunElevatedAsync(string arguments)
    {
        // The child is this same executable, so it must be a real .exe path, as in Install.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Fail(Shared.L.T("relay.svc.needPublishedOp"));
        }

        // A fresh GUID name per call keeps a leftover or concurrent result file from being read as
        // this operation's output.
        var resultFile = Path.Combine(Path.GetTempPath(), $"zenmevel-service-{Guid.NewGuid():N}.txt");
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = arguments + $" --result \"{resultFile}\"",
            UseShellExecute = true, // runas работает только так
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                return Fail(Shared.L.T("svc.elevateFailed"));
            }

            // Waits with no timeout for the elevated child to exit.
            await process.WaitForExitAsync().ConfigureAwait(false);
            var outcome = File.Exists(resultFile)
                ? (await File.ReadAllTextAsync(resultFile).ConfigureAwait(false)).Trim()
                : string.Empty;
            // Exit code 0 alone decides success. The trimmed text of the result file becomes the
            // message, and only when that text is empty or the file is absent is a generic message
            // built from the exit code.
            var success = process.ExitCode == 0;
            return new ServiceActionResult(success, outcome.Length > 0 ? outcome : success ? Shared.L.T("svc.opDone") : Shared.L.T("svc.opFailed", ("code", process.ExitCode)));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 cancelled-operation code, raised here when the user declines the
            // UAC prompt.
            return Fail(Shared.L.T("svc.uacCancelled"));
        }
        catch (Exception ex)
        {
            return Fail(Shared.L.T("svc.opError", ("error", ex.Message)));
        }
        finally
        {
            // The result file is deleted whatever the outcome, and a delete error is ignored.
            try
            {
                File.Delete(resultFile);
            }
            catch
            {
            }
        }
    }

    /// Переносит пользовательское хранилище (CA, базу, ключ защиты настроек) в
    /// системный каталог: иначе служба молча создаст НОВЫЙ CA, и все выпущенные
    /// клиентам сертификаты станут недоверенными. Вызывать с повышенными правами.
    public static string? MigrateUserStore(string targetDirectory)
    {
        // Returns null when nothing is migrated and a summary message otherwise. Any failure after
        // the checks is rethrown as InvalidOperationException with the original exception inside.
        var source = UserDataDirectory;
        var sourceCa = Path.Combine(source, "ca.bin");
        var targetCa = Path.Combine(targetDirectory, "ca.bin");

        // Comparing full paths case-insensitively keeps the store from being copied onto itself
        // when the target is the user directory.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(targetDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Миграция — только первичная установка: при переустановке системный
        // каталог уже содержит актуальное хранилище, а пользовательское
        // устарело и не должно его затереть.
        if (!File.Exists(sourceCa) || File.Exists(targetCa))
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(targetDirectory);

            // Секреты перешифровываем на системном ключе: машинная защита не
            // зависит от пользователя и работает из фоновой службы.
            var migrated = 0;
            // The count covers secrets and the issued and group .bin files. For example, ca.bin,
            // relay.bin and 3 issued files give 5. The .json files are not counted.
            foreach (var secret in new[] { "ca.bin", "relay.bin" })
            {
                var sourceSecret = Path.Combine(source, secret);
                if (!File.Exists(sourceSecret))
                {
                    continue;
                }

                // UnprotectAny decrypts the source bytes, and ProtectMachine re-protects the
                // plaintext for the machine before it is written under the same file name.
                var plain = Shared.Dpapi.UnprotectAny(File.ReadAllBytes(sourceSecret));
                File.WriteAllBytes(Path.Combine(targetDirectory, secret), Shared.Dpapi.ProtectMachine(plain, "ZENMEVEL machine"));
                migrated++;
            }

            foreach (var db in new[] { "issued.json", "groups.json", "devices.json" })
            {
                var sourceDb = Path.Combine(source, db);
                if (File.Exists(sourceDb))
                {
                    // The .json files are copied as is, without re-protection, and replace any
                    // existing copy.
                    File.Copy(sourceDb, Path.Combine(targetDirectory, db), overwrite: true);
                }
            }

            foreach (var folder in new[] { "issued", "groups" })
            {
                // Both target subfolders are created even when the source lacks them.
                Directory.CreateDirectory(Path.Combine(targetDirectory, folder));
                var sourceFolder = Path.Combine(source, folder);
                if (!Directory.Exists(sourceFolder))
                {
                    continue;
                }

                // Only *.bin files are carried over, each re-protected like the secrets above.
                foreach (var file in Directory.GetFiles(sourceFolder, "*.bin"))
                {
                    var plain = Shared.Dpapi.UnprotectAny(File.ReadAllBytes(file));
                    File.WriteAllBytes(
                        Path.Combine(targetDirectory, folder, Path.GetFileName(file)),
                        Shared.Dpapi.ProtectMachine(plain, "ZENMEVEL machine"));
                    migrated++;
                }
            }

            return Shared.L.T("relay.svc.migrated", ("count", migrated), ("source", source), ("target", targetDirectory));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Shared.L.T("relay.svc.migrateFailed"), ex);
        }
    }

    /// <summary>
    /// Stop waits up to the timeout and throws when it is exceeded, and a non-zero sc delete exit
    /// throws with the tool's output.
    /// </summary>
    private static void StopAndDelete(TimeSpan timeout)
    {
        using (var service = new ServiceController(Name))
        {
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        var delete = Run("sc.exe", "delete", Name);
        if (delete.Code != 0)
        {
            throw new InvalidOperationException(Shared.L.T("svc.deleteFailed", ("code", delete.Code), ("output", delete.Output)));
        }

        // Ждём фактического исчезновения службы: после `sc delete` запись
        // живёт, пока к ней есть открытые дескрипторы.
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 250 ms. If the deadline passes while the service is still listed, the method
        // returns without error.
        while (DateTime.UtcNow < deadline && IsInstalled())
        {
            System.Threading.Thread.Sleep(250);
        }
    }

    /// Каталог с ключом шифрования и базой: система и администраторы — полный
    /// доступ, установивший пользователь — изменение.
    private static void ApplyDataDirectoryAcl(string dataDirectory)
    {
        // Without a user SID the ACL is left unchanged, since the grant list needs the installer's
        // SID.
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value;
        if (string.IsNullOrEmpty(sid))
        {
            return;
        }

        // /inheritance:r drops inherited entries and /grant:r replaces explicit grants for the
        // listed principals. (OI)(CI) carries each grant to files and subfolders; F is full
        // control and M is modify.
        Run("icacls.exe", dataDirectory,
            "/inheritance:r",
            "/grant:r",
            "*S-1-5-18:(OI)(CI)F",      // SYSTEM — у службы
            "*S-1-5-32-544:(OI)(CI)F", // Administrators
            $"*{sid}:(OI)(CI)M");      // установщик
    }

    private static void EnsureEventSource()
    {
        try
        {
            if (!System.Diagnostics.EventLog.SourceExists(EventSource))
            {
                System.Diagnostics.EventLog.CreateEventSource(EventSource, "Application");
            }
        }
        catch
        {
            // Источник — лишь дополнительный канал вывода, ошибка не критична.
        }
    }

    private static void EnsureFirewallRule(int port)
    {
        // Deleting by name first means a reinstall with a new port replaces both rules instead of
        // adding another pair under the same names.
        RemoveFirewallRule();
        Run("netsh.exe", "advfirewall", "firewall", "add", "rule",
            $"name={FirewallRule}", "dir=in", "action=allow", "protocol=TCP", $"localport={port}", "profile=any");
        Run("netsh.exe", "advfirewall", "firewall", "add", "rule",
            $"name={FirewallRuleUdp}", "dir=in", "action=allow", "protocol=UDP", $"localport={port}", "profile=any");
    }

    private static void RemoveFirewallRule()
    {
        // Exit codes are not checked, so deleting rules that do not exist raises no error.
        Run("netsh.exe", "advfirewall", "firewall", "delete", "rule", $"name={FirewallRule}");
        Run("netsh.exe", "advfirewall", "firewall", "delete", "rule", $"name={FirewallRuleUdp}");
    }

    /// Последние строки лога службы — чтобы по сбою без консоли всё
    /// равно было видно причину.
    private static string LogTail(string dataDirectory)
    {
        try
        {
            var logs = Path.Combine(dataDirectory, "logs");
            if (!Directory.Exists(logs))
            {
                return string.Empty;
            }

            // The newest log is the file whose name sorts last, and only its last 8 lines are
            // returned; a missing log or any error gives an empty string, so failure messages
            // still build.
            var newest = Directory
                .GetFiles(logs, "relay-*.log")
                .OrderByDescending(f => f)
                .FirstOrDefault();
            if (newest is null)
            {
                return string.Empty;
            }

            var lines = File.ReadAllLines(newest);
            return Shared.L.T("svc.logTail") + "\n" + string.Join(Environment.NewLine, lines.TakeLast(8));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs a tool hidden, with each argument quoted separately by the runtime. It returns the exit
    /// code and stdout followed by stderr, trimmed, and throws only when the process cannot start.
    /// </summary>
    private static (int Code, string Output) Run(string fileName, params string[] arguments)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException(Shared.L.T("svc.cantRun", ("file", fileName)));
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    private static ServiceActionResult Ok(string message) => new(true, message);

    private static ServiceActionResult Fail(string message) => new(false, message);
}
