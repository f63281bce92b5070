/*
 * Overwrites a file in the temp folder, named after the process, with a UTC timestamp and the
 * current state word. I/O and access errors are ignored.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace NetworkDriveMapper;

internal static class HeartbeatFile
{
    internal static void Write(string stateWord)
    {
        try
        {
            string path = Path.Combine(
                Path.GetTempPath(),
                Process.GetCurrentProcess().ProcessName + ".heartbeat");

            string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + stateWord;
            File.WriteAllText(path, line);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
