/*
 * Drives a real KvmServer end to end through Rig, one scenario per test. Each test calls the
 * server's input methods (OnMouseMove, OnKey and the like) as local hooks would, and reads what a
 * connected helper receives through its Inbox. Main-side results are read from the StubScreen
 * cursor, the MemoryClipboard, and the server's Status, events and ConnectedComputers. xUnit runs
 * tests in one class one after another, so the tests that change KvmServer.SilenceLimit or
 * StayAwakeInterval can restore them in finally without racing the others.
 */
using System.Net.NetworkInformation;
using System.Security.Authentication;
using FentaRix.Core.Clipboard;
using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;

namespace FentaRix.Core.Tests;

/// <summary>One test a job, through KvmServer and the stand-ins. One class: some change KvmServer's statics.</summary>
public class JobTests
{
    [Fact]
    public async Task Connect()
    {
        using var rig = new Rig();
        // A wrong password fails the handshake on the helper's side, and the failed attempt must
        // leave no entry in the connected list.
        await Assert.ThrowsAsync<AuthenticationException>(() => rig.HelperAsync(password: "wrong"));
        Assert.Empty(rig.Server.ConnectedComputers);

        var (_, inbox) = await rig.HelperAsync();
        Assert.Equal(Updates.CurrentVersion, (await inbox.Get<ServerInfoMsg>()).Version);
        Assert.Contains("connected: Helper", rig.Server.Status);
        Assert.Equal("On this PC", rig.Server.ShortStatus);
        // Latency is measured after the connection, so the test polls until a value of zero or
        // more shows rather than asserting at once.
        await Rig.Until(() => rig.Server.ConnectedComputers.Single() is { Name: "Helper", LatencyMs: >= 0 });
    }

    [Fact]
    public async Task Edge_switching()
    {
        using var rig = new Rig();
        var (_, inbox) = await rig.HelperAsync();
        // (1919, 540) is the right edge of the 1920x1080 main screen. The helper is entered at its
        // left edge, with y scaled to its 720-pixel height, giving (1, 359).
        rig.CrossToHelper();
        Assert.Equal(new EnterMsg(1, 359), await inbox.Get<EnterMsg>());
        Assert.True(rig.Screen.CursorHidden);

        // While the helper has control, main-side moves are read as offsets from the main screen's
        // centre. Here 1010-960 = 50 and 540-540 = 0, so the helper pointer goes from (1, 359) to
        // (51, 359) with delta (50, 0).
        rig.Server.OnMouseMove(1010, 540);
        rig.Server.OnMouseButton(MouseButton.Left, true);
        rig.Server.OnMouseButton(MouseButton.Left, false);
        rig.Server.OnWheel(0, 120);
        rig.Server.OnKey(65, 30, false, true);
        Assert.Equal(new MouseMotionMsg(51, 359, 50, 0, false), await inbox.Get<MouseMotionMsg>());
        Assert.Equal(new MouseButtonMsg(MouseButton.Left, true), await inbox.Get<MouseButtonMsg>());
        Assert.Equal(new WheelMsg(0, 120), await inbox.Get<WheelMsg>());
        Assert.Equal(new KeyMsg(65, 30, false, true), await inbox.Get<KeyMsg>());

        // On the way back the cursor is shown again one pixel inside the main right edge, with the
        // helper's y of 359 scaled back to 538.
        rig.CrossBack();
        await inbox.Get<LeaveMsg>();
        Assert.False(rig.Screen.CursorHidden);
        Assert.Equal((1918, 538), rig.Screen.Cursor);
    }

    [Fact]
    public async Task Hold_ctrl_switching_crosses_only_while_ctrl_is_down()
    {
        using var rig = new Rig(c => c.EdgeSwitching = EdgeSwitching.HoldCtrl);
        var (_, inbox) = await rig.HelperAsync();
        // In HoldCtrl mode the edge alone does not cross, so OnMouseMove returns false.
        Assert.False(rig.Server.OnMouseMove(1919, 540));
        // Virtual key 162 is left Ctrl (scan code 29). Holding it down lets the crossing below
        // succeed.
        rig.Server.OnKey(162, 29, false, true);
        rig.CrossToHelper();
        await inbox.Get<EnterMsg>();
    }

    [Fact]
    public async Task Shortcuts()
    {
        using var rig = new Rig();
        var (_, inbox) = await rig.HelperAsync();
        // With no remembered shortcuts the helper gets number 2, so Ctrl+Alt+F2 below (virtual
        // keys 162, 164, 113) jumps to it, at its centre.
        Assert.Equal("Helper", Hotkeys.Resolve("Main", rig.Config.FullLayout(), [], ["Helper"])[2]);
        void Keys(bool down, params ushort[] keys) { foreach (var k in keys) rig.Server.OnKey(k, 0, false, down); }

        Keys(true, 162, 164, 113);
        await inbox.Get<EnterMsg>(e => e == new EnterMsg(640, 360));
        // The key-up of the shortcut key is reported as handled as well as its key-down.
        Assert.True(rig.Server.OnKey(113, 0, false, false));
        Keys(false, 164, 162);

        // Ctrl+Alt+Shift+H (72) brings control back to the main PC.
        Keys(true, 162, 164, 160, 72);
        await inbox.Get<LeaveMsg>();
        Keys(false, 72, 160, 164, 162);
        // Neither shortcut key reached the helper as a KeyMsg.
        Assert.DoesNotContain(inbox.All<KeyMsg>(), k => k.VirtualKey is 72 or 113);

        // Ctrl+Alt+Shift+L (76) locks the pointer to the main PC, after which the right edge no
        // longer crosses.
        Keys(true, 162, 164, 160, 76);
        Keys(false, 76, 160, 164, 162);
        Assert.Contains("locked to Main", rig.Server.Status);
        Assert.False(rig.Server.OnMouseMove(1919, 540));

        // An explicit ControlAt still enters the helper while locked, at the given point; the
        // count shows exactly two entries in the whole test.
        rig.Server.ControlAt("Helper", 100, 200);
        await inbox.Get<EnterMsg>(e => e == new EnterMsg(100, 200));
        Assert.Equal(2, inbox.All<EnterMsg>().Length);
    }

    [Fact]
    public async Task Safety_gives_the_keyboard_and_mouse_back()
    {
        // Shortened so a silent helper is given up within the 3-second wait. The old value is
        // restored in finally because the field is static.
        var limit = KvmServer.SilenceLimit;
        KvmServer.SilenceLimit = TimeSpan.FromSeconds(1);
        try
        {
            using var silent = new Rig();
            // The silent helper sends its InfoMsg and then never answers, so after crossing the
            // server must hand the cursor back by itself.
            await silent.SilentHelperAsync(Updates.CurrentVersion);
            silent.CrossToHelper();
            await Rig.Until(() => !silent.Screen.CursorHidden, 3000);
        }
        finally { KvmServer.SilenceLimit = limit; }

        using var rig = new Rig();
        var (helper, inbox) = await rig.HelperAsync();
        rig.CrossToHelper();
        // Closing the helper while it has control must show the cursor again and drop the computer
        // from the list.
        helper.Dispose();
        await Rig.Until(() => !rig.Screen.CursorHidden && rig.Server.ConnectedComputers.Count == 0);

        await rig.HelperAsync();
        rig.CrossToHelper();
        Assert.True(rig.Screen.CursorHidden);
        // Disposing the server while the helper has control also shows the cursor.
        rig.Server.Dispose();
        Assert.False(rig.Screen.CursorHidden);
    }

    [Fact]
    public async Task Clipboard_passes_on_a_switch_within_the_kinds_allowed()
    {
        using var rig = new Rig();
        // This helper accepts only text, so the image set later is never sent to it.
        var (helper, inbox) = await rig.HelperAsync(ClipboardKinds.Text);
        rig.Clipboard.Set(new LocalClipboard("from main", null, null));
        rig.CrossToHelper();
        await Rig.Until(() => helper.Clipboard.Content.Text == "from main");

        helper.Clipboard.Set(new LocalClipboard("from helper", null, null));
        rig.CrossBack();
        await Rig.Until(() => rig.Clipboard.Content.Text == "from helper");

        // An image on the main clipboard goes through a full round trip across, and none of it may
        // reach the helper.
        rig.Clipboard.Set(new LocalClipboard(null, [1, 2, 3], null));
        rig.CrossToHelper();
        rig.CrossBack();
        // Now the main PC shares only images, so new text stays here too and the helper keeps
        // "from helper".
        rig.Config.SharedKinds = ClipboardKinds.Image;
        rig.Clipboard.Set(new LocalClipboard("not shared", null, null));
        rig.CrossToHelper();
        // Nothing is expected to arrive, so the test waits a fixed time before checking that
        // nothing did.
        await Task.Delay(500);
        Assert.Equal("from helper", helper.Clipboard.Content.Text);
        Assert.DoesNotContain(inbox.All<ClipboardDataMsg>(), m => m.Png is not null || m.Text == "not shared");
    }

    [Fact]
    public async Task Files_are_copied_both_ways_on_a_switch()
    {
        using var rig = new Rig();
        var progress = new List<TransferProgress>();
        rig.Server.TransferProgress += p => { lock (progress) progress.Add(p); };
        var (helper, _) = await rig.HelperAsync();
        var there = Path.Combine(rig.Folder, "there.bin");
        // 200,000 bytes cycling through 0..255, checked byte for byte and against the Completed
        // progress count.
        File.WriteAllBytes(there, [.. Enumerable.Range(0, 200_000).Select(i => (byte)i)]);
        var here = Path.Combine(rig.Folder, "here.txt");
        File.WriteAllText(here, "from the main PC");

        rig.CrossToHelper();
        // The helper's clipboard holds a file while it has control. Crossing back copies the file
        // to the main PC and sets the main clipboard to the new path.
        helper.Clipboard.Set(new LocalClipboard(null, null, [there]));
        rig.CrossBack();
        await Rig.Until(() => rig.Clipboard.Content.Files is [var p] && File.Exists(p));
        Assert.Equal(File.ReadAllBytes(there), File.ReadAllBytes(rig.Clipboard.Content.Files![0]));
        await Rig.Until(() => { lock (progress) return progress.Any(p => p is { State: TransferState.Completed, Received: 200_000 }); });

        // The reverse direction: a file on the main clipboard reaches the helper when control
        // moves to it.
        rig.Clipboard.Set(new LocalClipboard(null, null, [here]));
        rig.CrossToHelper();
        await Rig.Until(() => helper.Clipboard.Content.Files is [var p] && File.Exists(p) && File.ReadAllText(p) == "from the main PC");
    }

    [Fact]
    public async Task CancelTransfer_stops_an_incoming_copy()
    {
        using var rig = new Rig();
        var states = new List<TransferState>();
        // The handler records every state and cancels the transfer as soon as it reports Running.
        rig.Server.TransferProgress += p =>
        {
            lock (states) states.Add(p.State);
            if (p.State == TransferState.Running) rig.Server.CancelTransfer(p.Id);
        };
        var (helper, inbox) = await rig.HelperAsync();
        var there = Path.Combine(rig.Folder, "there.txt");
        File.WriteAllText(there, "never arrives");
        rig.CrossToHelper();
        helper.Clipboard.Set(new LocalClipboard(null, null, [there]));
        rig.CrossBack();
        // The helper receiving FileSendMsg shows the main PC did ask for the files before
        // cancelling.
        await inbox.Get<FileSendMsg>();
        await Rig.Until(() => { lock (states) return states.Contains(TransferState.Cancelled); });
        // Gives a late write time to show up before checking that the main clipboard never got a
        // file list.
        await Task.Delay(300);
        Assert.Null(rig.Clipboard.Content.Files);
    }

    [Fact]
    public async Task Screen_view()
    {
        using var rig = new Rig();
        var frames = new List<ScreenFrameMsg>();
        // Frames from helpers arrive through the ScreenFrame event together with the sender's
        // name.
        rig.Server.ScreenFrame += (name, frame) => { lock (frames) frames.Add(frame); };
        var (_, inbox) = await rig.HelperAsync();
        rig.Server.Watch("Helper", true);
        Assert.True((await inbox.Get<ScreenWatchMsg>()).On);
        // The main PC acknowledges the frame, and the frame carries the helper's width of 1280.
        await inbox.Get<ScreenFrameAckMsg>();
        Assert.Equal(1280, frames.Single().Width);

        using var old = new Rig();
        var problems = new List<string>();
        old.Server.ScreenProblem += (name, problem) => problems.Add(problem);
        // A helper reporting version 3.1.0 can't be watched. The server raises ScreenProblem
        // exactly once, naming that version.
        await old.SilentHelperAsync("3.1.0");
        old.Server.Watch("Helper", true);
        Assert.Contains("3.1.0", Assert.Single(problems));
    }

    [Fact]
    public async Task Lock_together()
    {
        using var rig = new Rig();
        var (_, inbox) = await rig.HelperAsync();
        // LockTogether is off by default, so locking this PC sends nothing. The delay gives a
        // wrong message time to arrive.
        rig.Server.OnLocalSessionLocked();
        await Task.Delay(300);
        Assert.Empty(inbox.All<LockScreenMsg>());
        rig.Config.LockTogether = true;
        rig.Server.OnLocalSessionLocked();
        await inbox.Get<LockScreenMsg>();
    }

    [Fact]
    public async Task Shake_to_find()
    {
        using var rig = new Rig();
        var found = 0;
        rig.Server.FindCursorRequested += () => Interlocked.Increment(ref found);
        var (_, inbox) = await rig.HelperAsync();
        // Eight moves switching between x 500 and 560 on this PC raise FindCursorRequested once.
        for (var i = 0; i < 8; i++) rig.Server.OnMouseMove(500 + i % 2 * 60, 500);
        await Rig.Until(() => found == 1);

        // With the helper in control, a shake around the main centre (960 ± 60) is passed to the
        // helper as FindCursorMsg.
        rig.Server.ControlAt("Helper", 640, 360);
        for (var i = 0; i < 8; i++) rig.Server.OnMouseMove(960 + (i % 2 == 0 ? 60 : -60), 540);
        await inbox.Get<FindCursorMsg>();
    }

    [Fact]
    public async Task Stay_awake()
    {
        var interval = KvmServer.StayAwakeInterval;
        // Shortened so a StayAwakeMsg arrives within the 5-second limit of Until. It is restored
        // in finally because it is static.
        KvmServer.StayAwakeInterval = TimeSpan.FromMilliseconds(200);
        try
        {
            using var rig = new Rig();
            var (_, inbox) = await rig.HelperAsync();
            // After local activity, the helper receives a StayAwakeMsg within the shortened
            // interval.
            rig.Server.OnMouseMove(500, 500);
            await inbox.Get<StayAwakeMsg>();
        }
        finally { KvmServer.StayAwakeInterval = interval; }
    }

    [Fact]
    public async Task Discovery_finds_the_main_PC()
    {
        // This test broadcasts: only inside the network namespace that tests/run makes.
        Assert.All(NetworkInterface.GetAllNetworkInterfaces(), nic => Assert.Contains(nic.Name, new[] { "lo", "fxtest0", "fxtest1" }));
        // The main PC is given the Mac kind and a true flag through ThisMachine, and both come
        // back in what the scan finds.
        using var rig = new Rig(me: new ThisMachine(OsKind.Mac, true));
        var found = await Discovery.ScanAsync(rig.Config.Port, TimeSpan.FromSeconds(1));
        // The address depends on the interface that answered, so it is blanked before comparing.
        Assert.Equal(new DiscoveredComputer("Main", Role.Server, OsKind.Mac, true, "", rig.Config.Port),
            Assert.Single(found) with { Address = "" });
        // excludeName is matched regardless of case: "main" drops the computer named "Main".
        Assert.Empty(await Discovery.ScanAsync(rig.Config.Port, TimeSpan.FromSeconds(1), excludeName: "main"));
    }
}
