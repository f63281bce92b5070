/*
 * Builds the MappingDecision objects that pair an action with a short state word and a longer
 * detail sentence for the user. Connected, Mapping and Disconnected take the action from the
 * caller; the probe-miss and conflict builders set it themselves.
 */
namespace NetworkDriveMapper.Mapping
{
    internal static class StatusCopy
    {
        internal static MappingDecision Connected(PlannedAction action)
        {
            return new MappingDecision(
                action,
                "connected",
                "Y: is connected to \\\\DravaviaSql\\DravaviaSQL.");
        }

        internal static MappingDecision Mapping(PlannedAction action)
        {
            return new MappingDecision(
                action,
                "mapping",
                "Mapping Y: to \\\\DravaviaSql\\DravaviaSQL.");
        }

        /// <summary>
        /// The "1 of 2" wording matches the classifier, where a second consecutive miss on a live
        /// connection leads to a reconnect.
        /// </summary>
        internal static MappingDecision ProbeMiss()
        {
            return new MappingDecision(
                PlannedAction.HoldForSecondProbe,
                "disconnected (retrying)",
                "Y: is disconnected. Retrying. Share did not answer (1 of 2).");
        }

        internal static MappingDecision Disconnected(PlannedAction action, string reason)
        {
            // A null or empty reason leaves the detail with no trailing space; otherwise the
            // reason follows after one space.
            var detail = "Y: is disconnected. Retrying.";
            if (!string.IsNullOrEmpty(reason))
            {
                detail += " " + reason;
            }

            return new MappingDecision(action, "disconnected (retrying)", detail);
        }

        /// <summary>
        /// The remote is shown exactly as passed; the worker and classifier pass it already
        /// normalized.
        /// </summary>
        internal static MappingDecision ConflictRemote(string remote)
        {
            return new MappingDecision(
                PlannedAction.ReportConflict,
                "conflict",
                "Y: is in use by " + remote + ". Left unchanged.");
        }

        internal static MappingDecision ConflictLocal()
        {
            return new MappingDecision(
                PlannedAction.ReportConflict,
                "conflict",
                "Y: is a local disk. Left unchanged.");
        }
    }
}
