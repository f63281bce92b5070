/*
 * Reads the application title and revision from a C-style header made of #define lines. Any
 * failure gives the same unreadable result, which keeps the attempted path: a missing path, a read
 * error, a missing define, or a value that is empty, too long or contains control characters. A
 * revision that is not V, digits, a dot and three digits is still accepted but carries a note.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace NetworkDriveMapper
{
    internal sealed class RevisionInfo
    {
        internal RevisionInfo(string appTitle, string appRevision, bool readable, string attemptedPath, string shapeNote)
        {
            AppTitle = appTitle;
            AppRevision = appRevision;
            Readable = readable;
            AttemptedPath = attemptedPath;
            ShapeNote = shapeNote;
        }

        internal string AppTitle { get; }
        internal string AppRevision { get; }
        internal bool Readable { get; }
        internal string AttemptedPath { get; }
        internal string ShapeNote { get; }

        /// <summary>
        /// Fixed title, empty revision and Readable false; a null path becomes empty, and there is
        /// no shape note.
        /// </summary>
        internal static RevisionInfo Unreadable(string headerPath)
        {
            return new RevisionInfo(
                RevisionHistoryReader.UnreadableTitle,
                "",
                false,
                headerPath ?? "",
                null);
        }
    }

    internal static class RevisionHistoryReader
    {
        internal const string UnreadableTitle = "revisionHistory.h unreadable";
        /// <summary>
        /// A title or revision longer than 80 characters makes the whole header unreadable.
        /// </summary>
        internal const int MaxValueLength = 80;

        /// <summary>
        /// Matches a whole line of the form #define NAME "value", with optional spaces around the
        /// hash. The value cannot contain a double quote, so a line with an escaped quote does not
        /// match.
        /// </summary>
        private static readonly Regex DefineLine = new Regex(
            @"^\s*#\s*define\s+(?<name>APP_TITLE|APP_REVISION)\s+""(?<value>[^""]*)""\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Example: V2.014 matches, while V2.14 and v2.014 do not.
        /// </summary>
        private static readonly Regex RevisionShape = new Regex(
            @"^V\d+\.\d{3}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal static RevisionInfo Read(string headerPath)
        {
            // Checked first so a missing file gives the unreadable result without an exception. If
            // the file vanishes afterwards, FileNotFoundException is an IOException and is caught
            // below.
            if (string.IsNullOrWhiteSpace(headerPath) || !File.Exists(headerPath))
            {
                return RevisionInfo.Unreadable(headerPath);
            }

            string text;
            try
            {
                text = File.ReadAllText(headerPath);
            }
            catch (IOException)
            {
                return RevisionInfo.Unreadable(headerPath);
            }
            catch (UnauthorizedAccessException)
            {
                return RevisionInfo.Unreadable(headerPath);
            }

            var title = FindDefine(text, "APP_TITLE");
            var revision = FindDefine(text, "APP_REVISION");
            if (title == null || revision == null)
            {
                return RevisionInfo.Unreadable(headerPath);
            }

            if (!IsAcceptable(title) || !IsAcceptable(revision))
            {
                return RevisionInfo.Unreadable(headerPath);
            }

            string shapeNote = null;
            if (!RevisionShape.IsMatch(revision))
            {
                shapeNote = "APP_REVISION does not match Vn.nnn and is shown as stored.";
            }

            return new RevisionInfo(title, revision, true, headerPath, shapeNote);
        }

        private static string FindDefine(string text, string macroName)
        {
            // Splits on LF and strips CR, so both LF and CRLF line endings work. The first
            // matching line for the macro wins, and later redefinitions are ignored.
            var lines = text.Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                var line = lines[index].TrimEnd('\r');
                var match = DefineLine.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                if (!string.Equals(match.Groups["name"].Value, macroName, StringComparison.Ordinal))
                {
                    continue;
                }

                return match.Groups["value"].Value;
            }

            return null;
        }

        private static bool IsAcceptable(string value)
        {
            if (value.Length == 0 || value.Length > MaxValueLength)
            {
                return false;
            }

            foreach (char ch in value)
            {
                // Any control character, including a tab, rejects the value.
                if (char.IsControl(ch))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
