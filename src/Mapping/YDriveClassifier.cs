/*
 * Maps one DriveSnapshot to a MappingDecision with no side effects. Our share is tested first,
 * then any other remote or a local disk as a conflict, then errors that mean wait; a new mapping
 * is planned only when none of these apply.
 */
using System;

namespace NetworkDriveMapper.Mapping
{
    internal static class YDriveClassifier
    {
        private const int NO_ERROR = 0;
        private const int ERROR_NO_NETWORK = 1222;
        private const int ERROR_NOT_CONNECTED = 2250;

        internal static MappingDecision Decide(DriveSnapshot snapshot)
        {
            // Normalized once here. IsOurShare normalizes again, which changes nothing because
            // normalizing twice gives the same result.
            var remote = UncCompare.Normalize(snapshot.OwnerRemote);
            if (UncCompare.IsOurShare(remote))
            {
                return DecideOurShare(snapshot);
            }

            if (remote != null)
            {
                return StatusCopy.ConflictRemote(remote);
            }

            if (snapshot.LocalVolume)
            {
                return StatusCopy.ConflictLocal();
            }

            if (snapshot.Win32Error == ERROR_NO_NETWORK)
            {
                return StatusCopy.Disconnected(PlannedAction.WaitForNetwork, "No network.");
            }

            // Any nonzero error other than 2250 (not connected) leads to waiting instead of
            // mapping, so an unexplained failure never starts a new connection.
            if (IsNotFree(snapshot.Win32Error))
            {
                return StatusCopy.Disconnected(PlannedAction.WaitForNetwork, "");
            }

            return StatusCopy.Mapping(PlannedAction.Map);
        }

        private static MappingDecision DecideOurShare(DriveSnapshot snapshot)
        {
            // A remembered but unconnected mapping to our share is reconnected straight away,
            // without waiting for probes.
            if (!snapshot.LiveConnection)
            {
                return StatusCopy.Mapping(PlannedAction.ReconnectOurShare);
            }

            // Two or more missed probes reconnect a live connection; a single miss only reports
            // and waits for the next check.
            if (snapshot.ConsecutiveUnreachableProbes >= 2)
            {
                return StatusCopy.Mapping(PlannedAction.ReconnectOurShare);
            }

            if (snapshot.ConsecutiveUnreachableProbes == 1)
            {
                return StatusCopy.ProbeMiss();
            }

            return StatusCopy.Connected(PlannedAction.NoneBecauseConnected);
        }

        private static bool IsNotFree(int win32Error)
        {
            if (win32Error == NO_ERROR)
            {
                return false;
            }

            if (win32Error == ERROR_NOT_CONNECTED)
            {
                return false;
            }

            return true;
        }
    }
}
