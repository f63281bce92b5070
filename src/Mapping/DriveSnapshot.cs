/*
 * Data carriers for one check of the Y: drive. DriveSnapshot holds what the native query saw,
 * MappingDecision holds the chosen action with its status and detail texts, and PlannedAction
 * lists the actions the classifier can choose. Snapshots are immutable, so the probe count changes
 * only by building a copy through WithProbes.
 */
namespace NetworkDriveMapper.Mapping
{
    internal sealed class DriveSnapshot
    {
        internal DriveSnapshot(
            string ownerRemote,
            bool liveConnection,
            bool rememberedUnavailable,
            bool localVolume,
            int win32Error,
            int consecutiveUnreachableProbes)
        {
            OwnerRemote = ownerRemote;
            LiveConnection = liveConnection;
            RememberedUnavailable = rememberedUnavailable;
            LocalVolume = localVolume;
            Win32Error = win32Error;
            ConsecutiveUnreachableProbes = consecutiveUnreachableProbes;
        }

        internal string OwnerRemote { get; }
        internal bool LiveConnection { get; }
        internal bool RememberedUnavailable { get; }
        internal bool LocalVolume { get; }
        internal int Win32Error { get; }
        internal int ConsecutiveUnreachableProbes { get; }

        /// <summary>
        /// Returns a copy with the unreachable-probe count clamped to 0..2, because the classifier
        /// only distinguishes 0, 1, and 2 or more. For example, 5 becomes 2 and -1 becomes 0.
        /// </summary>
        internal DriveSnapshot WithProbes(int consecutiveUnreachableProbes)
        {
            int bounded = consecutiveUnreachableProbes;
            if (bounded < 0)
            {
                bounded = 0;
            }

            if (bounded > 2)
            {
                bounded = 2;
            }

            return new DriveSnapshot(
                OwnerRemote,
                LiveConnection,
                RememberedUnavailable,
                LocalVolume,
                Win32Error,
                bounded);
        }
    }

    internal sealed class MappingDecision
    {
        internal MappingDecision(PlannedAction action, string stateText, string detailText)
        {
            Action = action;
            StateText = stateText;
            DetailText = detailText;
        }

        internal PlannedAction Action { get; }
        internal string StateText { get; }
        internal string DetailText { get; }
    }

    /// <summary>
    /// Each value matches one YDriveClassifier outcome: connected and answering, one missed probe,
    /// a free letter to map, our share needing reconnection, the letter held by something else, or
    /// a state that must wait.
    /// </summary>
    internal enum PlannedAction
    {
        NoneBecauseConnected,
        HoldForSecondProbe,
        Map,
        ReconnectOurShare,
        ReportConflict,
        WaitForNetwork
    }
}
