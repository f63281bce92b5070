/*
 * Pairs a mapping decision with whether the caller may cancel the connection afterward.
 */
using NetworkDriveMapper.Mapping;

namespace NetworkDriveMapper;

internal readonly struct CheckPlan
{
    internal CheckPlan(MappingDecision decision, bool allowCancel)
    {
        Decision = decision;
        AllowCancel = allowCancel;
    }

    internal MappingDecision Decision { get; }

    internal bool AllowCancel { get; }
}
