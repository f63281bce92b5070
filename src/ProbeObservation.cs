/*
 * Records one probe outcome: the server answered, missed, or the probe hit its deadline. The
 * private constructor limits values to these three combinations.
 */
namespace NetworkDriveMapper;

internal readonly struct ProbeObservation
{
    private ProbeObservation(bool reached, bool timedOut)
    {
        Reached = reached;
        TimedOut = timedOut;
    }

    internal bool Reached { get; }

    internal bool TimedOut { get; }

    internal static ProbeObservation Answered() => new(reached: true, timedOut: false);

    internal static ProbeObservation Miss() => new(reached: false, timedOut: false);

    internal static ProbeObservation Deadline() => new(reached: false, timedOut: true);
}
