using System;

namespace AlmeRia;

/// <summary>
/// Schedules reconnects: each failure picks the next delay, capping at the last, so failures 1..5
/// wait 3, 10, 30, 60, 60 seconds.
/// </summary>
internal sealed class ReconnectBackoff {
    private int failures;
    private DateTime next = DateTime.MaxValue; // watchdog does not reconnect unless a tunnel must be recovered

    private static readonly TimeSpan[] Delays = [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)];

    // A physical change never creates an immediate reconnect loop.
    internal void NetworkChanged(DateTime now) {
        var after = now.Add(Delays[0]);
        // Only pulls an existing deadline earlier, never later, and arms an idle watchdog.
        if (next == DateTime.MaxValue || next > after) next = after;
    }

    internal void Failed(DateTime now) {
        next = now.Add(Delays[Math.Min(failures, Delays.Length - 1)]);
        failures++;
    }

    internal void Succeeded() {
        failures = 0;
        next = DateTime.MaxValue;
    }
    internal void Immediate() => next = DateTime.MinValue;
    internal bool Due(DateTime now) => now >= next;
}
