using System.Runtime.InteropServices;
using System.Text.Json;
using Vortice.DXGI;

namespace Jaltato.Helper;

// ============================================================================
// ClipboardWindow — the clipboard wire.
//
//   windows -> host: {"ev":"clip","seq":7,"files":true}      // sequence number only
//   host -> windows: {"c":"clip-get-files","rid":9}
//   windows -> host: {"rid":9,"files":["C:\\...\\copied-file.csv"]}
//   host -> windows: {"c":"clip-set-files","rid":12,"files":["..."]}
//   windows -> host: {"rid":12,"ok":true}
//
// "files" on an ev is a bool: file names only go on the wire when asked for.
// The helper holds the listener for its whole life.
// ============================================================================

internal sealed class ClipboardWindow(Action<uint> onChanged)
{
    /// <summary>
    /// Posted to the window to make it drain the work queue on its own thread.
    /// </summary>
    private const uint WM_APP_RUN = 0x8000;
    private const int DROPEFFECT_COPY = 1;

    private Native.WndProc? _proc; // rooted: a collected wndproc crashes the helper
    private nint _hwnd;
    private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _queue = new();
    private readonly ManualResetEventSlim _ready = new();
    // "Preferred DropEffect" = DROPEFFECT_COPY is placed alongside CF_HDROP.
    readonly uint _dropEffectFormat = Native.RegisterClipboardFormat("Preferred DropEffect");

    /// <summary>
    /// Returns once the window exists, or after 5 seconds, whichever comes first.
    /// </summary>
    public void Start()
    {
        var thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "clipboard"
        };
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    private void Loop()
    {
        // The delegate must be rooted for the thread's lifetime or the receiver
        // calls into freed native code.
        _proc = WindowProc;
        var wc = new Native.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = Native.GetModuleHandle(null),
            lpszClassName = "JaltatoClipboardListener"
        };
        Native.RegisterClassEx(ref wc);
        // HWND_MESSAGE gives an invisible message-only window. It is enough to receive
        // WM_CLIPBOARDUPDATE.
        _hwnd = Native.CreateWindowEx(0, wc.lpszClassName, "",
            0, 0, 0, 0, 0, Native.HWND_MESSAGE, nint.Zero, wc.hInstance, nint.Zero);
        Native.AddClipboardFormatListener(_hwnd);
        _ready.Set();
        // GetMessage returns 0 on WM_QUIT and -1 on error; "> 0" stops the loop on both.
        while (Native.GetMessage(out var msg, nint.Zero, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessage(ref msg);
        }
    }

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == Native.WM_CLIPBOARDUPDATE)
        {
            // Exceptions cannot cross back into the native window procedure, so they are swallowed
            // here.
            try { onChanged(Native.GetClipboardSequenceNumber()); } catch { }
            return nint.Zero;
        }
        if (msg == WM_APP_RUN)
        {
            // One posted message drains everything queued. Later messages may find the queue
            // already empty.
            while (_queue.TryDequeue(out var item))
                try { item(); } catch { }
            return nint.Zero;
        }
        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    // Clipboard work is funneled through the owning window's thread.
    public Task<T> Invoke<T>(Func<T> func)
    {
        // Continuations such as Write then run off the clipboard thread, never inside the window
        // procedure.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Enqueue(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        Native.PostMessage(_hwnd, WM_APP_RUN, 0, 0);
        return tcs.Task;
    }

    // OpenClipboard fails while another process holds the clipboard; retry briefly.
    private bool Open()
    {
        // 20 tries at 25 ms each waits at most about 500 ms.
        for (int i = 0; i < 20; i++)
        {
            if (Native.OpenClipboard(_hwnd)) return true;
            Thread.Sleep(25);
        }

        return false;
    }

    // CF_HDROP -> absolute paths in drop order. Throws on a busy clipboard so the caller
    // answers the request with an error rather than a silent empty list.
    public List<string> GetFiles()
    {
        var paths = new List<string>();
        // With no CF_HDROP, the result is an empty list and the clipboard is never opened.
        if (!Native.IsClipboardFormatAvailable(Native.CF_HDROP)) return paths;
        if (!Open()) throw new InvalidOperationException("clipboard-busy");
        try
        {
            var h = Native.GetClipboardData(Native.CF_HDROP);
            if (h == 0) return paths;
            // Index 0xFFFFFFFF asks for the file count rather than a name.
            uint n = Native.DragQueryFile(h, 0xFFFFFFFF, null, 0);
            for (uint i = 0; i < n; i++)
            {
                // The returned length excludes the terminator, so the buffer gets one extra char.
                uint size = Native.DragQueryFile(h, i, null, 0);
                var buf = new char[size + 1];
                Native.DragQueryFile(h, i, buf, size + 1);
                paths.Add(new string(buf, 0, (int)size));
            }
        }
        finally
        {
            Native.CloseClipboard();
        }

        return paths;
    }

    // The sequence-number-only answer: a one-pixel screenshot elsewhere bumps the
    // number and must not advertise files.
    public bool HasFiles() => Native.IsClipboardFormatAvailable(Native.CF_HDROP);

    // DROPFILES + a double-null-terminated wide path list; the
    // "Preferred DropEffect" = COPY marks it as a copy rather than a move.
    public bool SetFiles(IReadOnlyList<string> files)
    {
        // Each path takes its length plus a null, and one more null ends the list. ["a.txt","b"]
        // gives 6+2+1 = 9 chars and 20+18 = 38 bytes; an empty list gives 22 bytes.
        int chars = files.Sum(f => f.Length + 1) + 1;
        // 20 bytes is the DROPFILES header: pFiles, pt.x, pt.y, fNC and fWide, four bytes each.
        int size = 20 + (chars * 2);
        nint block = Native.GlobalAlloc(
            Native.GMEM_MOVEABLE | Native.GMEM_ZEROINIT, (nuint)size);
        if (block == 0) return false;
        var p = Native.GlobalLock(block);
        // pFiles = 20: the path list starts right after the header.
        Marshal.WriteInt32(p, 0, 20);
        Marshal.WriteInt32(p, 4, 0);
        Marshal.WriteInt32(p, 8, 0);
        Marshal.WriteInt32(p, 12, 0);
        Marshal.WriteInt32(p, 16, 1); // fWide
        // GMEM_ZEROINIT already supplies every null terminator, so only the characters are copied.
        int offset = 20;
        foreach (var f in files)
        {
            var pathChars = f.ToCharArray();
            Marshal.Copy(pathChars, 0, p + offset, pathChars.Length);
            // The offset is in bytes: (chars + 1) * 2.
            offset += (pathChars.Length + 1) * 2;
        }

        Native.GlobalUnlock(block);
        nint effect = Native.GlobalAlloc(Native.GMEM_MOVEABLE | Native.GMEM_ZEROINIT, 4);
        var ep = Native.GlobalLock(effect);
        Marshal.WriteInt32(ep, DROPEFFECT_COPY);
        Native.GlobalUnlock(effect);
        if (!Open())
        {
            Native.GlobalFree(block);
            Native.GlobalFree(effect);
            return false;
        }

        try
        {
            // Takes ownership of the clipboard and clears the formats other programs placed there.
            Native.EmptyClipboard();
            // Once SetClipboardData succeeds, the system owns the block; it is freed here only on
            // failure.
            if (Native.SetClipboardData(Native.CF_HDROP, block) == 0)
            {
                Native.GlobalFree(block);
                Native.GlobalFree(effect);
                return false;
            }
            // A failed drop effect still returns true, because the file list is already on the
            // clipboard.
            if (Native.SetClipboardData(_dropEffectFormat, effect) == 0)
                Native.GlobalFree(effect);
        }
        finally
        {
            Native.CloseClipboard();
        }

        return true;
    }
}

internal static class CursorShapes
{
    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags; // CURSOR_SHOWING = 0x1
        public nint hCursor;
        public Native.POINT pt;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint hInstance, nint name);

    // Standard cursor handles are shared process-global; compare by HCURSOR.
    private static Dictionary<nint, string>? _map;

    /// <summary>
    /// 32512 and 32516 both map to "default". TryAdd keeps the first name if they share a handle.
    /// </summary>
    private static readonly (int Id, string Name)[] Standard =
    [
        (32512, "default"),        (32513, "text"),         (32514, "wait"),
        (32515, "crosshair"),      (32516, "default"),      (32642, "nwse-resize"),
        (32643, "nesw-resize"),    (32644, "ew-resize"),    (32645, "ns-resize"),
        (32646, "move"),           (32648, "not-allowed"),  (32649, "pointer"),
        (32650, "progress"),       (32651, "help")
    ];

    private static Dictionary<nint, string> Map()
    {
        if (_map != null) return _map;
        var m = new Dictionary<nint, string>();
        foreach (var (id, name) in Standard)
        {
            var h = LoadCursor(nint.Zero, id); // IDC_* resource id
            if (h != nint.Zero) m.TryAdd(h, name);
        }

        return _map = m;
    }

    // The standard cursor's name, "none" when hidden, or null when unrecognized/unavailable.
    public static string? CurrentStandard(out nint handle)
    {
        var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        handle = nint.Zero;
        if (!GetCursorInfo(ref ci)) return null;
        handle = ci.hCursor;
        // Bit 0 of flags clear means the cursor is hidden.
        if ((ci.flags & 1) == 0) return "none"; // hidden cursor
        return Map().TryGetValue(ci.hCursor, out var name) ? name : null;
    }

    // Straight-alpha RGBA, or null if the shape is empty or larger than 256x256.
    public static byte[]? ToRgba(byte[] buf, OutduplPointerShapeInfo info,
        out int width, out int height)
    {
        width = (int)info.Width;
        height = (int)info.Height;
        int pitch = (int)info.Pitch;
        var type = (PointerShapeType)info.Type;
        // Monochrome data stacks the AND mask over the XOR mask, so the reported height is
        // doubled: 32x64 becomes 32x32.
        if (type == PointerShapeType.Monochrome) height /= 2; // AND + XOR stacked
        if (width <= 0 || height <= 0 || width > 256 || height > 256) return null;

        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                if (type == PointerShapeType.Monochrome)
                {
                    // Pixel x=10 is bit 0x20 of byte 1 in its row.
                    int bit = 0x80 >> (x & 7); // source bit order, MSB first
                    bool and = (buf[y * pitch + x / 8] & bit) != 0;
                    // The XOR row sits `height` rows below the matching AND row.
                    bool xor = (buf[(y + height) * pitch + x / 8] & bit) != 0;
                    // AND=1 with XOR=0 is transparent and keeps the zeroed pixel. AND=1 with XOR=1
                    // inverts and is drawn as dark gray 40.
                    if (!and) // opaque: XOR bit picks white or black
                    {
                        byte v = xor ? (byte)255 : (byte)0;
                        rgba[o] = rgba[o + 1] = rgba[o + 2] = v;
                        rgba[o + 3] = 255;
                    }
                    else if (xor) // inverting
                    {
                        rgba[o] = rgba[o + 1] = rgba[o + 2] = 40; // stand-in for inversion
                        rgba[o + 3] = 255;
                    }
                    continue;
                }
                // Four bytes per pixel in BGRA order. Rows advance by pitch, which can exceed
                // width*4.
                int p = y * pitch + x * 4; // BGRA
                byte b = buf[p], g = buf[p + 1], r = buf[p + 2], a = buf[p + 3];
                // In masked color, alpha 0 means an opaque replace. Nonzero alpha with black is
                // transparent; with any other color it is an XOR, drawn as gray.
                if (type == PointerShapeType.MaskedColor)
                {
                    if (a == 0) a = 255; // opaque
                    else if ((r | g | b) == 0) a = 0; // explicit transparency
                    else { r = g = b = 40; a = 255; } // inversion monochrome stand-in
                }
                else if (a is > 0 and < 255) // undo premultiplication
                {
                    r = (byte)Math.Min(255, r * 255 / a);
                    g = (byte)Math.Min(255, g * 255 / a);
                    b = (byte)Math.Min(255, b * 255 / a);
                }

                // Output is written in RGBA order, swapped from the source BGRA.
                rgba[o] = r;
                rgba[o + 1] = g;
                rgba[o + 2] = b;
                rgba[o + 3] = a;
            }
        }

        return rgba;
    }
}
