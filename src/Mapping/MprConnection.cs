/*
 * Wraps the Windows networking and kernel calls that read, add and cancel the Y: mapping and probe
 * the target share. QueryY combines the live connection reported by WNetGetConnectionW with the
 * persistent mapping stored under the user's Network registry key. When neither names a remote, it
 * asks whether Y: is a local volume. AddY and CancelYIfStillOurShare return raw Win32 codes for
 * the caller to format. The query, add and cancel entries throw InvalidOperationException before
 * any native call if the letter, root or remote is not the configured target.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace NetworkDriveMapper.Mapping
{
    internal static class MprConnection
    {
        /// <summary>
        /// Makes WNetAddConnection2W save the mapping in the user profile so Windows restores it at
        /// later sign-ins.
        /// </summary>
        private const uint ConnectUpdateProfile = 0x00000001;
        private const uint ResourceTypeDisk = 0x00000001;
        /// <summary>
        /// GetDriveTypeW results that count as a local volume; remote and unknown drive types are
        /// not among them.
        /// </summary>
        private const uint DriveRemovable = 2;
        private const uint DriveFixed = 3;
        private const uint DriveCdrom = 5;
        /// <summary>
        /// The value GetFileAttributesW returns on failure.
        /// </summary>
        private const uint InvalidFileAttributes = 0xFFFFFFFF;
        /// <summary>
        /// Upper limit on the size a second WNetGetConnectionW attempt may request.
        /// </summary>
        private const int MaxRemoteCharacters = 32768;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_CONNECTION_UNAVAIL = 1201;

        /// <summary>
        /// Laid out like the native NETRESOURCEW. Fields left unset stay zero or null, and a null
        /// provider lets Windows choose the network provider.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResourceW
        {
            internal uint dwScope;
            internal uint dwType;
            internal uint dwDisplayType;
            internal uint dwUsage;
            internal string lpLocalName;
            internal string lpRemoteName;
            internal string lpComment;
            internal string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2W(
            ref NetResourceW netResource,
            string password,
            string userName,
            uint flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2W(
            string name,
            uint flags,
            [MarshalAs(UnmanagedType.Bool)] bool force);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetDriveTypeW(string rootPathName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string fileName);

        /// <summary>
        /// The comparison is ordinal, so even a lowercase y: is refused.
        /// </summary>
        internal static void EnsureLocalNameIsY(string localName)
        {
            if (!string.Equals(localName, MappingTarget.DriveLetter, StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException("Refusing to touch a drive letter other than Y:.");
            }
        }

        internal static void EnsureRootIsY(string rootPath)
        {
            if (!string.Equals(rootPath, MappingTarget.DriveRoot, StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException("Refusing to query a root other than Y:\\.");
            }
        }

        internal static void EnsureCancelTarget(string ownerRemoteJustRead)
        {
            // Checks the remote the caller has just read, so a cancel only proceeds when the
            // letter was seen mapped to our share.
            if (!UncCompare.IsOurShare(ownerRemoteJustRead))
            {
                throw new System.InvalidOperationException("Refusing to cancel because the remote is not the mapping target.");
            }
        }

        internal static DriveSnapshot QueryY()
        {
            var localName = MappingTarget.DriveLetter;
            EnsureLocalNameIsY(localName);

            string buffer;
            // The live connection is read first and the remembered mapping second, because
            // WNetGetConnectionW can fail for a persistent mapping that is not currently
            // connected.
            var win32Error = ReadLiveRemote(localName, out buffer);
            var remembered = ReadRememberedUnc();

            // Owner is chosen in this order: the live remote on success, else the remembered
            // registry path, else a UNC path left in the buffer when the error is 1201. For
            // example, error 1201 with no registry entry but a buffer starting with two
            // backslashes still names an owner.
            string owner = null;
            if (win32Error == 0)
            {
                owner = string.IsNullOrWhiteSpace(buffer) ? null : buffer.Trim();
            }
            else if (remembered != null)
            {
                owner = remembered;
            }
            else if (win32Error == ERROR_CONNECTION_UNAVAIL)
            {
                owner = UncOrNull(buffer);
            }

            // Live only when the call succeeded and returned a non-blank name.
            // Remembered-unavailable is set for error 1201, or for any other error where an owner
            // was still found.
            bool liveConnection = win32Error == 0 && owner != null;
            bool rememberedUnavailable = win32Error == ERROR_CONNECTION_UNAVAIL || (win32Error != 0 && owner != null);

            // The local-volume test runs only when no remote owns Y:, so a mapped letter is never
            // reported as a local disk.
            bool localVolume = false;
            if (owner == null)
            {
                var root = MappingTarget.DriveRoot;
                EnsureRootIsY(root);
                var driveType = GetDriveTypeW(root);
                localVolume = driveType == DriveRemovable || driveType == DriveFixed || driveType == DriveCdrom;
            }

            // A fresh snapshot always carries a probe count of zero.
            return new DriveSnapshot(owner, liveConnection, rememberedUnavailable, localVolume, win32Error, 0);
        }

        internal static int AddY()
        {
            var localName = MappingTarget.DriveLetter;
            EnsureLocalNameIsY(localName);
            var resource = new NetResourceW
            {
                dwType = ResourceTypeDisk,
                lpLocalName = localName,
                lpRemoteName = MappingTarget.RemoteUnc,
                lpProvider = null
            };

            // A null password and user name make Windows connect with the current user's
            // credentials.
            const string password = null;
            const string userName = null;
            // Returns the Win32 code unchanged; 0 means Y: is mapped and saved to the profile.
            return WNetAddConnection2W(ref resource, password, userName, ConnectUpdateProfile);
        }

        internal static int CancelYIfStillOurShare(string ownerRemoteJustRead)
        {
            EnsureCancelTarget(ownerRemoteJustRead);
            var localName = MappingTarget.DriveLetter;
            EnsureLocalNameIsY(localName);
            // Flags of 0 leave the profile entry in place, and force set to true drops the
            // connection even when files are open.
            return WNetCancelConnection2W(localName, 0, true);
        }

        internal static bool ProbeOurShareReached()
        {
            // Reads attributes of the share root, and any failure yields false. The call can block
            // for a long time when the server does not answer, so the worker wraps it in a
            // deadline.
            var attributes = GetFileAttributesW(MappingTarget.RemoteUnc);
            return attributes != InvalidFileAttributes;
        }

        private static int ReadLiveRemote(string localName, out string bufferText)
        {
            bufferText = "";
            // First attempt uses 1024 characters. On ERROR_MORE_DATA the call writes the needed
            // size into length, and a second buffer of exactly that size is used.
            int length = 1024;
            var buffer = new StringBuilder(length);
            var result = WNetGetConnectionW(localName, buffer, ref length);

            if (result != ERROR_MORE_DATA)
            {
                bufferText = buffer.ToString();
                return result;
            }

            // A reported size of zero, below zero or above 32768 is refused; ERROR_MORE_DATA is
            // returned and bufferText stays empty.
            if (length <= 0 || length > MaxRemoteCharacters)
            {
                return ERROR_MORE_DATA;
            }

            buffer = new StringBuilder(length);
            result = WNetGetConnectionW(localName, buffer, ref length);
            bufferText = buffer.ToString();
            return result;
        }

        private static string ReadRememberedUnc()
        {
            try
            {
                // The user's persistent mapping for Y: is stored under HKCU\Network\Y, with its
                // remote in RemotePath; a missing key means no remembered mapping.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Network\Y", false))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    return UncOrNull(key.GetValue("RemotePath") as string);
                }
            }
            catch (System.Security.SecurityException)
            {
                // Registry access errors count as an absent entry so QueryY can still complete.
                return null;
            }
            catch (System.IO.IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string UncOrNull(string value)
        {
            // Accepts only trimmed text starting with two backslashes; blanks, drive paths and
            // anything else become null and so name no owner.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            if (!trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }

            return trimmed;
        }
    }
}
