/*
 * Tests the app's pure rules without a window or a per-test folder: reading the revision header,
 * sign-in registration against in-memory fakes for the run key and the startup shortcut, UNC
 * matching, probe counting, the Y-drive classifier, when a dead connection is cancelled, and the
 * text shown for add results and Win32 errors. Every case builds its input directly, either as
 * header text written to a temp file or as a DriveSnapshot, and then checks one result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NetworkDriveMapper.Autostart;
using NetworkDriveMapper.Mapping;
using Xunit;

namespace NetworkDriveMapper.Tests;

public class RevisionHistoryReaderTests
{
    /// <summary>
    /// The cases are a missing APP_REVISION, a title containing a tab, and an 82-character title;
    /// each must make the whole header unreadable.
    /// </summary>
    [Theory]
    [InlineData("#define APP_TITLE \"NetworkDriveMapper\"\n")]
    [InlineData("#define APP_TITLE \"Net\tWork\"\n#define APP_REVISION \"V1.000\"\n")]
    [InlineData("#define APP_TITLE \"" + "0123456789012345678901234567890123456789012345678901234567890123456789012345678901" + "\"\n#define APP_REVISION \"V1.000\"\n")]
    public void MissingOrUnacceptableDefineIsUnreadable(string header)
    {
        var path = Write(header);

        var revision = RevisionHistoryReader.Read(path);

        Assert.False(revision.Readable);
        // An unreadable header still yields a fixed title text for the window.
        Assert.Equal("revisionHistory.h unreadable", revision.AppTitle);
    }

    [Fact]
    public void RevisionOfAnotherShapeIsKeptWithANote()
    {
        // With CRLF endings and two APP_REVISION defines, the first one is kept even though it
        // lacks the V-number shape, and the odd shape is only noted.
        var revision = RevisionHistoryReader.Read(Write("#define APP_TITLE \"Mapper\"\r\n#define APP_REVISION \"1.2b\"\r\n#define APP_REVISION \"V9.999\"\r\n"));

        Assert.True(revision.Readable);
        Assert.Equal("1.2b", revision.AppRevision);
        Assert.NotNull(revision.ShapeNote);
    }

    private static string Write(string header)
    {
        // GetTempFileName creates an empty file, which is then overwritten; these files are not
        // deleted afterwards.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, header);
        return path;
    }
}

public class SignInRegistrationTests
{
    private const string Exe = "/opt/Network Drive Mapper/NetworkDriveMapper.exe";

    /// <summary>
    /// A bare path, or a quoted path with different case and surrounding spaces, counts as this exe
    /// and is left as stored. A quoted path followed by an argument is a different command and is
    /// replaced by the quoted exe alone. The method is HkcuRun in every case.
    /// </summary>
    [Theory]
    [InlineData(Exe, false)]
    [InlineData(" \"/OPT/Network Drive Mapper/networkdrivemapper.exe\" ", false)]
    [InlineData("\"" + Exe + "\" --hidden", true)]
    public void RunValueIsRewrittenUnlessItNamesThisExe(string stored, bool rewritten)
    {
        var runKey = new RunKey { Value = stored };

        // The shortcut name and the startup folder go unused here because the run-key write
        // succeeds.
        var result = SignInRegistration.Register(Exe, "x.lnk", runKey, new Shortcuts(), "/startup");

        Assert.Equal(SignInRegistration.MethodHkcuRun, result.Method);
        Assert.Equal(rewritten ? "\"" + Exe + "\"" : stored, runKey.Value);
    }

    [Fact]
    public void RefusedRunKeyFallsBackToTheShortcut()
    {
        var shortcuts = new Shortcuts();

        // A run-key write that throws falls back to a shortcut created at the startup folder
        // joined with the shortcut name, pointing at the exe.
        var result = SignInRegistration.Register(Exe, "Mapper.lnk", new RunKey { Refusal = "Run key denied." }, shortcuts, "/startup");

        Assert.Equal(SignInRegistration.MethodStartupFolder, result.Method);
        Assert.Equal(new[] { Path.Combine("/startup", "Mapper.lnk") + " -> " + Exe }, shortcuts.Created);
    }

    [Fact]
    public void BothFailingGivesBothMessages()
    {
        var result = SignInRegistration.Register(Exe, "Mapper.lnk", new RunKey { Refusal = "Run key denied." }, new Shortcuts { Refusal = "No shell." }, "/startup");

        Assert.False(result.Registered);
        // When both methods fail, the label joins the prefix and then each refusal message in
        // order.
        Assert.Equal("Sign-in start: not registered. Run key denied. No shell.", result.LabelText);
    }

    /// <summary>
    /// Read returns the stored value; Write throws UnauthorizedAccessException with Refusal when
    /// that is set, and otherwise stores the value.
    /// </summary>
    private sealed class RunKey : IRunKeyStore
    {
        internal string? Value { get; set; }
        internal string? Refusal { get; set; }

        public string? Read() => Value;

        public void Write(string quotedExePath)
        {
            if (Refusal != null)
            {
                throw new UnauthorizedAccessException(Refusal);
            }

            Value = quotedExePath;
        }
    }

    /// <summary>
    /// Create throws with Refusal when that is set; otherwise it records "shortcut -&gt; exe" so
    /// the test can check both paths.
    /// </summary>
    private sealed class Shortcuts : IStartupShortcutWriter
    {
        internal List<string> Created { get; } = new();
        internal string? Refusal { get; set; }

        public void Create(string shortcutFilePath, string exePath)
        {
            if (Refusal != null)
            {
                throw new InvalidOperationException(Refusal);
            }

            Created.Add(shortcutFilePath + " -> " + exePath);
        }
    }
}

public class MappingRuleTests
{
    private const string Share = @"\\DravaviaSql\DravaviaSQL";

    /// <summary>
    /// Matching ignores case, surrounding spaces and trailing backslashes, but a longer share name,
    /// backslashes only, and blank input do not match.
    /// </summary>
    [Theory]
    [InlineData(@" \\dravaviasql\DRAVAVIASQL\\ ", true)]
    [InlineData(@"\\DravaviaSql\DravaviaSQL2", false)]
    [InlineData(@"\\\", false)]
    [InlineData(" ", false)]
    public void OurShareIsMatchedWithoutCaseOrTrailingBackslashes(string remote, bool ours)
    {
        Assert.Equal(ours, UncCompare.IsOurShare(remote));
    }

    /// <summary>
    /// -1 is raised to 0 and 5 is cut to 2.
    /// </summary>
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(5, 2)]
    public void ProbeCountIsClampedToZeroThroughTwo(int probes, int kept)
    {
        Assert.Equal(kept, Snapshot(Share, live: true).WithProbes(probes).ConsecutiveUnreachableProbes);
    }

    /// <summary>
    /// Our share with no live connection is reconnected, another live share is a conflict, and an
    /// unknown owner with error 5 waits for the network.
    /// </summary>
    [Theory]
    [InlineData(Share, false, false, 0, (int)PlannedAction.ReconnectOurShare)]
    [InlineData(@"\\other\files", false, true, 0, (int)PlannedAction.ReportConflict)]
    [InlineData(null, false, false, 5, (int)PlannedAction.WaitForNetwork)]
    public void ClassifierPutsOurShareFirstAndWaitsOnUnknownErrors(string owner, bool live, bool local, int error, int action)
    {
        var decision = YDriveClassifier.Decide(new DriveSnapshot(owner, live, false, local, error, 0));

        Assert.Equal((PlannedAction)action, decision.Action);
    }

    [Fact]
    public void AnsweredProbeResetsTheStreak()
    {
        var streak = new ProbeStreak();
        streak.OnProbeFinished(Snapshot(Share, live: true), reached: false);

        // A reached probe after one miss brings the count back to 0 and plans nothing, because the
        // drive is connected.
        var plan = streak.OnProbeFinished(Snapshot(Share, live: true), reached: true);

        Assert.Equal(0, streak.Count);
        Assert.Equal(PlannedAction.NoneBecauseConnected, plan.Decision.Action);
    }

    [Fact]
    public void FailedReconnectOfOurShareStopsProbingAndReconnectsWithoutCancel()
    {
        var streak = new ProbeStreak();
        var stillOurs = Snapshot(Share, live: true);
        // A reconnect of our share that ended with 1219 switches probing off for a snapshot that
        // is still ours and live.
        streak.NoteAddFinished(PlannedAction.ReconnectOurShare, 1219, stillOurs);

        Assert.False(streak.ShouldProbe(stillOurs));
        // Without a probe the plan is still to reconnect, but cancelling is not allowed.
        var plan = streak.OnNoProbe(stillOurs);
        Assert.Equal(PlannedAction.ReconnectOurShare, plan.Decision.Action);
        Assert.False(plan.AllowCancel);
    }

    [Fact]
    public void DeadConnectionToOurShareMayBeCancelled()
    {
        // A snapshot of our share without a live connection plans a reconnect that may cancel
        // first.
        var plan = new ProbeStreak().OnNoProbe(Snapshot(Share, live: false));

        Assert.Equal(PlannedAction.ReconnectOurShare, plan.Decision.Action);
        Assert.True(plan.AllowCancel);
    }

    /// <summary>
    /// Only the last row cancels: cancel allowed, add result 53, our share as owner, and no live
    /// connection. Each other row changes exactly one of these conditions.
    /// </summary>
    [Theory]
    [InlineData(false, 53, Share, false, false)]
    [InlineData(true, 1219, Share, false, false)]
    [InlineData(true, 0, Share, false, false)]
    [InlineData(true, 53, @"\\other\files", false, false)]
    [InlineData(true, 53, Share, true, false)]
    [InlineData(true, 53, Share, false, true)]
    public void CancelOnlyDropsOurDeadOrDoubledConnection(bool allowCancel, int addResult, string owner, bool live, bool cancel)
    {
        Assert.Equal(cancel, ReconnectRules.ShouldCancel(allowCancel, addResult, Snapshot(owner, live)));
    }

    /// <summary>
    /// The text depends on the follow-up snapshot as well as the code. For example, Map with 85
    /// still shows connected when our share is live, and the other share's trailing backslash is
    /// trimmed in the message.
    /// </summary>
    [Theory]
    [InlineData((int)PlannedAction.Map, 85, Share, true, false, "connected", "Y: is connected to " + Share + ".")]
    [InlineData((int)PlannedAction.ReconnectOurShare, 85, Share, true, false, "disconnected (retrying)", "Y: is disconnected. Retrying. failed")]
    [InlineData((int)PlannedAction.Map, 53, @"\\other\files\", true, false, "conflict", @"Y: is in use by \\other\files. Left unchanged.")]
    [InlineData((int)PlannedAction.Map, 85, null, false, true, "conflict", "Y: is a local disk. Left unchanged.")]
    [InlineData((int)PlannedAction.Map, 1222, null, false, false, "disconnected (retrying)", "Y: is disconnected. Retrying. No network.")]
    public void AddResultIsDescribedFromTheFollowUp(int action, int addResult, string owner, bool live, bool local, string state, string detail)
    {
        // The last argument is the text used after "Retrying." when no known message applies.
        var decision = AddResultText.Describe((PlannedAction)action, addResult, new DriveSnapshot(owner, live, false, local, 0, 0), "failed");

        Assert.Equal(state, decision.StateText);
        Assert.Equal(detail, decision.DetailText);
    }

    /// <summary>
    /// 0 gives empty text, 1222 gives its own message, and any other code falls back to "Win32
    /// error" followed by the number.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(1222, "No network.")]
    [InlineData(5, "Win32 error 5")]
    public void ErrorTextFallsBackToTheNumber(int error, string text)
    {
        Assert.Equal(text, Win32Format.Message(error));
    }

    /// <summary>
    /// The third flag is set to the opposite of live, the drive is not local, and no error is set.
    /// </summary>
    private static DriveSnapshot Snapshot(string owner, bool live)
    {
        return new DriveSnapshot(owner, live, !live, false, 0, 0);
    }
}
