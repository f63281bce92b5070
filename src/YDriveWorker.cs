/*
 * Runs Y: drive checks off the calling thread and reports each result to MainForm. RequestCheck
 * sets a pending flag under a lock and starts a background loop only if none is running, so a
 * burst of requests collapses into at most one extra check. Each check takes a snapshot and may
 * probe the share within a five-second deadline. The ProbeStreak then turns the result into a
 * plan, the decision is published, and the worker maps or reconnects when the plan calls for it,
 * publishing the follow-up state. Stop only sets a flag, so a check in progress finishes before
 * the loop exits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper
{
    internal sealed class YDriveWorker
    {
        /// <summary>
        /// Longest wait for the share probe; once it passes, the check continues without the
        /// probe's result.
        /// </summary>
        internal static readonly TimeSpan ProbeDeadline = TimeSpan.FromSeconds(5);

        private const int NO_ERROR = 0;
        private const int ERROR_NO_NETWORK = 1222;

        /// <summary>
        /// Set by Start; until then RequestCheck does nothing and Publish discards results.
        /// </summary>
        private MainForm _form;
        private readonly object _gate = new object();
        private readonly ProbeStreak _streak = new ProbeStreak();
        /// <summary>
        /// _running and _pending are changed only while holding _gate. _pending records that a
        /// check was requested after the loop last looked.
        /// </summary>
        private bool _running;
        private bool _pending;
        /// <summary>
        /// 0 or 1. Written with Interlocked and read with Volatile so every thread sees a stop.
        /// </summary>
        private int _stopped;
        /// <summary>
        /// UTC ticks of the latest check start, kept as a long so Interlocked gives atomic reads
        /// even in a 32-bit process.
        /// </summary>
        private long _lastCheckTicks;

        internal DateTime LastCheckStartedUtc
        {
            get
            {
                var ticks = Interlocked.Read(ref _lastCheckTicks);
                // Before any check has run the ticks are 0, which gives DateTime.MinValue.
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        internal void Start(MainForm form)
        {
            _form = form;
        }

        internal void Stop()
        {
            Interlocked.Exchange(ref _stopped, 1);
        }

        internal void RequestCheck()
        {
            if (Volatile.Read(ref _stopped) != 0)
            {
                return;
            }

            if (_form == null)
            {
                return;
            }

            // If the loop is already running, the pending flag set here makes it run one more
            // check after the current one, instead of a second loop starting.
            lock (_gate)
            {
                _pending = true;
                if (_running)
                {
                    return;
                }

                _running = true;
            }

            // Runs on the thread pool so the caller is not held up by native network calls.
            Task.Run(() => RunLoop());
        }

        private void RunLoop()
        {
            while (Volatile.Read(ref _stopped) == 0)
            {
                bool again;
                // Taking _pending and clearing _running inside the same lock closes the race with
                // RequestCheck. A later request is either seen on the next pass or finds _running
                // false and starts a new loop.
                lock (_gate)
                {
                    again = _pending;
                    if (again)
                    {
                        _pending = false;
                    }
                    else
                    {
                        _running = false;
                    }
                }

                if (!again)
                {
                    return;
                }

                try
                {
                    ExecuteCheck();
                }
                catch (Exception ex)
                {
                    // An exception from a check is logged and published as a waiting state with an
                    // empty snapshot; the loop then goes on to the next pending request.
                    DiagnosticLog.NoteTransition(
                        "native",
                        "native",
                        "Check",
                        0,
                        ex.GetType().Name + ": " + ex.Message,
                        null);
                    Publish(
                        StatusCopy.Disconnected(PlannedAction.WaitForNetwork, ex.Message),
                        0,
                        new DriveSnapshot(null, false, false, false, 0, 0),
                        "probe=not-run");
                }
            }

            // Reached only after Stop. Both flags are cleared, and later requests are refused
            // anyway because _stopped stays set.
            lock (_gate)
            {
                _running = false;
                _pending = false;
            }
        }

        private void ExecuteCheck()
        {
            // Stamped before the native calls, so the time marks when the check began even if a
            // call then blocks.
            Interlocked.Exchange(ref _lastCheckTicks, DateTime.UtcNow.Ticks);

            var snapshot = MprConnection.QueryY();
            CheckPlan plan;
            string probeNote;

            // The streak decides whether this snapshot needs a probe. Without one, the plan comes
            // from the snapshot alone and the note records that no probe ran.
            if (_streak.ShouldProbe(snapshot))
            {
                var observation = ProbeWithinDeadline();
                plan = _streak.OnProbeFinished(snapshot, observation.Reached);
                // The note tells a timeout apart from a plain miss in the published status.
                if (observation.TimedOut)
                {
                    probeNote = "probe=deadline";
                }
                else if (observation.Reached)
                {
                    probeNote = "probe=answered";
                }
                else
                {
                    probeNote = "probe=miss";
                }
            }
            else
            {
                plan = _streak.OnNoProbe(snapshot);
                probeNote = "probe=not-run";
            }

            var decision = plan.Decision;
            var win32Error = NO_ERROR;

            // For a waiting state caused by a specific error other than 1222, the generic detail
            // is replaced by the system message for that code, and the code is published with it.
            if (decision.Action == PlannedAction.WaitForNetwork &&
                snapshot.Win32Error != NO_ERROR &&
                snapshot.Win32Error != ERROR_NO_NETWORK)
            {
                var formatted = Win32Format.Message(snapshot.Win32Error);
                if (!string.IsNullOrWhiteSpace(formatted))
                {
                    decision = StatusCopy.Disconnected(PlannedAction.WaitForNetwork, formatted);
                }

                win32Error = snapshot.Win32Error;
            }

            // Published before any mapping work, so the planned state is visible while the slower
            // native add runs.
            Publish(decision, win32Error, snapshot, probeNote);

            if (decision.Action == PlannedAction.Map)
            {
                RunMap();
            }
            else if (decision.Action == PlannedAction.ReconnectOurShare)
            {
                RunReconnect(plan.AllowCancel);
            }
        }

        private void RunMap()
        {
            var add = MprConnection.AddY();
            if (add != NO_ERROR)
            {
                DiagnosticLog.NoteNativeFailure(
                    "WNetAddConnection2W",
                    add,
                    Win32Format.Message(add));
            }

            // Queried again after the add so the published result reflects what Windows actually
            // holds, not only the return code.
            var snapshot = MprConnection.QueryY();
            var failure = add == NO_ERROR ? "" : Win32Format.Message(add);
            var decision = AddResultText.Describe(PlannedAction.Map, add, snapshot, failure);
            // The streak learns the add outcome and the new state before the next check plans from
            // it.
            _streak.NoteAddFinished(PlannedAction.Map, add, snapshot);

            Publish(decision, add, snapshot, "probe=not-run");
        }

        private void RunReconnect(bool allowCancel)
        {
            var firstAdd = MprConnection.AddY();
            if (firstAdd != NO_ERROR)
            {
                DiagnosticLog.NoteNativeFailure(
                    "WNetAddConnection2W",
                    firstAdd,
                    Win32Format.Message(firstAdd));
            }

            var followUp = MprConnection.QueryY();
            // The process stops after the first add unless ReconnectRules allows a cancel and
            // retry for this result and follow-up state.
            if (!ReconnectRules.ShouldCancel(allowCancel, firstAdd, followUp))
            {
                FinishReconnect(firstAdd, followUp);
                return;
            }

            // Read once more right before cancelling, and cancelled only if Y: still points at our
            // share, so a letter taken over by another mapping in between is left alone.
            var latest = MprConnection.QueryY();
            if (!UncCompare.IsOurShare(latest.OwnerRemote))
            {
                FinishReconnect(firstAdd, latest);
                return;
            }

            // The cancel result is only logged; the second add runs whether or not the cancel
            // succeeded.
            var cancel = MprConnection.CancelYIfStillOurShare(latest.OwnerRemote ?? "");
            DiagnosticLog.NoteCancel(cancel, Win32Format.Message(cancel));
            var secondAdd = MprConnection.AddY();
            if (secondAdd != NO_ERROR)
            {
                DiagnosticLog.NoteNativeFailure(
                    "WNetAddConnection2W",
                    secondAdd,
                    Win32Format.Message(secondAdd));
            }

            var afterSecond = MprConnection.QueryY();
            // Only the second add's result and state are published; the first add's failure
            // appears only in the log.
            FinishReconnect(secondAdd, afterSecond);
        }

        private void FinishReconnect(int addResult, DriveSnapshot followUp)
        {
            var failure = addResult == NO_ERROR ? "" : Win32Format.Message(addResult);
            var decision = AddResultText.Describe(PlannedAction.ReconnectOurShare, addResult, followUp, failure);
            _streak.NoteAddFinished(PlannedAction.ReconnectOurShare, addResult, followUp);
            Publish(decision, addResult, followUp, "probe=not-run");
        }

        private void Publish(
            MappingDecision decision,
            int win32Error,
            DriveSnapshot snapshot,
            string probeNote)
        {
            // The form reference is read once, so the null check and the Present call use the same
            // value.
            var form = _form;
            if (form == null)
            {
                return;
            }

            string conflictRemote = null;
            if (decision.Action == PlannedAction.ReportConflict)
            {
                // A remote is passed only for conflicts, normalized the same way the classifier
                // compared it.
                conflictRemote = UncCompare.Normalize(snapshot.OwnerRemote);
            }

            form.Present(decision, win32Error, conflictRemote, _streak.Count, probeNote);
        }

        private static ProbeObservation ProbeWithinDeadline()
        {
            // The probe runs on its own pool thread, so a hung attribute read cannot hold the
            // check past the deadline.
            var task = Task.Run(() => MprConnection.ProbeOurShareReached());
            try
            {
                if (!task.Wait(ProbeDeadline))
                {
                    // Reads the exception if the abandoned probe later faults, so it does not stay
                    // unobserved.
                    _ = task.ContinueWith(
                        completed => { _ = completed.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                    return ProbeObservation.Deadline();
                }

                return task.Result ? ProbeObservation.Answered() : ProbeObservation.Miss();
            }
            catch (AggregateException)
            {
                // Thrown when the probe task itself faulted, which is treated the same as an
                // unreached share.
                return ProbeObservation.Miss();
            }
        }
    }
}
