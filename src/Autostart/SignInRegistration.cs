/*
 * Registers the running executable to start when the current user signs in. It first writes a
 * quoted path under the per-user Run registry key. If that key access is refused, it creates a
 * Startup-folder shortcut through the WScript.Shell COM object instead. RegisterCurrentExe works
 * out the real executable path and Startup folder and passes them to Register, which takes the key
 * store and shortcut writer as interfaces so either can be replaced. Each path through Register
 * returns a SignInResult naming the method used; on the Run-key path only access and security
 * exceptions are caught.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace NetworkDriveMapper.Autostart
{
    /// <summary>
    /// Register treats a null or blank Read result as "not registered yet" and then writes the
    /// quoted path.
    /// </summary>
    internal interface IRunKeyStore
    {
        string? Read();
        void Write(string quotedExePath);
    }

    /// <summary>
    /// Register calls this only after the Run-key read or write has thrown an access or security
    /// exception.
    /// </summary>
    internal interface IStartupShortcutWriter
    {
        void Create(string shortcutFilePath, string exePath);
    }

    internal static class SignInRegistration
    {
        /// <summary>
        /// Value name under the Run key, shared by HkcuRunKeyStore for both reading and writing.
        /// </summary>
        internal const string RunValueName = "NetworkDriveMapper";
        /// <summary>
        /// Stored in SignInResult.Method to say which mechanism took effect; MethodNone accompanies
        /// every failure.
        /// </summary>
        internal const string MethodHkcuRun = "HkcuRun";
        internal const string MethodStartupFolder = "StartupFolder";
        internal const string MethodNone = "None";

        internal static SignInResult RegisterCurrentExe(string shortcutName)
        {
            // GetEntryAssembly can return null, and Location is empty when the assembly was not
            // loaded from a file; both cases stop here before any registry access.
            var exe = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrWhiteSpace(exe))
            {
                return new SignInResult(false, MethodNone, "The executable path is unknown.");
            }

            // Per-user Startup folder under the roaming application data folder; TryShortcut joins
            // the shortcut name onto it.
            var startup = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Windows\Start Menu\Programs\Startup");

            return Register(exe, shortcutName, new HkcuRunKeyStore(), new WscriptShortcutWriter(), startup);
        }

        internal static SignInResult Register(
            string exePath,
            string shortcutName,
            IRunKeyStore runKey,
            IStartupShortcutWriter shortcuts,
            string startupFolder)
        {
            // The path is quoted so one containing spaces is read as a single command; PathsMatch
            // strips these quotes again before comparing.
            var quoted = Quote(exePath);
            try
            {
                var existing = runKey.Read();
                // An identical stored path means no write is needed, so an unchanged install
                // succeeds even without write access. For example, a stored "C:\Apps\Mapper.exe"
                // in quotes matches C:\apps\mapper.exe.
                if (PathsMatch(existing, exePath))
                {
                    return new SignInResult(true, MethodHkcuRun, "");
                }

                runKey.Write(quoted);
                return new SignInResult(true, MethodHkcuRun, "");
            }
            catch (UnauthorizedAccessException ex)
            {
                // The Run key was refused, so the code falls back to a shortcut and carries this
                // message along so a double failure reports both causes.
                return TryShortcut(exePath, shortcutName, shortcuts, startupFolder, ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                return TryShortcut(exePath, shortcutName, shortcuts, startupFolder, ex.Message);
            }
        }

        internal static string Quote(string exePath)
        {
            // Example: C:\Tools\Mapper.exe becomes the same text wrapped in one double quote at
            // each end.
            return "\"" + exePath + "\"";
        }

        internal static bool PathsMatch(string? stored, string exePath)
        {
            // Null, empty or whitespace-only stored values never match, which makes Register write
            // the value.
            if (string.IsNullOrWhiteSpace(stored))
            {
                return false;
            }

            var trimmed = stored.Trim();
            // One pair of surrounding quotes is removed, and only when both ends have one. A
            // stored value with arguments after the quoted path therefore fails to match and gets
            // overwritten.
            if (trimmed.Length >= 2 && trimmed.StartsWith("\"", StringComparison.Ordinal) && trimmed.EndsWith("\"", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            }

            // Ordinal comparison that ignores case, so paths differing only in letter case count
            // as the same.
            return string.Equals(trimmed, exePath, StringComparison.OrdinalIgnoreCase);
        }

        private static SignInResult TryShortcut(
            string exePath,
            string shortcutName,
            IStartupShortcutWriter shortcuts,
            string startupFolder,
            string runKeyError)
        {
            try
            {
                // shortcutName is joined as given; no file extension is added here.
                var shortcutPath = Path.Combine(startupFolder, shortcutName);
                shortcuts.Create(shortcutPath, exePath);
                return new SignInResult(true, MethodStartupFolder, "");
            }
            catch (Exception ex)
            {
                // The Run-key reason comes first and the shortcut reason second, separated by one
                // space. Trim removes the stray space when either message is empty.
                var combined = runKeyError;
                if (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    combined = runKeyError + " " + ex.Message;
                }

                return new SignInResult(false, MethodNone, combined.Trim());
            }
        }
    }

    /// <summary>
    /// Reads and writes the Run key under HKEY_CURRENT_USER.
    /// </summary>
    internal sealed class HkcuRunKeyStore : IRunKeyStore
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public string? Read()
        {
            // Opened read-only so the comparison in Register can succeed where writing is
            // forbidden; a missing key yields null rather than an exception.
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
            {
                if (key == null)
                {
                    return null;
                }

                // A value of a non-string type, such as DWORD or binary, becomes null through the
                // as-cast and is treated as not registered.
                return key.GetValue(SignInRegistration.RunValueName) as string;
            }
        }

        public void Write(string quotedExePath)
        {
            // CreateSubKey opens the key writable and creates it if absent; access errors thrown
            // here reach Register's catch blocks.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true))
            {
                // Stored as a plain string value, replacing any existing value of the same name.
                key.SetValue(SignInRegistration.RunValueName, quotedExePath, RegistryValueKind.String);
            }
        }
    }

    internal sealed class WscriptShortcutWriter : IStartupShortcutWriter
    {
        public void Create(string shortcutFilePath, string exePath)
        {
            // Late-bound COM through the ProgID, so no interop assembly is needed. A missing
            // registration throws here, and TryShortcut turns that into a failure result.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                throw new InvalidOperationException("WScript.Shell is unavailable.");
            }

            var shell = Activator.CreateInstance(shellType)
                ?? throw new InvalidOperationException("WScript.Shell did not start.");
            // CreateShortcut only builds the shortcut object in memory; nothing reaches disk until
            // Save is invoked below.
            var shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutFilePath });
            if (shortcut == null)
            {
                throw new InvalidOperationException("WScript.Shell did not create the shortcut.");
            }

            var shortcutType = shortcut.GetType();
            // The working directory is the executable's own folder. GetDirectoryName returns null
            // for a root path, and that null is replaced by an empty string.
            var workingDirectory = Path.GetDirectoryName(exePath);
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exePath });
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workingDirectory ?? "" });
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
    }
}
