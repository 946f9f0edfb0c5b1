/*
 * Installs, uninstalls, starts, stops and configures a Windows service by running sc and icacls
 * through an elevated cmd.exe. It also grants the folder rights that the LocalService account
 * needs. Each public operation reports through onSuccess and onFailure callbacks, and each step
 * starts the next from its success callback, synchronously on the caller's thread. Install and
 * start first make sure a machine-level master key exists. After that, the executable folder gets
 * read-and-execute for LocalService, and the data folder gets modify for LocalService and then for
 * Users. Start and stop wait up to 30 seconds for the target state.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ObnoTec;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace WelteTix.Helpers
{
    public static class WindowsServiceHelpers
    {
        private const string LocalServiceLogonAccount = @"NT AUTHORITY\LocalService";
        private const string LocalServiceDisplayAccount = @"NT AUTHORITY\LocalService";
        /// <summary>
        /// These SIDs are used both to match existing ACL entries and, written as SID strings, as
        /// account names for icacls.
        /// </summary>
        private static readonly SecurityIdentifier LocalServiceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
        private static readonly SecurityIdentifier BuiltinUsersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        private const int ServiceStatusTimeoutSeconds = 30;
        /// <summary>
        /// The start mode goes straight into a shell command, so only these sc keywords pass; the
        /// match is exact and case-sensitive.
        /// </summary>
        private static readonly string[] AllowedStartModes = { "boot", "system", "auto", "demand", "disabled", "delayed-auto" };

        // Installs the service with the specified path
        public static void InstallService(Action onSuccess, Action<string> onFailure)
        {
            // If neither a machine environment variable nor the machine key store can supply a
            // key, onFailure gets the configuration message and nothing is installed.
            if (!ValidateMachineMasterKey(onFailure))
            {
                return;
            }

            string serviceExecutablePath = Assembly.GetExecutingAssembly().Location;
            string svcName = App.ServiceName;
            string displayName = App.ServiceDisplayName;
            string description = App.ServiceDescription;
            // sc expects a space after each option's equals sign, as written. The && runs sc
            // description only if the create succeeded, and both commands share one elevated
            // shell, so there is a single elevation prompt.
            string command = $"sc create {svcName} binPath= \"{serviceExecutablePath}\" DisplayName= \"{displayName}\" obj= \"{LocalServiceLogonAccount}\" && sc description {svcName} \"{description}\"";

            RunCommandAsAdmin(command, onSuccess: () =>
            {
                EnsureServiceFileSystemPermissions(serviceExecutablePath, onSuccess, onFailure);
            }, onFailure: onFailure);
        }

        // Uninstalls the service
        public static void UninstallService(Action onSuccess, Action<string> onFailure)
        {
            string svcName = App.ServiceName;
            string command = $"sc delete {svcName}";

            RunCommandAsAdmin(command, onSuccess, onFailure);
        }

        // Starts the service
        public static void StartService(Action onSuccess, Action<string> onFailure)
        {
            // Permissions are checked or granted before sc start. Success is reported only once
            // the service reports Running, not when sc start exits.
            if (!ValidateMachineMasterKey(onFailure))
            {
                return;
            }

            string serviceExecutablePath = Assembly.GetExecutingAssembly().Location;
            string svcName = App.ServiceName;
            string command = $"sc start {svcName}";

            EnsureServiceFileSystemPermissions(serviceExecutablePath, () =>
            {
                RunCommandAsAdmin(command, onSuccess: () =>
                {
                    WaitForServiceStatus(svcName, ServiceControllerStatus.Running, onSuccess, onFailure);
                }, onFailure: onFailure);
            }, onFailure);
        }

        // Stops the service
        public static void StopService(Action onSuccess, Action<string> onFailure)
        {
            string svcName = App.ServiceName;
            string command = $"sc stop {svcName}";

            // Waits out a pending start or stop before sending sc stop, and reports success only
            // when the service reaches Stopped.
            WaitUntilServiceCanAcceptStop(svcName, () =>
            {
                using (var controller = new ServiceController(svcName))
                {
                    controller.Refresh();
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        onSuccess?.Invoke();
                        return;
                    }
                }

                RunCommandAsAdmin(command, onSuccess: () =>
                {
                    WaitForServiceStatus(svcName, ServiceControllerStatus.Stopped, onSuccess, onFailure);
                }, onFailure: onFailure);
            }, onFailure);
        }

        // Updates the service's startup type (automatic or manual)
        public static void UpdateServiceStartMode(string startMode, Action onSuccess, Action<string> onFailure)
        {
            // A null or unlisted mode is rejected before any process starts: "automatic" fails
            // here, while "auto" runs sc config with start= auto.
            if (startMode == null || !AllowedStartModes.Contains(startMode))
            {
                onFailure?.Invoke("Invalid service start mode: " + startMode);
                return;
            }

            string svcName = App.ServiceName;
            string command = $"sc config {svcName} start= {startMode}";

            RunCommandAsAdmin(command, onSuccess, onFailure);
        }

        // Query service start mode
        public static string GetServiceStartMode(Action<string> onFailure = null)
        {
            // Runs sc qc without elevation and with output redirected, which needs UseShellExecute
            // set to false. Every failure returns "unknown", and onFailure is called only when an
            // exception is thrown.
            try
            {
                System.Diagnostics.Debug.WriteLine("Checking service start mode...");
                string svcName = App.ServiceName;
                string command = $"sc qc {svcName}";
                var psi = new ProcessStartInfo("cmd.exe", $"/c {command}")
                {
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    string output = process.StandardOutput.ReadToEnd();
                    System.Diagnostics.Debug.WriteLine("QueryServiceStartMode output: " + output);

                    string startTypeLine = output
                        .Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                        .FirstOrDefault(line => line.Trim().StartsWith("START_TYPE"));

                    if (startTypeLine != null)
                    {
                        // Splitting "START_TYPE : 2 AUTO_START" on spaces with empty entries
                        // removed gives START_TYPE, :, 2 and AUTO_START. So parts[2] holds the
                        // numeric code, and 2 maps to "auto".
                        var parts = startTypeLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 2)
                        {
                            // sc output format:
                            // START_TYPE         : 2  AUTO_START
                            switch (parts[2].Trim())
                            {
                                case "0": return "boot";
                                case "1": return "system";
                                case "2": return "auto";
                                case "3": return "demand";
                                case "4": return "disabled";
                                case "5": return "delayed-auto";
                                default: return "unknown";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (onFailure != null)
                    onFailure("ServiceStartModeQueryFailed: " + ex.Message);
            }
            return "unknown";
        }

        /// <summary>
        /// The machine key store is validated only when the machine environment variable check
        /// fails. The error text from either check is discarded.
        /// </summary>
        public static bool IsMachineMasterKeyConfigured()
        {
            string machineKeyStoreError;
            return SecureConfigurationManager.TryValidateMasterKeyEnvironmentVariable(EnvironmentVariableTarget.Machine, out machineKeyStoreError)
                || SecureConfigurationManager.TryValidateMachineKeyStore(out machineKeyStoreError);
        }

        public static string GetMachineMasterKeyConfigurationMessage()
        {
            string variableName = SecureConfigurationManager.MasterKeyEnvironmentVariableName;
            return "Windows service runs as " + LocalServiceLogonAccount +
                " and cannot use the current user's Credential Manager Master Key. Configure a machine-level " +
                variableName + " or prepare the machine key store before installing or starting the service. " +
                "Machine key store path: " + SecureConfigurationManager.MachineKeyStorePath + ". " +
                "Environment variable example: setx " + variableName + " <master-key> /M";
        }

        /// <summary>
        /// Unlike IsMachineMasterKeyConfigured, the fallback may create the machine key store from
        /// the currently active key. errorMessage ends up holding the result of the last attempt.
        /// </summary>
        public static bool TryEnsureMachineMasterKeyFromActiveKey(out string errorMessage)
        {
            if (SecureConfigurationManager.TryValidateMasterKeyEnvironmentVariable(EnvironmentVariableTarget.Machine, out errorMessage))
            {
                return true;
            }

            return SecureConfigurationManager.TryEnsureMachineKeyStoreFromActiveKey(out errorMessage);
        }

        private static bool ValidateMachineMasterKey(Action<string> onFailure)
        {
            if (IsMachineMasterKeyConfigured())
            {
                return true;
            }

            string error;
            if (TryEnsureMachineMasterKeyFromActiveKey(out error))
            {
                return true;
            }

            if (onFailure != null)
            {
                // Joins the configuration explanation and the underlying error with a blank line
                // between them.
                onFailure(GetMachineMasterKeyConfigurationMessage() + Environment.NewLine + Environment.NewLine + error);
            }

            return false;
        }

        // Run command as Admin
        private static bool RunCommandAsAdmin(string command, Action onSuccess, Action<string> onFailure)
        {
            // The runas verb needs UseShellExecute set to true, so no output can be captured, and
            // only the exit code separates success from failure. Declining the elevation prompt
            // makes Process.Start throw, and the catch turns that into onFailure. onSuccess runs
            // inside the try, so an exception from a later step, such as a failed permission
            // check, is also reported through onFailure. No caller here uses the return value.
            System.Diagnostics.Debug.WriteLine($"RunCommandAsAdmin: {command}");
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", $"/c {command}")
                {
                    Verb = "runas", // Run as administrator
                    CreateNoWindow = true,
                    UseShellExecute = true
                };

                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"Command '{command}' executed successfully.");
                        onSuccess?.Invoke();
                        return true; // Return true if the command was successful
                    }
                    else
                    {
                        string failureMessage = GetCommandFailureMessage(command, process.ExitCode);
                        System.Diagnostics.Debug.WriteLine($"Command '{command}' failed with exit code {process.ExitCode}.");
                        onFailure?.Invoke(failureMessage);
                        return false; // Return false if the command failed
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Exception while running command '{command}': {ex.Message}");
                onFailure?.Invoke(ex.Message); // Provide the error message
                return false; // Return false if there was an exception
            }
        }

        /// <summary>
        /// Only the pending states are waited on: StopPending waits for Stopped, and StartPending
        /// waits for Running. Stopped, Running and every other state continue at once. A missing
        /// service makes the status read throw, which becomes a ServiceStatusQueryFailed message.
        /// </summary>
        private static void WaitUntilServiceCanAcceptStop(string serviceName, Action onSuccess, Action<string> onFailure)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    controller.Refresh();
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        onSuccess?.Invoke();
                        return;
                    }

                    if (controller.Status == ServiceControllerStatus.StopPending)
                    {
                        WaitForServiceStatus(serviceName, ServiceControllerStatus.Stopped, onSuccess, onFailure);
                        return;
                    }

                    if (controller.Status == ServiceControllerStatus.StartPending)
                    {
                        WaitForServiceStatus(serviceName, ServiceControllerStatus.Running, onSuccess, onFailure,
                            "Service is still starting and cannot accept stop commands yet.");
                        return;
                    }
                }

                onSuccess?.Invoke();
            }
            catch (Exception ex)
            {
                onFailure?.Invoke("ServiceStatusQueryFailed: " + ex.Message);
            }
        }

        private static void WaitForServiceStatus(
            string serviceName,
            ServiceControllerStatus expectedStatus,
            Action onSuccess,
            Action<string> onFailure,
            string contextMessage = null)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    // With the 30-second limit, a service that needs 40 seconds to start ends in
                    // the timeout catch rather than in the mismatch branch below.
                    controller.WaitForStatus(expectedStatus, TimeSpan.FromSeconds(ServiceStatusTimeoutSeconds));
                    controller.Refresh();
                    if (controller.Status == expectedStatus)
                    {
                        onSuccess?.Invoke();
                        return;
                    }

                    string message = $"Service did not reach {expectedStatus} within {ServiceStatusTimeoutSeconds} seconds. Current status: {controller.Status}.";
                    if (!string.IsNullOrEmpty(contextMessage))
                    {
                        message = contextMessage + " " + message;
                    }

                    onFailure?.Invoke(message);
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // The catch names System.ServiceProcess.TimeoutException in full because
                // System.TimeoutException is also in scope. When a context message is given, it
                // goes in front of the timeout text.
                string message = $"Service did not reach {expectedStatus} within {ServiceStatusTimeoutSeconds} seconds.";
                if (!string.IsNullOrEmpty(contextMessage))
                {
                    message = contextMessage + " " + message;
                }

                onFailure?.Invoke(message);
            }
            catch (Exception ex)
            {
                onFailure?.Invoke("ServiceStatusQueryFailed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only exit codes 5 and 1061 get an explanation with the command attached; any other code
        /// gives just the number.
        /// </summary>
        private static string GetCommandFailureMessage(string command, int exitCode)
        {
            switch (exitCode)
            {
                case 5:
                    return "Command failed with exit code 5 (Access denied). Ensure the service executable and data directories are readable by " +
                           LocalServiceLogonAccount + ", and run the command elevated. Command: " + command;
                case 1061:
                    return "Command failed with exit code 1061. The service is busy starting or stopping and cannot accept control commands yet. Try again in a few seconds. Command: " + command;
                default:
                    return $"Command failed with exit code {exitCode}.";
            }
        }

        /// <summary>
        /// The data folder rights are handled only after the executable folder's read-and-execute
        /// grant succeeds.
        /// </summary>
        private static void EnsureServiceFileSystemPermissions(string servicePath, Action onSuccess, Action<string> onFailure)
        {
            EnsureDirectoryPermissions(
                Path.GetDirectoryName(servicePath),
                AccountForIcacls(LocalServiceSid),
                LocalServiceSid,
                FileSystemRights.ReadAndExecute,
                "(OI)(CI)(RX)",
                () => EnsureServerDataDirectoryPermissions(onSuccess, onFailure),
                onFailure);
        }

        public static void EnsureServerDataDirectoryPermissions(Action onSuccess, Action<string> onFailure)
        {
            // The folder is created first because reading the ACL of a missing directory fails.
            // LocalService is granted modify first and Users second, and each grant is skipped if
            // already present.
            DirectoryUtil.EnsureDirectory(App.DataPath);

            EnsureDirectoryPermissions(
                App.DataPath,
                AccountForIcacls(LocalServiceSid),
                LocalServiceSid,
                FileSystemRights.Modify,
                "(OI)(CI)(M)",
                () => EnsureDirectoryPermissions(
                    App.DataPath,
                    AccountForIcacls(BuiltinUsersSid),
                    BuiltinUsersSid,
                    FileSystemRights.Modify,
                    "(OI)(CI)(M)",
                    onSuccess,
                    onFailure),
                onFailure);
        }

        private static void EnsureDirectoryPermissions(
            string directoryPath,
            string account,
            SecurityIdentifier accountSid,
            FileSystemRights requiredRights,
            string grantRights,
            Action onSuccess,
            Action<string> onFailure)
        {
            // When the rights are already present, icacls is not run, and so no elevation prompt
            // appears.
            if (AreDirectoryPermissionsSet(directoryPath, accountSid, requiredRights))
            {
                onSuccess?.Invoke();
                return;
            }

            SetDirectoryPermissions(directoryPath, account, grantRights, onSuccess, onFailure);
        }

        // Grant folder permissions to the given account
        private static void SetDirectoryPermissions(string directoryPath, string account, string grantRights, Action onSuccess, Action<string> onFailure)
        {
            // /T applies the grant to existing files and subfolders, while (OI)(CI) makes new ones
            // inherit it. RX means read-and-execute, and M means modify.
            string command = $"icacls \"{directoryPath}\" /grant \"{account}:{grantRights}\" /T";
            System.Diagnostics.Debug.WriteLine($"Setting directory permissions: {command}");

            RunCommandAsAdmin(command, onSuccess, onFailure);
        }

        private static string AccountForIcacls(SecurityIdentifier sid)
        {
            // A leading asterisk makes icacls read the name as a SID string rather than an account
            // name.
            return "*" + sid.Value;
        }

        // Check if permissions are already applied
        private static bool AreDirectoryPermissionsSet(string directoryPath, SecurityIdentifier accountSid, FileSystemRights requiredRights)
        {
            // Inherited rules count as well as explicit ones, but a single Allow rule must carry
            // every required bit. For example, a FullControl rule satisfies Modify, while
            // ReadAndExecute alone does not. Any failure, such as a missing directory, is rethrown
            // as InvalidOperationException. That exception reaches whoever started the chain, or
            // onFailure when it runs inside a RunCommandAsAdmin success callback.
            try
            {
                var directoryInfo = new DirectoryInfo(directoryPath);
                var acl = directoryInfo.GetAccessControl();

                foreach (AuthorizationRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (!rule.IdentityReference.Equals(accountSid))
                        continue;

                    if (rule is FileSystemAccessRule accessRule &&
                        accessRule.AccessControlType == AccessControlType.Allow &&
                        (accessRule.FileSystemRights & requiredRights) == requiredRights)
                    {
                        System.Diagnostics.Debug.WriteLine("Folder permissions already set.");
                        return true; // Permissions already set
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to check directory permissions: " + ex.Message, ex);
            }

            System.Diagnostics.Debug.WriteLine("Folder permissions not set.");
            return false; // Permissions not yet set
        }
    }

}
