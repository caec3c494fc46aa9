using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Jaltato.Helper;

/// <summary>Sends input through SendInput and reports when Windows took less than given.</summary>
internal static class InputInjector
{
    public static Action? Failed;

    public static void Send(Native.INPUT input)
    {
        if (Native.SendInput(1, [input], Marshal.SizeOf<Native.INPUT>()) < 1)
            Failed?.Invoke();
    }

    public static void Mouse(uint flags, int data = 0, int dx = 0, int dy = 0) =>
        Send(new Native.INPUT { type = Native.INPUT_MOUSE, dwFlags = flags, mouseData = data, dx = dx, dy = dy });

    public static void Key(int vk, bool down) =>
        Send(new Native.INPUT { type = Native.INPUT_KEYBOARD, wVk = (ushort)vk, keyFlags = down ? 0 : Native.KEYEVENTF_KEYUP });

    /// <summary>Moves the pointer to a pixel of the virtual desktop.</summary>
    public static void MoveTo(double x, double y)
    {
        int vx = Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN), vy = Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN);
        int vw = Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN), vh = Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN);
        // Windows takes 0–65535 across the virtual screen and lands on floor(n·size/65536); rounding
        // up here makes that the pixel that was asked for.
        static int Scale(double p, int origin, int size) =>
            Math.Clamp((int)Math.Ceiling((p - origin) * 65536 / Math.Max(size, 1)), 0, 65535);
        Mouse(Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK,
            dx: Scale(x, vx, vw), dy: Scale(y, vy, vh));
    }
}

/// <summary>
/// A tag's input target: its rect on the desktop, and the buttons and keys it holds down.
/// </summary>
internal sealed class InputSession
{
    private static readonly ConcurrentDictionary<string, InputSession> Sessions = new();
    /// <summary>Set in dry mode: gets each message's raw JSON instead of injecting it.</summary>
    public static Action<string>? DryRun;

    // Button b's down flag; its up flag is the next bit.
    private static readonly uint[] ButtonDown =
        [Native.MOUSEEVENTF_LEFTDOWN, Native.MOUSEEVENTF_MIDDLEDOWN, Native.MOUSEEVENTF_RIGHTDOWN];
    private readonly HashSet<int> _buttons = [], _keys = [];

    public Box Rect { get; private set; }
    public bool Revoked { get; private set; }
    /// <summary>Set by input-end: the session's streams close.</summary>
    public bool Ended { get; private set; }

    public static InputSession Open(string tag, Box rect)
    {
        var s = Sessions.GetOrAdd(tag, _ => new InputSession());
        s.Rect = rect;
        return s;
    }

    public static InputSession? Find(string tag) => Sessions.GetValueOrDefault(tag);

    public static void Revoke(string tag, bool end)
    {
        if (!Sessions.TryRemove(tag, out var s)) return;
        lock (s)
        {
            s.Revoked = true;
            s.Ended = end;
            s.ReleaseAll();
        }
    }

    public void Apply(JsonElement m)
    {
        lock (this)
        {
            if (Revoked) return;
            if (DryRun is { } dry)
            {
                dry(m.GetRawText());
                return;
            }
            switch (m.GetProperty("t").GetString())
            {
                case "move":
                    InputInjector.MoveTo(Rect.X + m.GetProperty("x").GetDouble() * Rect.W,
                        Rect.Y + m.GetProperty("y").GetDouble() * Rect.H);
                    break;
                case "button":
                    int b = m.GetProperty("b").GetInt32();
                    if (b is < 0 or > 2) break;
                    bool down = m.GetProperty("down").GetBoolean();
                    InputInjector.Mouse(down ? ButtonDown[b] : ButtonDown[b] << 1);
                    if (down) _buttons.Add(b); else _buttons.Remove(b);
                    break;
                case "wheel":
                    int dx = m.TryGetProperty("dx", out var x) ? x.GetInt32() : 0;
                    int dy = m.TryGetProperty("dy", out var y) ? y.GetInt32() : 0;
                    if (dy != 0) InputInjector.Mouse(Native.MOUSEEVENTF_WHEEL, dy);
                    if (dx != 0) InputInjector.Mouse(Native.MOUSEEVENTF_HWHEEL, dx);
                    break;
                case "key":
                    int vk = m.GetProperty("vk").GetInt32();
                    bool keyDown = m.GetProperty("down").GetBoolean();
                    InputInjector.Key(vk, keyDown);
                    if (keyDown) _keys.Add(vk); else _keys.Remove(vk);
                    break;
            }
        }
    }

    /// <summary>Sends the up of each button and key held down, and forgets them.</summary>
    public void ReleaseAll()
    {
        lock (this)
        {
            foreach (int b in _buttons) InputInjector.Mouse(ButtonDown[b] << 1);
            foreach (int vk in _keys) InputInjector.Key(vk, false);
            _buttons.Clear();
            _keys.Clear();
        }
    }
}
