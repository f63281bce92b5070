/*
 * Turns the result of a connection attempt and a follow-up drive snapshot into the decision shown
 * to the user. The checks run in priority order: success outranks conflicts, and conflicts outrank
 * the no-network message.
 */
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper;

internal static class AddResultText
{
    internal static MappingDecision Describe(
        PlannedAction action,
        int addResult,
        DriveSnapshot followUp,
        string failureMessage)
    {
        bool ourShare = UncCompare.IsOurShare(followUp.OwnerRemote);
        string? otherRemote = UncCompare.Normalize(followUp.OwnerRemote);

        // A zero result counts as success only if the follow-up shows our share; with another
        // owner, it falls through to the conflict checks.
        if (addResult == 0 && ourShare)
        {
            return StatusCopy.Connected(action);
        }

        // ERROR_ALREADY_ASSIGNED
        if (action == PlannedAction.Map && addResult == 85 && ourShare && followUp.LiveConnection)
        {
            return StatusCopy.Connected(action);
        }

        if (otherRemote != null && !ourShare)
        {
            return StatusCopy.ConflictRemote(otherRemote);
        }

        if (followUp.LocalVolume && !ourShare)
        {
            return StatusCopy.ConflictLocal();
        }

        // ERROR_NO_NETWORK
        if (addResult == 1222)
        {
            return StatusCopy.Disconnected(action, "No network.");
        }

        return StatusCopy.Disconnected(action, failureMessage);
    }
}
