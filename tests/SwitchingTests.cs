/*
 * Tests ScreenSwitcher and ShakeDetector on their own, with no server or network. The switcher is
 * given the main PC at (0, 0) with a 1920x1080 screen and the helper at (0, 1), to its right.
 * Crossings return a SwitchTarget with the point to enter at, or null. ShakeDetector.Add takes a
 * move and a time in milliseconds and returns true when it sees a shake.
 */
using FentaRix.Core.Switching;

namespace FentaRix.Core.Tests;

public class ScreenSwitcherTests
{
    private static ScreenSwitcher MainLeftOfHelper(bool helperOnline = true)
    {
        var switcher = new ScreenSwitcher("Main", [new("Main", 0, 0), new("Helper", 0, 1)], 1920, 1080);
        if (helperOnline) switcher.SetOnline("Helper", 1280, 720);
        return switcher;
    }

    [Fact]
    public void The_right_edge_crosses_to_the_online_neighbour_at_the_scaled_point()
    {
        var switcher = MainLeftOfHelper();
        Assert.Null(switcher.OnServerMouse(1000, 540, true));
        // The right edge at y 540 maps to helper y 359 on its 720-pixel height, entered at x 1
        // just inside its left edge.
        Assert.Equal(new SwitchTarget("Helper", 1, 359), switcher.OnServerMouse(1919, 540, true));
        Assert.Equal("Helper", switcher.Active);
        Assert.False(switcher.IsServerActive);
    }

    [Fact]
    public void No_crossing_to_an_offline_neighbour_or_when_not_allowed()
    {
        Assert.Null(MainLeftOfHelper(helperOnline: false).OnServerMouse(1919, 540, true));
        var switcher = MainLeftOfHelper();
        Assert.Null(switcher.OnServerMouse(1919, 540, false));
        // Passing false as the third argument blocks crossing, and the left edge has no neighbour
        // to cross to.
        Assert.Null(switcher.OnServerMouse(0, 540, true));
        Assert.True(switcher.IsServerActive);
    }

    [Fact]
    public void With_a_push_delay_the_pointer_must_stay_at_the_edge()
    {
        var switcher = MainLeftOfHelper();
        switcher.PushDelay = TimeSpan.FromMilliseconds(150);
        // The first touch only starts the delay. A touch 200 ms later, past the 150 ms delay,
        // crosses.
        Assert.Null(switcher.OnServerMouse(1919, 540, true));
        Thread.Sleep(200);
        Assert.NotNull(switcher.OnServerMouse(1919, 540, true));
    }

    [Fact]
    public void The_helper_moves_by_deltas_and_its_far_edge_leads_back()
    {
        var switcher = MainLeftOfHelper();
        switcher.OnServerMouse(1919, 540, true);
        // From (1, 359), a move of +100/+5000 lands at (101, 719), because y stops at the helper's
        // last row.
        Assert.Null(switcher.OnRemoteDelta(100, 5000, out var x, out var y, true));
        Assert.Equal((101, 719), (x, y));
        // With crossing not allowed, going past the left edge returns null and control stays on
        // the helper.
        Assert.Null(switcher.OnRemoteDelta(-200, 0, out _, out _, false));
        // Once crossing is allowed again, the left edge leads back to the main PC's right edge,
        // with y 719 scaled back to 1079.
        Assert.Equal(new SwitchTarget("Main", 1918, 1079), switcher.OnRemoteDelta(-10, 0, out _, out _, true));
        Assert.True(switcher.IsServerActive);
    }

    [Fact]
    public void Jumps_reach_only_screens_that_can_receive_the_pointer()
    {
        var switcher = MainLeftOfHelper();
        Assert.Null(switcher.JumpTo("Nobody"));
        // The name is matched regardless of case and kept as given. With no point, the jump goes
        // to the helper's centre.
        Assert.Equal(new SwitchTarget("helper", 640, 360), switcher.JumpTo("helper"));
        Assert.False(switcher.SetOffline("Other"));
        Assert.True(switcher.SetOffline("Helper"));
        // Taking the active helper offline leaves ReturnToServer at the main centre, and an
        // offline helper can't be jumped to.
        Assert.Equal(new SwitchTarget("Main", 960, 540), switcher.ReturnToServer());
        Assert.Null(switcher.JumpTo("Helper", 10, 10));
    }
}

public class ShakeDetectorTests
{
    [Fact]
    public void A_quick_shake_is_found_once_and_slow_motion_never()
    {
        var quick = new ShakeDetector();
        // Eight moves of ±60 px, 50 ms apart, fire exactly once rather than on every reversal.
        var fired = Enumerable.Range(0, 8).Count(i => quick.Add(i % 2 == 0 ? 60 : -60, 0, i * 50));
        Assert.Equal(1, fired);

        var slow = new ShakeDetector();
        // The same reversals 500 ms apart never fire, and neither do moves that all go one way.
        Assert.DoesNotContain(Enumerable.Range(0, 12), i => slow.Add(i % 2 == 0 ? 60 : -60, 0, i * 500));
        var oneWay = new ShakeDetector();
        Assert.DoesNotContain(Enumerable.Range(0, 12), i => oneWay.Add(60, 0, i * 10));
    }
}
