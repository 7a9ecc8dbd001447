/*
 * Runs both simulation programs with console output captured and checks their summary lines. It
 * also drives ProgressiveReminderStateMachine directly through Accept and Tick at fixed timestamps
 * to check queue order and expiry. Test parallelization is disabled for the whole assembly because
 * Console.SetOut is process-wide.
 */
using LiveCoachAI.Windows;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveCoachAI.Windows.Tests;

public sealed class SimulationTests
{
    /// <summary>
    /// Fixed base time in milliseconds, so that every timestamp is T0 plus an offset and no result
    /// depends on the real clock.
    /// </summary>
    private const long T0 = 2000000000000;

    [Fact]
    public void BothSimulationsPassEveryCheck()
    {
        // Each Run writes its SUMMARY line to this writer; the finally block restores the real
        // console even if an assertion throws.
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, ProgressiveReminderSimulation.Run());
            Assert.Equal(0, CartoonOverlaySimulation.Run());
        }
        finally
        {
            Console.SetOut(original);
        }

        // Each of the two expected lines must appear, with its own passed and total counts.
        Assert.Contains("SUMMARY|passed=16|total=16|failed=0", output.ToString());
        Assert.Contains("SUMMARY|passed=30|total=30|failed=0", output.ToString());
    }

    [Fact]
    public void QueuedRemindersOpenByPriorityThenAge()
    {
        var machine = new ProgressiveReminderStateMachine();
        machine.Accept(Main("shown", 60, T0), T0);
        machine.Accept(Main("low", 40, T0 + 100), T0 + 100);
        machine.Accept(Main("high-late", 50, T0 + 300), T0 + 300);
        machine.Accept(Main("high-early", 50, T0 + 200), T0 + 200);

        // Ticks at 16, 32 and 48 seconds. After "shown", each tick is expected to open the next
        // queued reminder. The two priority-50 updates come first, and the one stamped T0+200
        // comes before the one stamped T0+300 even though it was accepted later; priority 40 comes
        // last.
        var order = new[] { 16000, 32000, 48000 }.Select(offset => machine.Tick(T0 + offset).Current?.Update.ReminderId);

        Assert.Equal(new[] { "high-early", "high-late", "low" }, order);
    }

    [Fact]
    public void ExpiryMakesAnIdTerminalAndHidesTheShownReminder()
    {
        var machine = new ProgressiveReminderStateMachine();
        // ExpiresAtMs of T0-1 is already past when accepted at T0, so it is rejected, and a retry
        // with the same id and a valid expiry is still refused as terminal.
        var late = Main("late", 60, T0) with { ExpiresAtMs = T0 - 1 };
        Assert.Equal("expired_before_receive", machine.Accept(late, T0).Reason);
        Assert.Equal("terminal_reminder", machine.Accept(late with { ExpiresAtMs = T0 + 30000 }, T0).Reason);

        machine.Accept(Main("short", 60, T0) with { ExpiresAtMs = T0 + 5000 }, T0);
        // A tick exactly at the expiry time (T0+5000) hides the shown reminder and clears Current.
        var hidden = machine.Tick(T0 + 5000);
        Assert.Equal(ProgressiveReminderTransitionKind.Hide, hidden.Kind);
        Assert.Equal(ProgressiveReminderDisplayState.Expired, hidden.Current?.State);
        Assert.Null(machine.Current);
    }

    /// <summary>
    /// Builds a main-channel update with the given id and priority, stamped at now, with a
    /// 60-second window that the tests override through with.
    /// </summary>
    private static ProgressiveReminderUpdate Main(string id, int priority, long now)
        => new(id, "event-" + id, "viewer", "high_value_question", priority, now, now + 60000, "先回应她的问题。", "focus",
            Array.Empty<ReminderDirectionPayload>(), 1, "main", true);
}
