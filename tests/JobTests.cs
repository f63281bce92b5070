/*
 * Runs end-to-end tests that open the real MainForm, or launch the exe under mono, and pump window
 * messages until the labels, the log or the heartbeat file show an expected state. Each test first
 * creates a StandIn, which makes a fresh temp folder and points WNET_STUB_DIR at it. The tests
 * then shape what the app sees through that folder: a file Y holding a path, a directory Y, a file
 * named offline, or the share's directory present or absent. Log checks slice the shared
 * mapper.log from its length before the test, because the file outlives each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NetworkDriveMapper.Autostart;
using Xunit;

namespace NetworkDriveMapper.Tests;

public class JobTests
{
    private const string Share = @"\\DravaviaSql\DravaviaSQL";

    [Fact]
    public void WindowIsTitledFromRevisionHistory()
    {
        // The title is checked straight after construction, without Show, so it must be set in the
        // constructor.
        using var form = new MainForm(new EventWaitHandle(false, EventResetMode.AutoReset));

        Assert.Equal("NetworkDriveMapper V1.000", form.Text);
    }

    [Fact]
    public void StartRegistersTheProgramToRunAtSignIn()
    {
        // The object is discarded, but its constructor has already set WNET_STUB_DIR, which the
        // child process inherits.
        _ = new StandIn();
        var exe = Path.Combine(AppContext.BaseDirectory, "NetworkDriveMapper.exe");
        // UseShellExecute is false so the child gets this process's environment; the argument is
        // the quoted exe path.
        using var program = Process.Start(new ProcessStartInfo("mono", SignInRegistration.Quote(exe)) { UseShellExecute = false });
        try
        {
            // LogText doubles as the last-seen text, so a timeout reports the whole log.
            StandIn.WaitUntil(() => StandIn.LogText().Contains("action=SignInRegistration win32=0 message=HkcuRun"), StandIn.LogText);
        }
        finally
        {
            // Kill sits in finally so the launched program never outlives the test, even when the
            // wait times out.
            program.Kill();
        }

        // The run key must end up holding exactly the quoted path that Quote produced.
        Assert.Equal(SignInRegistration.Quote(exe), new HkcuRunKeyStore().Read());
    }

    [Fact]
    public void HeartbeatFileCarriesTheState()
    {
        _ = new StandIn();
        using var form = StandIn.ShowWindow();
        StandIn.WaitFor(form, "connected", "");
        // The form runs in this process, so the heartbeat file is named after the test runner's
        // process name.
        var path = Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName + ".heartbeat");
        var line = "";
        // The lambda stores each read in line so that a timeout reports the last content seen.
        StandIn.WaitUntil(() => (line = File.ReadAllText(path)).EndsWith(" connected"), () => line);

        Assert.EndsWith(" connected", line);
        // The first space-separated field is a timestamp; it must be under 5 seconds old in UTC.
        var stamp = DateTime.Parse(line.Split(' ')[0]).ToUniversalTime();
        Assert.True(DateTime.UtcNow - stamp < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void TransitionIsLoggedOnOneLine()
    {
        _ = new StandIn();
        // Only text appended after this length belongs to this test.
        var before = StandIn.LogText().Length;
        using var form = StandIn.ShowWindow();
        StandIn.WaitFor(form, "connected", "");

        var added = StandIn.LogText().Substring(before);
        // (?m) with \r?$ lets the single transition line end with either LF or CRLF.
        Assert.Matches(@"(?m)^\S+ previous=mapping new=connected action=Map win32=0 message=Y: is connected to \\\\DravaviaSql\\DravaviaSQL\. probe=not-run streak=0 target=\\\\DravaviaSql\\DravaviaSQL other=\r?$", added);
    }

    [Fact]
    public void FreeLetterIsMapped()
    {
        var standIn = new StandIn();
        using var form = StandIn.ShowWindow();
        StandIn.WaitFor(form, "connected", "Y: is connected to " + Share + ".");

        Assert.Equal(Share, File.ReadAllText(standIn.Y).Trim());
    }

    [Fact]
    public void AnotherShareOnTheLetterIsLeftAlone()
    {
        var standIn = new StandIn();
        // Y already names another share; after the conflict its bytes, trailing newline included,
        // must be untouched.
        File.WriteAllText(standIn.Y, @"\\other\files" + "\n");
        using var form = StandIn.ShowWindow();
        StandIn.WaitFor(form, "conflict", @"Y: is in use by \\other\files. Left unchanged.");

        Assert.Equal(@"\\other\files" + "\n", File.ReadAllText(standIn.Y));
    }

    [Fact]
    public void LocalDiskOnTheLetterIsLeftAlone()
    {
        var standIn = new StandIn();
        Directory.CreateDirectory(standIn.Y);
        using var form = StandIn.ShowWindow();
        StandIn.WaitFor(form, "conflict", "Y: is a local disk. Left unchanged.");

        Assert.True(Directory.Exists(standIn.Y));
    }

    [Fact]
    public void NoNetworkWaits()
    {
        var standIn = new StandIn();
        // The offline marker makes the first check report no network.
        File.WriteAllText(Path.Combine(standIn.Folder, "offline"), "");
        using var form = StandIn.ShowWindow();
        StandIn.WaitFor(form, "disconnected (retrying)", "No network.");

        // Y is never created while the app waits for the network.
        Assert.False(File.Exists(standIn.Y));
    }

    [Fact]
    public void SilentShareIsReconnectedAfterTheSecondMiss()
    {
        // The share's directory is not created, so Y names our share but the share stays silent.
        var standIn = new StandIn(shareAnswers: false);
        File.WriteAllText(standIn.Y, Share + "\n");
        var before = StandIn.LogText().Length;
        using var form = StandIn.ShowWindow();
        // The first silent probe only counts a miss and does not reconnect.
        StandIn.WaitFor(form, "disconnected (retrying)", "Share did not answer (1 of 2).");

        // This requests the second check directly instead of waiting for the poll timer.
        StandIn.CheckAgain(form);
        StandIn.WaitFor(form, "disconnected (retrying)", "Retrying. The share did not answer (stand-in).");
        var log = StandIn.LogText().Substring(before);
        // After the second miss the log must show a successful cancel followed by an add that
        // fails with 53, in that order.
        var cancel = log.IndexOf("action=WNetCancelConnection2W win32=0 ");
        Assert.True(cancel > 0);
        Assert.True(log.IndexOf("action=WNetAddConnection2W win32=53 ", cancel) > cancel);

        // Creating the share's directory lets the next check reconnect and write the share path
        // back into Y.
        standIn.ShareAnswers();
        StandIn.CheckAgain(form);
        StandIn.WaitFor(form, "connected", "");
        Assert.Equal(Share, File.ReadAllText(standIn.Y).Trim());
    }
}
