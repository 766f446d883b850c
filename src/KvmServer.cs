using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using FentaRix.Core.Clipboard;
using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;
using FentaRix.Core.Switching;

namespace FentaRix.Core;

/// <summary>
/// The main PC. It owns the keyboard and mouse, decides which computer they belong to,
/// and tells each helper about input, the screen size and clipboards.
/// </summary>
public sealed class KvmServer : ICaptureSink, IDisposable
{
    private const ushort VkLShift = 160;
    private const ushort VkRShift = 161;
    private const ushort VkLControl = 162;
    private const ushort VkRControl = 163;
    private const ushort VkLAlt = 164;
    private const ushort VkRAlt = 165;
    private const ushort VkH = 72;
    private const ushort VkL = 76;
    private const ushort VkF1 = 112;
    private const ushort VkF12 = 123;

    /// <summary>How long the pointer must be at the edge before it crosses, while "push" switching is on.</summary>
    private static readonly TimeSpan PushDelay = TimeSpan.FromMilliseconds(175);

    /// <summary>
    /// How often the helpers are told to stay awake while someone is using the keyboard and mouse.
    /// </summary>
    public static TimeSpan StayAwakeInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the helper that has the keyboard and mouse may stay silent before the main PC takes them back.</summary>
    public static TimeSpan SilenceLimit { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>
    /// One connected computer. The socket read loop must never block on the socket write loop, or a large
    /// clipboard image would stall the pointer; every outgoing message goes through its own channel.
    /// </summary>
    private sealed class Connection
    {
        /// <summary>True while a game on that computer has the mouse.
        /// The main PC then stops switching screens away from it.</summary>
        public volatile bool PointerCaptured;

        /// <summary>The latency of the last round trip, in milliseconds. -1 until one has completed.</summary>
        public int LatencyMs { get; set; } = -1;

        /// <summary>Whether that computer sent its version, and so understands pings.</summary>
        public bool UnderstandsPing => Info.Version.Length > 0;

        private long _lastHeard = Environment.TickCount64;

        /// <summary>When this computer last proved it was still there: any message at all, including a pong.</summary>
        public long LastHeard => Interlocked.Read(ref _lastHeard);

        /// <summary>Marks this computer as heard from, which resets the watchdog that guards against it going quiet.</summary>
        public void Heard() => Interlocked.Exchange(ref _lastHeard, Environment.TickCount64);

        /// <summary>Whether it understands motion messages that carry deltas.</summary>
        public bool UnderstandsMotion => Info.Version.Length > 0 && !Updates.IsNewer("3.1.0", Info.Version);

        /// <summary>Whether it understands the routed screen-view messages.</summary>
        public bool UnderstandsScreenView => Info.Version.Length > 0 && !Updates.IsNewer("3.2.0", Info.Version);

        private readonly object _motionGate = new();
        private PendingMotion? _openMotion;

        /// <summary>Cancels <see cref="Cts"/> when the server stops; dropped on <see cref="Close"/>, so that a
        /// connection that has gone leaves nothing on the server's shutdown source.</summary>
        private readonly CancellationTokenRegistration _shutdownLink;

        public Connection(InfoMsg info, SecureChannel secure, string address, CancellationToken shutdown)
        {
            Info = info;
            Secure = secure;
            Address = address;
            Cts = new CancellationTokenSource();
            _shutdownLink = shutdown.Register(Cts.Cancel);
            // Motion and keep-alives flow on Input; clipboards and file data on Bulk, so that copying
            // files does not freeze the pointer for the length of the transfer.
            Input = Channel.CreateUnbounded<Message>(new UnboundedChannelOptions { SingleReader = true });
            Bulk = Channel.CreateUnbounded<Message>(new UnboundedChannelOptions { SingleReader = true });
        }

        public string Name => Info.Name;
        public string Address { get; }

        /// <summary>
        /// Queues a motion sample, folding it into the one queued immediately before it.
        /// The motion lock keeps motion, button and wheel messages in the order they happened,
        /// so a queued sample must not slip past a click.
        /// </summary>
        public void SendMotion(int x, int y, int dx, int dy, bool gameMode)
        {
            lock (_motionGate)
                if (_openMotion is { } pending)
                    pending.Add(x, y, dx, dy, gameMode);
                else
                {
                    _openMotion = new PendingMotion();
                    _openMotion.Add(x, y, dx, dy, gameMode);
                    Input.Writer.TryWrite(new MotionMarker(_openMotion));
                }
        }

        /// <summary>
        /// Closes the matching motion group and turns it into the message to send.
        /// Runs on the writer, after everything queued before the marker, so a group can never be
        /// rewritten while a click or a key that was meant to follow it is being sent.
        /// </summary>
        public Message TakeMotion(MotionMarker marker)
        {
            lock (_motionGate)
            {
                if (ReferenceEquals(_openMotion, marker.Motion)) _openMotion = null;
                var sample = marker.Motion;
                return UnderstandsMotion
                    ? new MouseMotionMsg(sample.X, sample.Y, sample.DeltaX, sample.DeltaY, sample.GameMode)
                    : new MouseMoveMsg(sample.X, sample.Y);
            }
        }

        public InfoMsg Info { get; }
        public SecureChannel Secure { get; }
        public CancellationTokenSource Cts { get; }
        public Channel<Message> Input { get; }
        public Channel<Message> Bulk { get; }

        /// <summary>Completed when this helper sends back the clipboard we asked it for.</summary>
        public TaskCompletionSource<ClipboardDataMsg>? PendingClipboard { get; set; }

        public void Send(Message message)
        {
            if (message is ClipboardDataMsg or FileChunkMsg or FileDoneMsg)
            {
                Bulk.Writer.TryWrite(message);
                return;
            }

            // The same lock that orders motion against button messages: a key or click must not be queued
            // where a motion group that is still open would be rewritten after it.
            lock (_motionGate)
            {
                _openMotion = null;
                Input.Writer.TryWrite(message);
            }
        }

        public void Close()
        {
            Cts.Cancel();
            _shutdownLink.Unregister();
            Input.Writer.TryComplete();
            Bulk.Writer.TryComplete();
        }
    }

    /// <summary>A marker in the Input queue that takes its motion group at the moment it is sent.</summary>
    private sealed record class MotionMarker(PendingMotion Motion) : Message;

    /// <summary>
    /// Motion samples that arrived while an earlier one was still waiting to be sent.
    /// The deltas add up; the position and game-mode flag are the latest ones.
    /// </summary>
    private sealed class PendingMotion
    {
        public int X;
        public int Y;
        public int DeltaX;
        public int DeltaY;
        public bool GameMode;

        public void Add(int x, int y, int dx, int dy, bool gameMode)
        {
            (X, Y, GameMode) = (x, y, gameMode);
            DeltaX += dx;
            DeltaY += dy;
        }
    }

    private readonly KvmConfig _config;
    private readonly IInputCapture _capture;
    private readonly IScreenInfo _screen;
    private readonly ThisMachine _me;
    private readonly byte[] _key;
    private readonly ScreenSwitcher _switcher;
    private bool _lockedToScreen;
    private string _activeScreen;
    private TcpListener? _listener;
    private string? _error;
    private ClipboardDataMsg? _current;
    private string? _currentSource;
    private int _generation;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();

    /// <summary>Computers that have introduced themselves, keyed by their configured name.</summary>
    private readonly Dictionary<string, Connection> _clients = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Which two computers each file transfer is between. Chunks carry only the id, so
    /// the main PC needs this to know where to send them.</summary>
    private readonly Dictionary<Guid, (string Source, string Destination)> _routes = [];

    /// <summary>Keys held down while the main PC has the keyboard, and while a helper has it.</summary>
    private readonly HashSet<ushort> _localKeysDown = [];
    private readonly HashSet<ushort> _remoteKeysDown = [];

    /// <summary>
    /// Key-up events whose key-down was consumed by a Ctrl+Alt+F hotkey.
    /// </summary>
    private readonly HashSet<ushort> _swallowedKeyUps = [];

    /// <summary>Buttons each side is holding, so a switch can release them instead of leaving one stuck.</summary>
    private readonly HashSet<MouseButton> _localButtonsDown = [];
    private readonly HashSet<MouseButton> _remoteButtonsDown = [];

    private readonly ShakeDetector _shake = new();

    /// <summary>Where the pointer was at the previous sample, for the shake detector.</summary>
    private (int X, int Y)? _lastLocal;

    /// <summary>
    /// Stops two hand-offs being in flight at once, which would let the answer from the older
    /// one land after the newer one.
    /// </summary>
    private readonly SemaphoreSlim _clipboardLock = new(1, 1);
    private readonly ConcurrentDictionary<string, int> _delivered = new(StringComparer.OrdinalIgnoreCase);
    private long _lastInput = Environment.TickCount64;
    private readonly HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    private readonly ClipboardSync _clipboard;
    private readonly FileTransfers _transfers;
    private Discovery.Responder? _responder;

    public KvmServer(KvmConfig config, IInputCapture capture, IScreenInfo screen,
                     IClipboardAccess clipboard, ThisMachine? me = null, string? stagingRoot = null)
    {
        _config = config;
        _capture = capture;
        _screen = screen;
        _me = me ?? ThisMachine.Unknown;
        _key = SecureChannel.DeriveKey(config.Password);
        var desktop = screen.GetDesktopBounds();
        _switcher = new ScreenSwitcher(config.ComputerName, config.FullLayout(),
            desktop.Width, desktop.Height);
        _activeScreen = config.ComputerName;

        // Read the setting fresh at every crossing rather than caching it at startup:
        // it can change while this is running.
        _clipboard = new ClipboardSync(clipboard, config.ComputerName, () => config.SharedKinds);
        _transfers = new FileTransfers(_clipboard, stagingRoot);
        _transfers.Progress += progress => TransferProgress?.Invoke(progress);
    }

    /// <summary>Raised when the connection status changes.</summary>
    public event Action? StatusChanged;

    /// <summary>Raised while files are being copied, so the window can show how far along it is.</summary>
    public event Action<TransferProgress>? TransferProgress;

    /// <summary>Raised by the shake-to-find gesture on this PC.</summary>
    public event Action? FindCursorRequested;

    /// <summary>A one-line description of the connection state.</summary>
    public string Status
    {
        get
        {
            lock (_gate)
            {
                if (_error != null) return _error;
                var locked = _lockedToScreen ? $" · locked to {_switcher.Active}" : "";
                if (_clients.Count == 0)
                    return $"Main PC · waiting for other computers on port {_config.Port}{locked}";
                var who = string.Join(", ", _clients.Keys.Order(StringComparer.OrdinalIgnoreCase));
                var busy = _switcher.IsServerActive ? "" : " · controlling " + _switcher.Active;
                if (!_switcher.IsServerActive && _clients.TryGetValue(_switcher.Active, out var held) && held.PointerCaptured)
                    busy += " · game mode";
                return $"Main PC · connected: {who}{busy}{locked}";
            }
        }
    }

    public string ShortStatus
    {
        get
        {
            lock (_gate)
            {
                if (_error != null) return _error;
                var locked = _lockedToScreen ? " · locked" : "";
                if (_clients.Count == 0)
                    return "Waiting for other computers" + locked;
                var busy = !_switcher.IsServerActive && _clients.TryGetValue(_switcher.Active, out var held) && held.PointerCaptured
                    ? " · game mode" : "";
                return (_switcher.IsServerActive ? "On this PC" : "Controlling " + _switcher.Active) + busy + locked;
            }
        }
    }

    /// <summary>The computers connected now, for the window's list. Everything it reads is under the
    /// gate: <see cref="Connection.LatencyMs"/> changes on other threads.</summary>
    public IReadOnlyList<ConnectedComputer> ConnectedComputers
    {
        get
        {
            lock (_gate)
            {
                return [.. _clients.Values
                    .Select(c => new ConnectedComputer(c.Name, c.Info.Os, c.Info.IsLaptop,
                                                       c.Info.Version, c.Address, c.LatencyMs))
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)];
            }
        }
    }

    /// <summary>Starts accepting helpers, then takes over the mouse and keyboard here.</summary>
    public void Start()
    {
        try
        {
            _listener = new TcpListener(IPAddress.Any, _config.Port);
            _listener.Start();
        }
        catch (SocketException ex)
        {
            lock (_gate) _error = $"Can't use port {_config.Port}: {ex.Message}";
            Log.Error("Listen failed", ex);
            RaiseStatus();
            return;
        }

        Log.Info($"Main PC listening on port {_config.Port}");
        // Replies to "who is a FentaRix main PC?" with this machine's name.
        _responder = new Discovery.Responder(_config.Port, () =>
            new DiscoveredComputer(_config.ComputerName, Role.Server, _me.Os, _me.IsLaptop, "", _config.Port));
        _ = AcceptLoopAsync(_listener);
        _ = StayAwakeLoopAsync();
        _ = WatchdogLoopAsync();
        _capture.Start(this);
        RaiseStatus();
    }

    /// <summary>
    /// While someone is using the keyboard and mouse, tells every helper that understands it to stay awake.
    /// </summary>
    private async Task StayAwakeLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(StayAwakeInterval, _cts.Token);
                // Nobody has touched the keyboard or mouse for a while: let the helpers sleep.
                if (Environment.TickCount64 - Interlocked.Read(ref _lastInput) > StayAwakeInterval.TotalMilliseconds * 2)
                    continue;
                lock (_gate)
                    foreach (var connection in _clients.Values)
                        if (connection.UnderstandsPing) connection.Send(new StayAwakeMsg());
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Takes the keyboard and mouse back from a helper that has stopped answering.
    /// Only while a helper has the pointer, so it cannot fight the ordinary edge switching.
    /// </summary>
    private async Task WatchdogLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), _cts.Token);
                lock (_gate)
                {
                    if (_switcher.IsServerActive) continue;
                    if (!_clients.TryGetValue(_switcher.Active, out var helper)) continue;

                    var silence = Environment.TickCount64 - helper.LastHeard;
                    if (silence < SilenceLimit.TotalMilliseconds) continue;

                    Log.Info($"{helper.Name} hasn't answered for {silence / 1000.0:0.#}s; bringing the keyboard and mouse back");
                    _lockedToScreen = false;
                    SwitchTo(_switcher.ReturnToServer());
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        lock (_gate)
            // Hand the mouse and keyboard back before leaving, or this PC is left without them.
            if (!_switcher.IsServerActive) SwitchTo(_switcher.ReturnToServer());
        _capture.Dispose();
        _responder?.Dispose();
        _transfers.CancelAll("FentaRix stopped");
        _cts.Cancel();
        _listener?.Stop();
    }

    /// <summary>Stop a file copy that is in progress.</summary>
    public void CancelTransfer(Guid transferId) => _transfers.Cancel(transferId);

    /// <summary>Raised when a helper sends a frame of its screen. The window draws it.</summary>
    /// <remarks>Called on the helper's reader thread, with no lock held.</remarks>
    public event Action<string, ScreenFrameMsg>? ScreenFrame;

    /// <summary>Raised when a helper says its screen can't be captured right now.</summary>
    public event Action<string, string>? ScreenProblem;

    /// <summary>
    /// Starts or stops asking that computer for its screen, so the window can show it.
    /// </summary>
    public void Watch(string name, bool on)
    {
        string? refusal = null;
        lock (_gate)
        {
            if (on) _watched.Add(name); else _watched.Remove(name);
            if (!_clients.TryGetValue(name, out var connection)) return;

            if (connection.UnderstandsScreenView) connection.Send(new ScreenWatchMsg(on));
            else if (on) refusal =
                $"{name} has FentaRix {connection.Info.Version}. Update it to {Updates.CurrentVersion} to see its screen here.";
        }
        if (refusal != null) ScreenProblem?.Invoke(name, refusal);
    }

    /// <summary>
    /// Moves the shared pointer straight onto a computer at the given position, without crossing an edge.
    /// </summary>
    public void ControlAt(string name, int x, int y)
    {
        lock (_gate)
        {
            _lockedToScreen = false;
            if (_switcher.JumpTo(name, x, y) is { } target) SwitchTo(target);
        }
    }

    /// <summary>
    /// This machine has been locked. Puts the keyboard back here where the lock screen can use it,
    /// and — when locking is set to happen everywhere — locks the helpers too.
    /// </summary>
    public void OnLocalSessionLocked()
    {
        lock (_gate)
        {
            if (!_switcher.IsServerActive) SwitchTo(_switcher.ReturnToServer());
            if (!_config.LockTogether) return;
            foreach (var client in _clients.Values) client.Send(new LockScreenMsg());
        }
        Log.Info("Main PC locked; locking the other computers");
    }

    /// <summary>
    /// Receives raw mouse motion from the pointer capture. Returns whether the real
    /// cursor movement was taken over here.
    /// </summary>
    public bool OnMouseMove(int x, int y)
    {
        _lastInput = Environment.TickCount64;
        lock (_gate)
        {
            _switcher.PushDelay = _config.EdgeSwitching == EdgeSwitching.Push ? PushDelay : TimeSpan.Zero;

            if (_switcher.IsServerActive)
            {
                if (_lastLocal is (var lx, var ly) && _config.ShakeToFind && _shake.Add(x - lx, y - ly, _lastInput))
                    ThreadPool.QueueUserWorkItem(_ => FindCursorRequested?.Invoke());
                _lastLocal = (x, y);

                if (_clients.Count == 0) return false;

                var desktop = _screen.GetDesktopBounds();
                _switcher.SetServerSize(desktop.Width, desktop.Height);
                var allowed = _localButtonsDown.Count == 0 && MaySwitch(_localKeysDown);
                if (_switcher.OnServerMouse(x - desktop.X, y - desktop.Y, allowed) is { } target)
                {
                    SwitchTo(target);
                    return true;
                }
                return false;
            }

            // The cursor was warped back to the spot it was last parked, so the true
            // physical delta is the distance from there, not the absolute pixel.
            var (spotX, spotY) = _screen.GetParkingSpot();
            var deltaX = x - spotX;
            var deltaY = y - spotY;
            if (deltaX == 0 && deltaY == 0) return true;

            var captured = _clients.TryGetValue(_switcher.Active, out var current) && current.PointerCaptured;

            // Shaking finds the cursor on the helper, unless a game there has the mouse.
            if (_config.ShakeToFind && !captured && !_lockedToScreen && _shake.Add(deltaX, deltaY, _lastInput)
                && current is { UnderstandsPing: true })
                current.Send(new FindCursorMsg());

            var allowedOnRemote = _remoteButtonsDown.Count == 0 && !captured && MaySwitch(_remoteKeysDown);
            if (_switcher.OnRemoteDelta(deltaX, deltaY, out var helperX, out var helperY, allowedOnRemote) is { } crossed)
            {
                SwitchTo(crossed);
            }
            else if (_clients.TryGetValue(_switcher.Active, out var helper))
            {
                helper.SendMotion(helperX, helperY, deltaX, deltaY, _lockedToScreen);
            }
            return true;
        }
    }

    /// <summary>Whether the pointer may cross to another screen: not while locked, and with hold-Ctrl
    /// switching only while Ctrl is down.</summary>
    private bool MaySwitch(HashSet<ushort> keysDown) =>
        !_lockedToScreen && (_config.EdgeSwitching != EdgeSwitching.HoldCtrl || IsHeld(keysDown, VkLControl, VkRControl));

    /// <summary>Receives a button change. Returns false if this PC has the mouse.</summary>
    public bool OnMouseButton(MouseButton button, bool down)
    {
        _lastInput = Environment.TickCount64;
        lock (_gate)
        {
            if (_switcher.IsServerActive)
            {
                if (down) _localButtonsDown.Add(button); else _localButtonsDown.Remove(button);
                return false;
            }

            if (down) _remoteButtonsDown.Add(button); else _remoteButtonsDown.Remove(button);
            SendToActive(new MouseButtonMsg(button, down));
            return true;
        }
    }

    /// <summary>Receives a wheel change. Returns false if there is no helper driving the screen.</summary>
    public bool OnWheel(int deltaX, int deltaY)
    {
        _lastInput = Environment.TickCount64;
        lock (_gate)
        {
            if (_switcher.IsServerActive) return false;
            SendToActive(new WheelMsg(deltaX, deltaY));
            return true;
        }
    }

    /// <summary>Receives a key change. Returns false if this PC has the keyboard.</summary>
    public bool OnKey(ushort virtualKey, ushort scanCode, bool extended, bool down)
    {
        _lastInput = Environment.TickCount64;
        lock (_gate)
        {
            // Swallow the key-up of a key whose key-down was a Ctrl+Alt+F hotkey. Decided first, before any routing.
            if (!down && _swallowedKeyUps.Remove(virtualKey)) return true;

            if (down && virtualKey is >= VkF1 and <= VkF12 && IsFKeyComboHeld())
                if (ComputerForKey(virtualKey - VkF1 + 1) is { } jumpTo)
                {
                    _swallowedKeyUps.Add(virtualKey);
                    if (!string.Equals(jumpTo, _switcher.Active, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_switcher.JumpTo(jumpTo) is { } jumped) SwitchTo(jumped);
                        else Log.Info($"Ctrl+Alt+F{virtualKey - VkF1 + 1}: {jumpTo} isn't connected");
                    }
                    return true;
                }

            if (_switcher.IsServerActive)
            {
                if (down) _localKeysDown.Add(virtualKey); else _localKeysDown.Remove(virtualKey);
                // Ctrl+Alt+Shift+L toggles the screen lock here too.
                if (down && virtualKey == VkL && IsHotkeyHeld(_localKeysDown)) { ToggleScreenLock(); return true; }
                return false;
            }

            // A key pressed here before the switch is released here too.
            if (!down && _localKeysDown.Remove(virtualKey)) return false;

            if (down) _remoteKeysDown.Add(virtualKey); else _remoteKeysDown.Remove(virtualKey);

            if (down && IsHotkeyHeld(_remoteKeysDown))
            {
                if (virtualKey == VkH)
                {
                    _lockedToScreen = false;
                    SwitchTo(_switcher.ReturnToServer());
                    return true; // Swallowed: the helper PC never sees the H the user meant as a control.
                }
                if (virtualKey == VkL)
                {
                    ToggleScreenLock();
                    return true;
                }
            }

            SendToActive(new KeyMsg(virtualKey, scanCode, extended, down));
            return true;
        }
    }

    private static bool IsHeld(HashSet<ushort> keys, ushort left, ushort right) => keys.Contains(left) || keys.Contains(right);

    /// <summary>Whether Ctrl+Alt, without Shift, is held for a Ctrl+Alt+F1..F12 jump.</summary>
    private bool IsFKeyComboHeld()
    {
        bool Held(ushort left, ushort right) => IsHeld(_localKeysDown, left, right) || IsHeld(_remoteKeysDown, left, right);
        return Held(VkLControl, VkRControl) && Held(VkLAlt, VkRAlt) && !Held(VkLShift, VkRShift);
    }

    /// <summary>Which computer a function key number points at, if any.</summary>
    private string? ComputerForKey(int number) =>
        Hotkeys.Resolve(_config.ComputerName, _config.FullLayout(), _config.Machines, _clients.Keys).GetValueOrDefault(number);

    private static bool IsHotkeyHeld(HashSet<ushort> keys) =>
        IsHeld(keys, VkLControl, VkRControl) && IsHeld(keys, VkLAlt, VkRAlt) && IsHeld(keys, VkLShift, VkRShift);

    private void ToggleScreenLock()
    {
        _lockedToScreen = !_lockedToScreen;
        Log.Info(_lockedToScreen ? "Locked to " + _switcher.Active : "Unlocked screen switching");
        RaiseStatus();
    }

    /// <summary>Tells the old driver the pointer has gone and the new one exactly where it is.</summary>
    private void SwitchTo(SwitchTarget target)
    {
        var from = _activeScreen;
        _activeScreen = target.Screen;
        _lastLocal = null;

        // A helper being left is told so, and whatever it was holding is forgotten.
        if (!_switcher.IsServer(from))
        {
            SendTo(from, new LeaveMsg());
            if (_clients.TryGetValue(from, out var fromClient)) fromClient.PointerCaptured = false;
            _remoteKeysDown.Clear();
            _remoteButtonsDown.Clear();
        }

        if (_switcher.IsServer(target.Screen))
        {
            _screen.HideCursor(false);
            var desktop = _screen.GetDesktopBounds();
            _screen.WarpCursor(desktop.X + target.X, desktop.Y + target.Y);
        }
        else
        {
            if (_switcher.IsServer(from))
            {
                var (spotX, spotY) = _screen.GetParkingSpot();
                _screen.HideCursor(true);
                _screen.WarpCursor(spotX, spotY);
            }
            SendTo(target.Screen, new EnterMsg(target.X, target.Y));
        }
        Log.Info($"Switched {from} -> {target.Screen}");

        if (_config.SharedKinds != ClipboardKinds.None && !string.Equals(from, target.Screen, StringComparison.OrdinalIgnoreCase))
            _ = Task.Run(() => HandOffClipboardAsync(from, target.Screen));

        RaiseStatus();
    }

    /// <summary>
    /// Queues a message for one helper, if it is still connected. Nothing waits: a message for a
    /// computer that just left is simply dropped.
    /// </summary>
    private void SendTo(string name, Message message)
    {
        if (_clients.TryGetValue(name, out var client)) client.Send(message);
    }

    /// <summary>Sends to the helper currently driving the screen, whoever that is.</summary>
    private void SendToActive(Message message) => SendTo(_switcher.Active, message);

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(_cts.Token);
                _ = HandleClientAsync(client);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (!_cts.IsCancellationRequested)
            {
                Log.Error("Accept failed", ex);
                await Task.Delay(500);
            }
            catch { break; }
        }
    }

    private async Task HandleClientAsync(TcpClient tcp)
    {
        var endpoint = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        SecureChannel? secure = null;
        Connection? conn = null;
        try
        {
            tcp.NoDelay = true;
            using var authTimeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            authTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            secure = await SecureChannel.AcceptAsync(tcp.GetStream(), _key, authTimeout.Token);
            var info = await secure.ReceiveAsync(authTimeout.Token) as InfoMsg
                ?? throw new InvalidDataException("Expected computer info first");

            var address = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address.MapToIPv4().ToString() ?? "";
            conn = new Connection(info, secure, address, _cts.Token);

            Connection? previous;
            lock (_gate)
            {
                if (_switcher.IsServer(info.Name))
                    throw new InvalidDataException($"A computer connected using the main PC's own name '{info.Name}'");

                // If that computer was the one being controlled, bring the pointer back rather
                // than leaving it pointing at a window that no longer exists.
                if (string.Equals(_switcher.Active, info.Name, StringComparison.OrdinalIgnoreCase))
                    SwitchTo(_switcher.ReturnToServer());

                _clients.TryGetValue(info.Name, out previous);
                _clients[info.Name] = conn;
                _switcher.SetOnline(info.Name, info.Width, info.Height);
            }
            if (previous != null) Forget(previous); // drops stale routes tied to the old socket
            // Whatever it was sent before it left is stale now: the new connection starts afresh.
            _delivered.TryRemove(info.Name, out _);

            var version = info.Version.Length > 0 ? info.Version : "2.0";
            Log.Info($"{info.Name} ({info.Os}, FentaRix {version}) connected from {endpoint} ({info.Width}x{info.Height})");

            // Only helpers that sent their version get this; a 2.x one would not know the message.
            if (info.Version.Length > 0)
                conn.Send(new ServerInfoMsg(Updates.CurrentVersion, _me.Os));

            bool watched;
            lock (_gate) watched = _watched.Contains(info.Name);
            if (watched) Watch(info.Name, true);

            RaiseStatus();

            _ = WriteLoopAsync(conn);
            _ = KeepAliveLoopAsync(conn);
            while (await secure.ReceiveWithTimeoutAsync(conn.Cts.Token) is { } message)
            {
                conn.Heard();
                switch (message)
                {
                    case PingMsg ping:
                        conn.Send(new PongMsg(ping.Stamp));
                        break;
                    case PointerCaptureMsg capture:
                        if (conn.PointerCaptured != capture.Captured)
                            Log.Info(capture.Captured
                                ? $"A game on {conn.Name} has the mouse: edge switching paused"
                                : $"{conn.Name}'s game let go of the mouse");
                        conn.PointerCaptured = capture.Captured;
                        RaiseStatus();
                        break;
                    case PongMsg pong:
                        conn.LatencyMs = Latency.Update(conn.LatencyMs, pong.Stamp);
                        RaiseStatus();
                        break;
                    case ClipboardDataMsg copied when conn.PendingClipboard is { } waiting:
                        waiting.TrySetResult(copied);
                        break;
                    // File data and the receiver's replies go to the other end of their transfer.
                    case FileChunkMsg or FileDoneMsg or FileAckMsg or FileCancelMsg:
                        RouteFileMessage(conn.Name, message);
                        break;
                    case ScreenFrameMsg frame:
                        // Acknowledge before going any further: the helper waits for this before sending
                        // another, and a frame that the UI thread ends up skipping still has to be answered.
                        conn.Send(new ScreenFrameAckMsg());
                        ScreenFrame?.Invoke(conn.Name, frame);
                        break;
                    case ScreenProblemMsg problem:
                        ScreenProblem?.Invoke(conn.Name, problem.Problem);
                        break;
                }
            }
        }
        catch (System.Security.Authentication.AuthenticationException ex)
        {
            Log.Info($"Rejected {endpoint}: {ex.Message}");
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            Log.Info($"{conn?.Name ?? endpoint} disconnected: {ex.Message}");
        }
        catch { }
        finally
        {
            if (conn != null)
            {
                conn.Close();

                conn.PendingClipboard?.TrySetResult(ClipboardDataMsg.Empty);

                bool current;
                lock (_gate)
                {
                    current = _clients.TryGetValue(conn.Name, out var existing) && ReferenceEquals(existing, conn);
                    if (current)
                    {
                        _clients.Remove(conn.Name);
                        if (_switcher.SetOffline(conn.Name))
                            SwitchTo(_switcher.ReturnToServer()); // don't strand the pointer on a screen that's gone
                    }
                }

                if (current)
                {
                    Forget(conn);

                    bool watched;
                    lock (_gate) watched = _watched.Contains(conn.Name);
                    if (watched) ScreenProblem?.Invoke(conn.Name, $"{conn.Name} went offline. Its screen comes back here when it reconnects.");
                }

                RaiseStatus();
            }
            secure?.Dispose();
            tcp.Dispose();
        }
    }

    /// <summary>Forgets state that still points at a connection that has gone, and cancels the
    /// file transfers it was part of at their other end.</summary>
    private void Forget(Connection conn)
    {
        conn.Close();
        _delivered.TryRemove(conn.Name, out _);

        var orphaned = new List<(Guid Id, string Other)>();
        lock (_gate)
        {
            foreach (var (id, route) in _routes.ToList())
            {
                var wasSource = string.Equals(route.Source, conn.Name, StringComparison.OrdinalIgnoreCase);
                if (wasSource || string.Equals(route.Destination, conn.Name, StringComparison.OrdinalIgnoreCase))
                {
                    _routes.Remove(id);
                    orphaned.Add((id, wasSource ? route.Destination : route.Source));
                }
            }

            foreach (var (id, other) in orphaned.Where(o => !_switcher.IsServer(o.Other)))
                SendTo(other, new FileCancelMsg(id, conn.Name + " disconnected"));
        }

        foreach (var (id, _) in orphaned.Where(o => _switcher.IsServer(o.Other)))
            _transfers.Handle(new FileCancelMsg(id, conn.Name + " disconnected"));
    }

    private static async Task WriteLoopAsync(Connection conn)
    {
        var shutdown = conn.Cts.Token;
        try
        {
            while (true)
            {
                // Keyboard and mouse go before anything waiting in the bulk channel, so a button press
                // never sits behind a clipboard upload.
                if (conn.Input.Reader.TryRead(out var message) || conn.Bulk.Reader.TryRead(out message))
                {
                    // A motion group settles here, at the moment it is sent, which is after everything
                    // queued before it and before anything that deliberately follows its last sample.
                    await conn.Secure.SendAsync(message is MotionMarker marker ? conn.TakeMotion(marker) : message, shutdown);
                    continue;
                }

                var input = conn.Input.Reader.WaitToReadAsync(shutdown).AsTask();
                var bulk = conn.Bulk.Reader.WaitToReadAsync(shutdown).AsTask();
                await Task.WhenAny(input, bulk);
                if (input.IsCompleted && !await input) return;
                if (bulk.IsCompleted && !await bulk) return;
            }
        }
        catch { conn.Cts.Cancel(); }
    }

    private static async Task KeepAliveLoopAsync(Connection conn)
    {
        try
        {
            while (true)
            {
                await Task.Delay(SecureChannel.KeepAliveInterval, conn.Cts.Token);
                conn.Send(new KeepAliveMsg());
                if (conn.UnderstandsPing) conn.Send(new PingMsg(Latency.Now));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Passes what is on one computer's clipboard to another, but only the kinds the other computer
    /// has asked for. When the types it accepts differ, what goes across is the overlap between the
    /// two — which is how a computer that shares text but not images leaves its images where they are.
    /// </summary>
    private async Task HandOffClipboardAsync(string from, string to)
    {
        await _clipboardLock.WaitAsync();
        try
        {
            var policy = _config.SharedKinds;

            // The departing computer's clipboard is the newest one, if it has anything that may be shared.
            var offered = await OfferFromAsync(from);
            if (offered is { IsEmpty: false } && Filter(offered, policy) is { IsEmpty: false } shared)
            {
                _current = shared;
                _currentSource = from;
                _generation++;
                _delivered[from] = _generation;
            }

            // Nothing new has been copied since this computer last received something: don't echo it back.
            if (_current == null || (_delivered.TryGetValue(to, out var seen) && seen == _generation))
                return;

            _delivered[to] = _generation;

            var outgoing = Filter(_current, AcceptedBy(to) & policy);
            if (outgoing.IsEmpty) return; // they overlap on nothing: the other computer keeps its own

            // Files are copied straight from the computer they were copied on.
            if (outgoing.Files is { } manifest)
            {
                StartFileTransfer(_currentSource!, to, manifest);
                return;
            }

            if (_switcher.IsServer(to))
            {
                // Text and the picture come along together; there are no file references to install here.
                await _clipboard.ApplyAsync(new LocalClipboard(outgoing.Text, outgoing.Png, null));
                return;
            }

            lock (_gate)
                SendTo(to, outgoing);
        }
        catch (Exception ex)
        {
            Log.Error("Clipboard hand-off failed", ex);
        }
        finally
        {
            _clipboardLock.Release();
        }
    }

    /// <summary>Strips out every kind a computer has not said it wants.</summary>
    private static ClipboardDataMsg Filter(ClipboardDataMsg content, ClipboardKinds kinds) =>
        new(kinds.HasFlag(ClipboardKinds.Text) ? content.Text : null,
            kinds.HasFlag(ClipboardKinds.Image) ? content.Png : null,
            kinds.HasFlag(ClipboardKinds.Files) ? content.Files : null);

    /// <summary>Which kinds of clipboard one computer will accept. The main PC takes all of them.</summary>
    private ClipboardKinds AcceptedBy(string screen)
    {
        if (_switcher.IsServer(screen)) return ClipboardKinds.All;
        lock (_gate)
            return _clients.TryGetValue(screen, out var c) ? c.Info.Accepts : ClipboardKinds.None;
    }

    private async Task<ClipboardDataMsg?> OfferFromAsync(string screen)
    {
        if (_switcher.IsServer(screen))
            return await _clipboard.OfferAsync();

        var waiting = new TaskCompletionSource<ClipboardDataMsg>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (!_clients.TryGetValue(screen, out var client)) return null;
            client.PendingClipboard = waiting;
            client.Send(new ClipboardRequestMsg());
        }

        try
        {
            return await waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            Log.Info($"{screen} didn't send its clipboard in time");
            return null;
        }
    }

    /// <summary>
    /// Copies files between the machines on the two ends of a switch. The receiving computer gets the
    /// manifest under a fresh transfer id, and the sending computer is told to send under that id.
    /// </summary>
    private void StartFileTransfer(string source, string dest, FileManifest offered)
    {
        if (string.Equals(source, dest, StringComparison.OrdinalIgnoreCase)) return;

        var transferId = Guid.NewGuid();
        lock (_gate)
        {
            // If either computer has gone, there is nowhere to send to and nothing to read from.
            if ((!_switcher.IsServer(source) && !_clients.ContainsKey(source)) ||
                (!_switcher.IsServer(dest) && !_clients.ContainsKey(dest))) return;

            _routes[transferId] = (source, dest);
        }

        Log.Info($"Copying {offered.FileCount} file(s) from {source} to {dest}");

        // Tell the receiver a transfer is coming before the sender starts, so it knows what to accept.
        var incoming = offered with { TransferId = transferId };
        if (_switcher.IsServer(dest))
            _transfers.BeginReceiving(incoming, m => SendFromHere(transferId, m));
        else
            lock (_gate) SendTo(dest, new ClipboardDataMsg(null, null, incoming));

        var send = new FileSendMsg(offered.TransferId, transferId);
        if (_switcher.IsServer(source))
            _transfers.StartSending(send, m => SendFromHere(transferId, m));
        else
            lock (_gate) SendTo(source, send);
    }

    /// <summary>Sends a file message to the far end of a transfer that the main PC is running itself.</summary>
    private Task SendFromHere(Guid transferId, Message message)
    {
        lock (_gate)
        {
            if (!_routes.TryGetValue(transferId, out var route)) return Task.CompletedTask;
            if (message is FileDoneMsg or FileCancelMsg) _routes.Remove(transferId);
            SendTo(_switcher.IsServer(route.Source) ? route.Destination : route.Source, message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forwards a file message between two helpers, or to the file service if the main PC is one of them.
    /// Runs on a connection's reader.
    /// </summary>
    private void RouteFileMessage(string from, Message message)
    {
        var id = message switch
        {
            FileChunkMsg v => v.TransferId,
            FileDoneMsg v => v.TransferId,
            FileAckMsg v => v.TransferId,
            FileCancelMsg v => v.TransferId,
            _ => Guid.Empty,
        };

        string to;
        lock (_gate)
        {
            if (!_routes.TryGetValue(id, out var route)) return;

            to = string.Equals(from, route.Source, StringComparison.OrdinalIgnoreCase)
                ? route.Destination : route.Source;
            if (message is FileDoneMsg or FileCancelMsg) _routes.Remove(id);

            if (!_switcher.IsServer(to)) { SendTo(to, message); return; }
        }

        _transfers.Handle(message);
    }

    private void RaiseStatus() => ThreadPool.QueueUserWorkItem(_ => StatusChanged?.Invoke());
}
