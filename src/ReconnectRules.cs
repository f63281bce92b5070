/*
 * Decides whether to cancel the connection after an add attempt, from the plan's permission, the
 * add result and a follow-up snapshot.
 */
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper;

/// <summary>
/// A cancel needs the follow-up snapshot to still show our share.
/// </summary>
internal static class ReconnectRules
{
    internal static bool ShouldCancel(bool allowCancel, int addResult, DriveSnapshot followUp)
    {
        if (!allowCancel)
        {
            return false;
        }

        // ERROR_SESSION_CREDENTIAL_CONFLICT
        if (addResult == 1219)
        {
            return false;
        }

        if (addResult == 0 && UncCompare.IsOurShare(followUp.OwnerRemote))
        {
            return false;
        }

        if (!UncCompare.IsOurShare(followUp.OwnerRemote))
        {
            return false;
        }

        // ERROR_ALREADY_ASSIGNED
        if (addResult == 85)
        {
            return true;
        }

        // Past the checks above, our share holds the letter after a failed add; cancel only if
        // that connection is not live.
        return !followUp.LiveConnection;
    }
}
