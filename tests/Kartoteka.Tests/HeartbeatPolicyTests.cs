using LormeLio;
using Xunit;

namespace Kartoteka.Tests;

public class HeartbeatPolicyTests
{
    // One 5 s beat as the UI heartbeat thread sees it: gap before the sleep is ~0, the sleep 5 s.
    private static HeartbeatDecision Beat(HeartbeatPolicy policy, long sent, long acked) =>
        policy.Evaluate(0.0, 5.0, false, sent, acked);

    [Fact]
    public void AcknowledgedBeatIsOk()
    {
        var d = Beat(new HeartbeatPolicy(), 1, 1);

        Assert.Equal(HeartbeatAction.Ok, d.Action);
        Assert.Equal(0, d.HungSeconds);
    }

    [Fact]
    public void AwakeHangWarnsAt15ThenEvery60AndKillsOnceAt60()
    {
        var policy = new HeartbeatPolicy();
        var warns = new List<int>();
        var kills = new List<int>();
        for (long seq = 1; seq <= 28; seq++)
        {
            var d = Beat(policy, seq, 0);
            if (d.Action == HeartbeatAction.WarnHang) warns.Add(d.HungSeconds);
            if (d.Action == HeartbeatAction.KillHung) kills.Add(d.HungSeconds);
            Assert.False(d.PostWake);
        }

        Assert.Equal(new[] { 15, 75, 135 }, warns);
        Assert.Equal(new[] { 60 }, kills);
    }

    [Theory]
    [InlineData(30.0, 5.0, false)]  // gap before the sleep over 10 s
    [InlineData(0.0, 40.0, false)]  // the sleep itself took over 10 s
    [InlineData(0.0, 5.0, true)]    // power signal
    [InlineData(0.0, -3.0, false)]  // clock stepped back
    public void SleepResetsAndLateAckDoesNotClearThenKillsAt25(double gapBefore, double gapAfter, bool power)
    {
        var policy = new HeartbeatPolicy();
        Assert.Equal(HeartbeatAction.Waiting, Beat(policy, 1, 0).Action);

        var reset = policy.Evaluate(gapBefore, gapAfter, power, 2, 0);
        Assert.Equal(HeartbeatAction.SleepReset, reset.Action);
        Assert.True(reset.PostWake);

        // Beat 2 was sent before the reset: its late ack does not clear the hang.
        var actions = new List<HeartbeatAction>();
        for (long seq = 3; seq <= 7; seq++)
            actions.Add(Beat(policy, seq, 2).Action);

        Assert.Equal(new[]
        {
            HeartbeatAction.Waiting, HeartbeatAction.Waiting, HeartbeatAction.WarnHang,
            HeartbeatAction.Waiting, HeartbeatAction.KillHung,
        }, actions);
    }

    [Fact]
    public void AckAfterWarnedHangReportsRecovery()
    {
        var policy = new HeartbeatPolicy();
        for (long seq = 1; seq <= 3; seq++) Beat(policy, seq, 0);
        Assert.True(policy.WasHangReported);

        var d = Beat(policy, 4, 4);

        Assert.Equal(HeartbeatAction.Ok, d.Action);
        Assert.Equal(-1, d.HungSeconds);
    }
}
