/*
 * Tracks consecutive probe misses against our share and turns each snapshot into a CheckPlan with
 * the miss count attached. The caller asks ShouldProbe first, then reports through OnProbeFinished
 * or OnNoProbe. After an add attempt, it reports through NoteAddFinished, which resets or
 * saturates the count. Cancel is allowed only when a second miss reaches the cap, or when no probe
 * ran and our share is not live.
 */
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper;

/// <summary>
/// Counts consecutive probe misses up to <see cref="Cap"/>, and resets when the server
/// answers or the letter stops being ours.
/// </summary>
internal sealed class ProbeStreak
{
    internal const int Cap = 2;

    internal int Count { get; private set; }

    internal bool ShouldProbe(DriveSnapshot snapshot)
    {
        // Once the count reaches the cap, probing stops until something resets it.
        return Count < Cap && snapshot.LiveConnection && UncCompare.IsOurShare(snapshot.OwnerRemote);
    }

    internal CheckPlan OnProbeFinished(DriveSnapshot snapshot, bool reached)
    {
        if (!UncCompare.IsOurShare(snapshot.OwnerRemote))
        {
            Count = 0;
            return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(0)), allowCancel: false);
        }

        if (reached)
        {
            Count = 0;
            return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(0)), allowCancel: false);
        }

        if (Count <= 0)
        {
            Count = 1;
            return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(1)), allowCancel: false);
        }

        // Any miss after the first jumps straight to the cap, so two misses in a row (0, 1, 2)
        // unlock cancel.
        Count = Cap;
        return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(Count)), allowCancel: true);
    }

    internal CheckPlan OnNoProbe(DriveSnapshot snapshot)
    {
        if (!UncCompare.IsOurShare(snapshot.OwnerRemote))
        {
            Count = 0;
            return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(0)), allowCancel: false);
        }

        if (!snapshot.LiveConnection)
        {
            return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(Count)), allowCancel: true);
        }

        // A live connection that was not probed is treated as capped, so ShouldProbe stays false
        // until a reset.
        Count = Cap;
        return new CheckPlan(YDriveClassifier.Decide(snapshot.WithProbes(Count)), allowCancel: false);
    }

    internal void NoteAddFinished(PlannedAction action, int addResult, DriveSnapshot followUp)
    {
        bool ourShare = UncCompare.IsOurShare(followUp.OwnerRemote);
        bool afterMap = action == PlannedAction.Map && addResult == 85;

        if (addResult == 0 && ourShare)
        {
            Count = 0;
            return;
        }

        if (afterMap && ourShare && followUp.LiveConnection)
        {
            Count = 0;
            return;
        }

        if (!ourShare)
        {
            Count = 0;
            return;
        }

        // A failed reconnect of our share leaves the count capped; any other failed action on our
        // share restarts at zero.
        if (action == PlannedAction.ReconnectOurShare)
        {
            Count = Cap;
            return;
        }

        Count = 0;
    }
}
