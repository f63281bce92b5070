/*
 * Compares remote names against the configured share and turns Win32 error codes into display
 * text. Normalize trims spaces and trailing backslashes so the same share written two ways
 * compares equal, and IsOurShare applies it before an ordinal, case-insensitive match. Message
 * returns empty text for success, a fixed phrase for no network, the system message for other
 * codes, and a numeric fallback when Windows has none.
 */
using System;
using System.Text;

namespace NetworkDriveMapper.Mapping
{
    internal static class UncCompare
    {
        internal static string Normalize(string remote)
        {
            if (string.IsNullOrWhiteSpace(remote))
            {
                return null;
            }

            // A value with surrounding spaces and a trailing backslash loses both. A value made
            // only of backslashes trims to nothing and yields null.
            var trimmed = remote.Trim().TrimEnd('\\');
            if (trimmed.Length == 0)
            {
                return null;
            }

            return trimmed;
        }

        internal static bool IsOurShare(string remote)
        {
            var normalized = Normalize(remote);
            if (normalized == null)
            {
                return false;
            }

            // Case is ignored because Windows server and share names are not case-sensitive.
            return string.Equals(normalized, MappingTarget.RemoteUnc, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class Win32Format
    {
        private const int NO_ERROR = 0;
        private const int ERROR_NO_NETWORK = 1222;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int FormatMessageW(
            uint flags,
            IntPtr source,
            uint messageId,
            uint languageId,
            StringBuilder buffer,
            int size,
            IntPtr arguments);

        internal static string Message(int win32Error)
        {
            if (win32Error == NO_ERROR)
            {
                return "";
            }

            if (win32Error == ERROR_NO_NETWORK)
            {
                // Code 1222 gets its own short wording, the same reason text YDriveClassifier uses
                // for that code.
                return "No network.";
            }

            const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

            var buffer = new StringBuilder(1024);
            // FROM_SYSTEM looks the code up in the system message table. IGNORE_INSERTS leaves
            // placeholders such as %1 as literal text, since no arguments are passed. Language 0
            // lets Windows pick the language.
            int length = FormatMessageW(
                FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS,
                IntPtr.Zero,
                unchecked((uint)win32Error),
                0,
                buffer,
                buffer.Capacity,
                IntPtr.Zero);

            if (length <= 0)
            {
                // A zero return means no message was found, so the raw number is shown, formatted
                // with the invariant culture.
                return "Win32 error " + win32Error.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Trim removes the line break that system messages end with.
            return buffer.ToString().Trim();
        }
    }
}
