/*
 * Shows a small fixed window in the bottom-right corner with the drive letter, target share,
 * state, detail, sign-in result and any revision-header issue. It also drives a background worker
 * that checks the mapping. Checks are requested when the window is shown, every 10 seconds, and
 * after network availability changes; those are held off until two seconds have passed since the
 * last check began. The worker reports back through Present, which marshals to the UI thread and
 * logs only when the state, detail or action changes. A one-second timer writes the heartbeat file
 * and brings the window forward when another run signals the shared event.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using NetworkDriveMapper.Autostart;
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper;

internal sealed class MainForm : Form
{
    private const int PollIntervalMs = 10000;
    private const int HeartbeatIntervalMs = 1000;
    private const int WindowMarginPx = 16;

    private readonly EventWaitHandle _showEvent;
    private readonly YDriveWorker _worker;
    private readonly System.Windows.Forms.Timer _heartbeatTimer;
    private readonly System.Windows.Forms.Timer _mappingTimer;

    /// <summary>
    /// Created on first use by the network handler and reused afterward.
    /// </summary>
    private System.Windows.Forms.Timer? _networkDebounceTimer;

    private Label _letterValue = null!;
    private Label _targetValue = null!;
    private Label _stateValue = null!;
    private Label _detailValue = null!;

    private Label _headerIssue = null!;
    private Label _signInValue = null!;

    /// <summary>
    /// This fallback name is replaced with the revision header's title when that title is a valid
    /// file name.
    /// </summary>
    private string _shortcutName = "NetworkDriveMapper.lnk";

    /// <summary>
    /// Holds the last state text shown; it is written to the heartbeat file every second.
    /// </summary>
    private string _stateWord = "starting";
    /// <summary>
    /// These three fields hold the last logged values, so Present writes a log line only when one
    /// of them changes.
    /// </summary>
    private string _lastLoggedState = "starting";
    private string _lastLoggedDetail = "";
    private string _lastLoggedAction = "";
    /// <summary>
    /// Guards OnResize against re-entry while the label limits are being set.
    /// </summary>
    private bool _inResize;

    internal MainForm(EventWaitHandle showEvent)
    {
        _showEvent = showEvent;

        // The labels must exist before ApplyRevision writes to the header-issue label and before
        // the worker starts, since Present writes into them.
        BuildChildren();
        ApplyWindowBounds();
        ApplyRevision();

        _worker = new YDriveWorker();
        _worker.Start(this);

        // The timers are created after the worker starts but are not started until OnShown.
        _heartbeatTimer = new System.Windows.Forms.Timer { Interval = HeartbeatIntervalMs };
        _heartbeatTimer.Tick += OnHeartbeatTick;

        _mappingTimer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
        _mappingTimer.Tick += OnMappingTick;
    }

    // The worker thread hands every completed check back through here.
    internal void Present(MappingDecision decision, int win32Error, string otherRemote, int streak, string probeNote)
    {
        // A callback that arrives after the form is closed is dropped.
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                // Queues the same call onto the UI thread and returns; on that thread, the rerun
                // passes the InvokeRequired check.
                BeginInvoke(new Action(() => Present(decision, win32Error, otherRemote, streak, probeNote)));
            }
            catch (InvalidOperationException)
            {
                // The window handle went away between the check above and BeginInvoke.
            }

            return;
        }

        if (_stateValue == null || _detailValue == null)
        {
            return;
        }

        _stateValue.Text = decision.StateText;
        _detailValue.Text = decision.DetailText;
        // Kept so the heartbeat file reports the latest state without reading the label.
        _stateWord = decision.StateText;

        string action = decision.Action.ToString();

        // Repeated identical results are shown but not logged, so a steady 10-second poll adds no
        // log lines.
        if (string.Equals(_lastLoggedState, decision.StateText, StringComparison.Ordinal)
            && string.Equals(_lastLoggedDetail, decision.DetailText, StringComparison.Ordinal)
            && string.Equals(_lastLoggedAction, action, StringComparison.Ordinal))
        {
            return;
        }

        // The probe note and streak go only into the log message, not into the window.
        string message = decision.DetailText
            + " " + probeNote
            + " streak=" + streak.ToString(CultureInfo.InvariantCulture);

        DiagnosticLog.NoteTransition(
            previousState: _lastLoggedState,
            newState: decision.StateText,
            action: action,
            win32Error: win32Error,
            message: message,
            otherRemote: otherRemote);

        _lastLoggedState = decision.StateText;
        _lastLoggedDetail = decision.DetailText;
        _lastLoggedAction = action;
    }

    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);

        // Repeats the constructor's placement using the size the window has once it is shown.
        PlaceBottomRight();
        _heartbeatTimer.Start();
        _mappingTimer.Start();

        HeartbeatFile.Write(_stateWord);
        // Sign-in registration runs after the revision header is read, so it uses the
        // title-derived shortcut name.
        RegisterSignIn();

        try
        {
            // Subscribing can throw NetworkInformationException; in that case the failure is
            // logged and the window carries on without network-change checks.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch (NetworkInformationException ex)
        {
            DiagnosticLog.NoteTransition(
                previousState: "starting",
                newState: _stateWord,
                action: "NetworkAvailabilityChanged",
                win32Error: 0,
                message: ex.Message,
                otherRemote: null);
        }

        // This is the first check request; the mapping timer only fires after its first 10-second
        // interval.
        _worker.RequestCheck();
    }

    protected override void OnFormClosed(FormClosedEventArgs eventArgs)
    {
        // Unsubscribing first keeps a late network event from queuing work against a closing form.
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _worker.Stop();
        _heartbeatTimer.Stop();
        _mappingTimer.Stop();
        _networkDebounceTimer?.Stop();
        base.OnFormClosed(eventArgs);
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        // Resize events raised before the labels exist get only the base handling.
        if (_letterValue == null || _targetValue == null || _stateValue == null || _detailValue == null)
        {
            base.OnResize(eventArgs);
            return;
        }

        if (_inResize)
        {
            base.OnResize(eventArgs);
            return;
        }

        _inResize = true;
        try
        {
            // The wrap width is the client width less 24 pixels, never below 120; at the initial
            // 480-pixel client width, that gives 456.
            int wrapWidth = Math.Max(120, ClientSize.Width - 24);
            _detailValue.MaximumSize = new Size(wrapWidth, 0);

            if (_headerIssue != null)
            {
                _headerIssue.MaximumSize = new Size(wrapWidth, 0);
            }

            if (_signInValue != null)
            {
                _signInValue.MaximumSize = new Size(wrapWidth, 0);
            }
        }
        finally
        {
            _inResize = false;
        }

        base.OnResize(eventArgs);
    }

    // Building the window

    private void BuildChildren()
    {
        // The labels start with StatusCopy's Map text until the first check reports.
        MappingDecision seed = StatusCopy.Mapping(PlannedAction.Map);

        _letterValue = new Label { Text = MappingTarget.DriveLetter, AutoSize = true };
        _targetValue = new Label { Text = MappingTarget.RemoteUnc, AutoSize = true };

        _stateValue = new Label { Text = seed.StateText, AutoSize = true };
        _stateValue.Font = new Font(_stateValue.Font, FontStyle.Bold);

        _detailValue = new Label { Text = seed.DetailText, AutoSize = true, MaximumSize = new Size(440, 0) };
        _headerIssue = new Label() { Text = "", AutoSize = true, Visible = false, MaximumSize = new Size(440, 0) };
        _signInValue = new Label { Text = SignInResult.NotRegisteredLabel, AutoSize = true, MaximumSize = new Size(440, 0) };

        // Six auto-sized rows: three caption/value pairs, then the detail, sign-in and
        // header-issue labels, each spanning both columns. The caption column is fixed at 72
        // pixels.
        TableLayoutPanel table = new() { ColumnCount = 2, RowCount = 6, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        table.Controls.Add(Caption("Letter"), 0, 0);
        table.Controls.Add(_letterValue, 1, 0);

        table.Controls.Add(Caption("Target"), 0, 1);
        table.Controls.Add(_targetValue, 1, 1);

        table.Controls.Add(Caption("State"), 0, 2);
        table.Controls.Add(_stateValue, 1, 2);

        table.Controls.Add(_detailValue, 0, 3);
        table.SetColumnSpan(_detailValue, 2);

        table.Controls.Add(_signInValue, 0, 4);
        table.SetColumnSpan(_signInValue, 2);

        table.Controls.Add(_headerIssue, 0, 5);
        table.SetColumnSpan(_headerIssue, 2);

        Controls.Add(table);
        table.Dock = DockStyle.Fill;
    }

    private static Label Caption(string text)
    {
        return new Label { Text = text, AutoSize = true };
    }

    private void ApplyWindowBounds()
    {
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        TopMost = false;
        StartPosition = FormStartPosition.Manual;
        // Scaling is off, so the 480×200 client size and the 440-pixel wrap limits are literal
        // pixels.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(480, 200);

        PlaceBottomRight();
    }

    private void PlaceBottomRight()
    {
        Screen? screen = Screen.PrimaryScreen;
        if (screen == null)
        {
            return;
        }

        Rectangle area = screen.WorkingArea;
        // Anchors the window 16 pixels from the working area's bottom-right corner; a window 500
        // pixels wide on a working area ending at 1920 gets x = 1920 − 500 − 16 = 1404.
        int x = area.Right - Width - WindowMarginPx;
        int y = area.Bottom - Height - WindowMarginPx;

        // Clamping keeps the top-left corner on screen when the window is larger than the working
        // area.
        if (x < area.Left)
        {
            x = area.Left;
        }

        if (y < area.Top)
        {
            y = area.Top;
        }

        Location = new Point(x, y);
    }

    private void ApplyRevision()
    {
        // The header is read from the program's own folder, not from the working directory.
        string headerPath = Path.Combine(AppContext.BaseDirectory, "revisionHistory.h");

        RevisionInfo revision;
        try
        {
            revision = RevisionHistoryReader.Read(headerPath);
        }
        catch (Exception)
        {
            // Reading the header is cosmetic.
            revision = RevisionInfo.Unreadable(headerPath);
        }

        // For an unreadable header, the title has no revision, the path appears in the issue label
        // and the default shortcut name stays.
        if (!revision.Readable)
        {
            Text = revision.AppTitle;
            if (_headerIssue != null)
            {
                _headerIssue.Visible = true;
                _headerIssue.Text = "Could not read " + revision.AttemptedPath;
            }

            return;
        }

        Text = revision.AppTitle + " " + revision.AppRevision;
        _shortcutName = ShortcutNameFor(revision.AppTitle);

        // A nonempty shape note from the reader is logged once at startup.
        if (!string.IsNullOrEmpty(revision.ShapeNote))
        {
            DiagnosticLog.NoteTransition(
                previousState: "starting",
                newState: "starting",
                action: "ReadRevision",
                win32Error: 0,
                message: revision.ShapeNote,
                otherRemote: null);
        }
    }

    private void RegisterSignIn()
    {
        if (_signInValue == null)
        {
            return;
        }

        try
        {
            SignInResult result = SignInRegistration.RegisterCurrentExe(_shortcutName);
            _signInValue.Text = result.LabelText;

            // A registered result is logged with code 0 and an unregistered one with code 1.
            DiagnosticLog.NoteTransition(
                previousState: "starting",
                newState: _stateWord,
                action: "SignInRegistration",
                win32Error: result.Registered ? 0 : 1,
                message: result.Method + " " + result.Error,
                otherRemote: null);
        }
        catch (Exception ex)
        {
            // Exceptions appear only in the label; this path writes no log line.
            _signInValue.Text = SignInResult.NotRegisteredLabel + ". " + ex.Message;
        }
    }

    private static string ShortcutNameFor(string appTitle)
    {
        if (string.IsNullOrWhiteSpace(appTitle))
        {
            return "NetworkDriveMapper.lnk";
        }

        // If the title contains any invalid file-name character, the default shortcut name is used
        // instead of stripping the character.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            if (appTitle.IndexOf(c) >= 0)
            {
                return "NetworkDriveMapper.lnk";
            }
        }

        return appTitle + ".lnk";
    }

    // Timer and network-change handlers

    private void OnHeartbeatTick(object? sender, EventArgs eventArgs)
    {
        // A second run signals this event to bring this window forward.
        if (_showEvent.WaitOne(0))
        {
            Activate();
        }

        // Written every second, so the file's timestamp stays current while the program runs.
        HeartbeatFile.Write(_stateWord);
    }

    private void OnMappingTick(object? sender, EventArgs eventArgs)
    {
        _worker.RequestCheck();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs eventArgs)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => OnNetworkAvailabilityChanged(sender, eventArgs)));
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        // The time since the worker last started a check decides whether this event checks now or
        // waits.
        TimeSpan sinceStarted = DateTime.UtcNow - _worker.LastCheckStartedUtc;
        TimeSpan holdoff = TimeSpan.FromSeconds(2d);

        // Example: 3 seconds after the last start, the check runs at once; at 0.4 seconds, a timer
        // fires after 1600 ms.
        if (sinceStarted >= holdoff)
        {
            _worker.RequestCheck();
            return;
        }

        // A flapping link must not keep re-arming the timer and starve the poll.
        if (_networkDebounceTimer != null && _networkDebounceTimer.Enabled)
        {
            return;
        }

        // Rounding up and the floor of 1 keep the interval positive, since the Windows Forms timer
        // rejects zero.
        int delayMs = (int)Math.Ceiling((holdoff - sinceStarted).TotalMilliseconds);
        if (delayMs < 1)
        {
            delayMs = 1;
        }

        if (_networkDebounceTimer == null)
        {
            _networkDebounceTimer = new System.Windows.Forms.Timer();
            _networkDebounceTimer.Tick += OnNetworkDebounceTick;
        }

        _networkDebounceTimer.Interval = delayMs;
        _networkDebounceTimer.Start();
    }

    private void OnNetworkDebounceTick(object? sender, EventArgs eventArgs)
    {
        // Stopped before the check, so the timer fires only once per arming.
        _networkDebounceTimer?.Stop();
        _worker.RequestCheck();
    }
}
