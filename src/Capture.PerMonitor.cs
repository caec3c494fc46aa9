/*
 * Captures one monitor through DXGI desktop duplication. Open finds the output whose desktop rect
 * contains a point, creates a D3D11 device on that output's adapter and duplicates the output.
 * Next releases the previously held frame, acquires a new one, updates cursor state, copies the
 * desktop texture into a CPU-readable staging texture and appends changed regions to the caller's
 * list. Read then maps that staging texture and packs requested rects as 4-byte pixels. ReadShape
 * needs the frame that Next left held, so it belongs between one Next call and the following one.
 */
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Jaltato.Helper;

/// <summary>
/// Single-display D3D11/DXGI capture.
/// </summary>
internal sealed class ScreenCapture : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;
    private readonly IDXGIOutputDuplication _dup;
    private readonly ID3D11Texture2D _staging;
    /// <summary>
    /// True between a successful AcquireNextFrame and its ReleaseFrame; Next, ReadShape and Dispose
    /// all check it.
    /// </summary>
    private bool _frameHeld;

    public int Width { get; }
    public int Height { get; }
    public int CursorX { get; private set; }
    public int CursorY { get; private set; }
    public bool CursorVisible { get; private set; }

    /// <summary>Capture has produced at least one frame.</summary>
    public bool HasImage { get; private set; }
    /// <summary>When the current staged image was captured, ms since Unix epoch.</summary>
    public double ImageTime { get; private set; }

    private ScreenCapture(ID3D11Device device, ID3D11DeviceContext ctx,
                          IDXGIOutputDuplication dup, int w, int h)
    {
        _device = device; _ctx = ctx; _dup = dup;
        Width = w; Height = h;
        // Same size and BGRA format as the desktop image, which CopyResource requires, with
        // staging usage and CPU read so that Read can Map it.
        _staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });
    }

    /// <summary>
    /// Duplicates the output whose desktop coordinates hold (x, y), on a device of its adapter;
    /// bounds is that output's rect on the virtual desktop.
    /// </summary>
    public static ScreenCapture Open(int x, int y, out Box bounds)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Enumeration stops at the first index where EnumAdapters1 fails, which is past the last
        // adapter.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        using (adapter)
        {
            for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
            using (output)
            {
                var d = output.Description.DesktopCoordinates;
                // Right and bottom edges are exclusive: for an output spanning Left 1920 to Right
                // 3840, x from 1920 through 3839 matches.
                if (x < d.Left || x >= d.Right || y < d.Top || y >= d.Bottom) continue;
                // DriverType.Unknown is required when an explicit adapter is passed.
                D3D11.D3D11CreateDevice(adapter, Vortice.Direct3D.DriverType.Unknown, DeviceCreationFlags.None,
                    [Vortice.Direct3D.FeatureLevel.Level_11_0], out ID3D11Device device, out ID3D11DeviceContext ctx).CheckError();
                using var output1 = output.QueryInterface<IDXGIOutput1>();
                bounds = new Box(d.Left, d.Top, d.Right - d.Left, d.Bottom - d.Top);
                // If DuplicateOutput throws, the device and context are freed and the exception
                // propagates, although bounds has already been set.
                try { return new ScreenCapture(device, ctx, output1.DuplicateOutput(device), bounds.W, bounds.H); }
                catch
                {
                    // Duplication is refused on a secure desktop; the stream tries again soon.
                    ctx.Dispose();
                    device.Dispose();
                    throw;
                }
            }
        }
        // No output contains the point.
        throw new InvalidOperationException("no-display");
    }

    /// <summary>
    /// Reusable buffers; CollectRects and ReadShape replace them with larger ones when needed.
    /// </summary>
    private RawRect[] _dirty = new RawRect[64];
    private OutduplMoveRect[] _moves = new OutduplMoveRect[16];
    private byte[] _shape = new byte[16384];

    /// <summary>
    /// Waits for the next frame (or until timeoutMs). Updates cursor state and
    /// collects dirty/move rects for this frame.
    /// </summary>
    public Status Next(int timeoutMs, List<Box> dirty, out bool cursorMoved, out bool shapeChanged)
    {
        cursorMoved = false;
        shapeChanged = false;
        // The previous frame is released here rather than at the end of Next, so ReadShape can
        // still query the held frame.
        if (_frameHeld) { _dup.ReleaseFrame(); _frameHeld = false; }
        var r = _dup.AcquireNextFrame((uint)timeoutMs, out var info, out IDXGIResource? res);
        // On timeout no frame is held and neither the image nor the dirty list changes.
        if (r == ResultCode.WaitTimeout) return Status.Timeout;
        // Any other failure reports Lost; this instance cannot recover, and the caller has to Open
        // again.
        if (r.Failure) return Status.Lost;
        _frameHeld = true;
        try
        {
            // A zero LastMouseUpdateTime means this frame carries no pointer update.
            if (info.LastMouseUpdateTime != 0)
            {
                var pp = info.PointerPosition;
                bool vis = pp.Visible;
                // A visibility change is always reported, but movement of a hidden pointer is not,
                // and its stored position stays stale.
                if (vis != CursorVisible || (vis && (pp.Position.X != CursorX || pp.Position.Y != CursorY)))
                {
                    CursorVisible = vis; CursorX = pp.Position.X; CursorY = pp.Position.Y;
                    cursorMoved = true;
                }
                if (info.PointerShapeBufferSize > 0) shapeChanged = true;
            }
            // A zero LastPresentTime means only the pointer changed, so the staged image, HasImage
            // and the dirty list are left untouched.
            if (info.LastPresentTime != 0 && res != null)
            {
                CollectRects(info, dirty);
                using var tex2d = res.QueryInterface<ID3D11Texture2D>();
                _ctx.CopyResource(_staging, tex2d);
                HasImage = true;
                ImageTime = (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
            }
        }
        finally { res?.Dispose(); }
        return Status.Ok;
    }

    private void CollectRects(OutduplFrameInfo info, List<Box> dirty)
    {
        // Without metadata, the whole output is treated as dirty.
        if (info.TotalMetadataBufferSize == 0) { dirty.Add(new Box(0, 0, Width, Height)); return; }
        unsafe
        {
            int mStride = Marshal.SizeOf<OutduplMoveRect>();
            int rStride = Marshal.SizeOf<RawRect>();
            uint n = info.TotalMetadataBufferSize;
            // One slot more than the metadata could hold if it were all move rects; with a 24-byte
            // stride, 100 bytes gives 5 slots.
            int mCount = (int)(n / (uint)mStride) + 1;
            if (_moves.Length < mCount) _moves = new OutduplMoveRect[mCount];
            if (_dup.GetFrameMoveRects((uint)(_moves.Length * mStride), _moves, out uint moveBytes).Success)
            {
                // Only the destination of each move is marked dirty.
                int mc = (int)(moveBytes / (uint)mStride);
                for (int i = 0; i < mc; i++)
                    Add(dirty, _moves[i].DestinationRect);
            }
            else
            {
                // If the move rects cannot be read, the whole output is marked and the dirty rects
                // are skipped.
                dirty.Add(new Box(0, 0, Width, Height));
                return;
            }
            int dCount = (int)(n / (uint)rStride) + 1;
            if (_dirty.Length < dCount) _dirty = new RawRect[dCount];
            if (_dup.GetFrameDirtyRects((uint)(_dirty.Length * rStride), _dirty, out uint dirtyBytes).Success)
            {
                int dc = (int)(dirtyBytes / (uint)rStride);
                for (int i = 0; i < dc; i++) Add(dirty, _dirty[i]);
            }
            else dirty.Add(new Box(0, 0, Width, Height));
        }
    }

    private void Add(List<Box> list, RawRect r)
    {
        // Clamps to the output; a rect from Left -10 to Right 5 becomes x 0, width 5, and a rect
        // that is empty after clamping is dropped.
        int x = Math.Clamp(r.Left, 0, Width), y = Math.Clamp(r.Top, 0, Height);
        int x2 = Math.Clamp(r.Right, 0, Width), y2 = Math.Clamp(r.Bottom, 0, Height);
        if (x2 > x && y2 > y) list.Add(new Box(x, y, x2 - x, y2 - y));
    }

    /// <summary>Cursor type + shape (call after Next reported shapeChanged).</summary>
    public byte[]? ReadShape(out int w, out int h, out int hotX, out int hotY)
    {
        w = h = hotX = hotY = 0;
        if (!_frameHeld) return null;
        // The first attempt may return MoreData with the needed size; the buffer grows and is
        // retried once, and a second failure returns null.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Pinned so the native call can write into the managed array; freed on every attempt,
            // because _shape may be replaced.
            var handle = GCHandle.Alloc(_shape, GCHandleType.Pinned);
            try
            {
                var r = _dup.GetFramePointerShape((uint)_shape.Length, handle.AddrOfPinnedObject(),
                    out uint need, out var info);
                if (r == ResultCode.MoreData && attempt == 0)
                {
                    _shape = new byte[(int)need];
                    continue;
                }
                if (r.Failure) return null;
                hotX = info.HotSpot.X; hotY = info.HotSpot.Y;
                return CursorShapes.ToRgba(_shape, info, out w, out h);
            }
            finally { handle.Free(); }
        }
        return null;
    }

    /// <summary>
    /// Copies the given rects of the staged image into dest, packed row by row.
    /// </summary>
    public unsafe void Read(List<Box> rects, byte[] dest, int offset)
    {
        // Map blocks until the earlier GPU copy is readable; Unmap runs even if a copy throws.
        var map = _ctx.Map(_staging, 0, MapMode.Read);
        try
        {
            byte* src = (byte*)map.DataPointer;
            long rowPitch = map.RowPitch;
            fixed (byte* d0 = dest)
            {
                // Rects are packed back to back from offset with no padding, so a 10x2 rect takes
                // 80 bytes. dest must hold offset plus the sum of W*H*4, and each rect must lie
                // inside Width and Height.
                byte* d = d0 + offset;
                foreach (var rc in rects)
                {
                    int rowBytes = rc.W * 4;
                    for (int y = 0; y < rc.H; y++)
                    {
                        // The source row uses RowPitch, which can exceed Width*4.
                        Buffer.MemoryCopy(
                            src + (rc.Y + y) * rowPitch + rc.X * 4,
                            d, rowBytes, rowBytes);
                        d += rowBytes;
                    }
                }
            }
        }
        finally { _ctx.Unmap(_staging, 0); }
    }

    public void Dispose()
    {
        // Errors from ReleaseFrame are swallowed so the remaining objects are still freed.
        try { if (_frameHeld) _dup.ReleaseFrame(); } catch { }
        _staging.Dispose();
        _dup.Dispose();
        _ctx.Dispose();
        _device.Dispose();
    }

    public enum Status { Timeout, Ok, Lost }
}
