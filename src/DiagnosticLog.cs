/*
 * Writes one space-separated line per event to mapper.log under the user's local application data.
 * Events are state transitions, nonzero native failures and cancel results. Each line carries a
 * UTC round-trip timestamp, key=value fields and the target share. A lock serializes writes across
 * threads, and the file is rolled to a single .1 backup once it reaches 1 MiB. I/O and access
 * errors are swallowed so they do not reach the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper;

/// <summary>
/// Append-only log of runner-state transitions.
/// </summary>
internal static class DiagnosticLog
{
    /// <summary>
    /// Serializes rotation and append within the process, so two threads cannot both rotate or
    /// interleave their writes.
    /// </summary>
    private static readonly object Gate = new();

    // One rollover depth.
    private const long RotateAtBytes = 1_048_576;

    internal static void NoteTransition(
        string previousState,
        string newState,
        string action,
        int win32Error,
        string message,
        string? otherRemote)
    {
        WriteLine(previousState, newState, action, win32Error, message, otherRemote);
    }

    internal static void NoteNativeFailure(string action, int win32Error, string message)
    {
        // A zero code means success, so nothing is logged.
        if (win32Error == 0)
        {
            return;
        }

        WriteLine("native", "native", action, win32Error, message, otherRemote: null);
    }

    internal static void NoteCancel(int win32Error, string message)
    {
        // This is logged even when the code is zero, so successful cancels are recorded too.
        WriteLine("native", "native", "WNetCancelConnection2W", win32Error, message, otherRemote: null);
    }

    private static void WriteLine(
        string previousState,
        string newState,
        string action,
        int win32Error,
        string message,
        string? otherRemote)
    {
        string stamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        // Free-text fields pass through OneLine, so a message containing line breaks cannot split
        // one entry across several lines.
        string line = string.Join(" ", new[]
        {
            stamp,
            "previous=" + OneLine(previousState),
            "new=" + OneLine(newState),
            "action=" + OneLine(action),
            "win32=" + win32Error.ToString(CultureInfo.InvariantCulture),
            "message=" + OneLine(message),
            "target=" + MappingTarget.RemoteUnc,
            "other=" + OneLine(otherRemote ?? ""),
        });

        try
        {
            lock (Gate)
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NetworkDriveMapper");

                Directory.CreateDirectory(folder);

                string path = Path.Combine(folder, "mapper.log");
                // Rotating before appending puts the new line in the fresh file rather than in the
                // backup.
                RotateIfNeeded(path);
                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void RotateIfNeeded(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        FileInfo info = new(path);
        if (info.Length < RotateAtBytes)
        {
            return;
        }

        string backup = path + ".1";
        // File.Move throws if the destination exists, so the old backup is deleted first; only one
        // generation is kept.
        if (File.Exists(backup))
        {
            File.Delete(backup);
        }

        File.Move(path, backup);
    }

    private static string OneLine(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        StringBuilder sb = new(text.Length);
        foreach (char c in text)
        {
            sb.Append(c is '\r' or '\n' or '\t' ? ' ' : c);
        }

        // Example: "a\r\nb\t" becomes "a  b " after replacement, then "a  b" after trimming.
        return sb.ToString().Trim();
    }
}
