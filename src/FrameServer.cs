using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaltato.Helper;

/// <summary>
/// Streams a granted rect's frames and the pointer over loopback. A client connects, writes its
/// one-time token and "\n", and then reads one JSON line a message, raw pixels after a frame's
/// or a shape's line. On an input-grant stream each line the client writes is an input message.
/// </summary>
internal static class FrameServer
{
    private static readonly ConcurrentDictionary<string, (Box Rect, InputSession? Session)> Grants = new();
    private static readonly Lock StartLock = new();
    private static TcpListener? _listener;

    public static (int Port, string Token) Grant(Box rect) => Add(rect, null);

    public static (int Port, string Token) Grant(InputSession session) => Add(session.Rect, session);

    private static (int, string) Add(Box rect, InputSession? session)
    {
        lock (StartLock)
        {
            if (_listener == null)
            {
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                _ = AcceptLoop(_listener);
            }
        }
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        Grants[token] = (rect, session);
        return (((IPEndPoint)_listener.LocalEndpoint).Port, token);
    }

    private static async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private static void Serve(TcpClient client)
    {
        using var connection = client;
        try
        {
            var stream = connection.GetStream();
            var reader = new StreamReader(stream);
            // TryRemove makes the token good for one connection.
            if (reader.ReadLine() is not { } token || !Grants.TryRemove(token, out var grant)) return;
            bool closed = false;
            var session = grant.Session;
            _ = Task.Run(() =>
            {
                try
                {
                    while (reader.ReadLine() is { } line)
                    {
                        if (session == null) continue;
                        // A line that is no input message is dropped, and the stream goes on.
                        try
                        {
                            using var doc = JsonDocument.Parse(line);
                            session.Apply(doc.RootElement);
                        }
                        catch { }
                    }
                }
                catch { }
                closed = true;
            });
            Stream(stream, grant.Rect, () => closed || session is { Ended: true });
        }
        catch { }
    }

    /// <summary>Sends frames, pointer moves and shapes of rect until done() says stop.</summary>
    private static void Stream(NetworkStream stream, Box rect, Func<bool> done)
    {
        ScreenCapture? cap = null;
        // The granted rect clipped to the display, in the display's coordinates.
        Box clip = default;
        bool whole = true;
        var dirty = new List<Box>();
        try
        {
            while (!done())
            {
                if (cap == null)
                {
                    // A display that is gone or refuses duplication is tried again while the
                    // stream lasts.
                    Box d;
                    try { cap = ScreenCapture.Open(rect.X, rect.Y, out d); }
                    catch
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    clip = Clip([rect with { X = rect.X - d.X, Y = rect.Y - d.Y }], new Box(0, 0, d.W, d.H))[0];
                    whole = true;
                }
                dirty.Clear();
                var status = cap.Next(100, dirty, out bool cursorMoved, out bool shapeChanged);
                if (status == ScreenCapture.Status.Lost)
                {
                    cap.Dispose();
                    cap = null;
                    continue;
                }
                if (status != ScreenCapture.Status.Ok) continue;
                if (cap.HasImage && (whole || dirty.Count > 0))
                {
                    var rects = whole ? [clip] : Clip(dirty, clip);
                    whole = false;
                    if (rects.Count > 0) SendFrame(stream, cap, rects, clip);
                }
                if (cursorMoved)
                    Send(stream, w =>
                    {
                        w.WriteString("t", "cursor");
                        w.WriteNumber("x", cap.CursorX - clip.X);
                        w.WriteNumber("y", cap.CursorY - clip.Y);
                        w.WriteBoolean("visible", cap.CursorVisible);
                    });
                if (shapeChanged) SendShape(stream, cap);
            }
        }
        finally { cap?.Dispose(); }
    }

    // The dirty rects that fall in clip, cut to it.
    private static List<Box> Clip(List<Box> dirty, Box clip)
    {
        var list = new List<Box>();
        foreach (var r in dirty)
        {
            int x = Math.Max(r.X, clip.X), y = Math.Max(r.Y, clip.Y);
            int x2 = Math.Min(r.X + r.W, clip.X + clip.W), y2 = Math.Min(r.Y + r.H, clip.Y + clip.H);
            if (x2 > x && y2 > y) list.Add(new Box(x, y, x2 - x, y2 - y));
        }
        return list;
    }

    private static void SendFrame(NetworkStream stream, ScreenCapture cap, List<Box> rects, Box clip)
    {
        var pixels = new byte[rects.Sum(r => r.W * r.H * 4)];
        cap.Read(rects, pixels, 0);
        Send(stream, w =>
        {
            w.WriteString("t", "frame");
            w.WriteNumber("time", cap.ImageTime);
            w.WriteStartArray("rects");
            foreach (var r in rects)
            {
                w.WriteStartArray();
                foreach (int v in (int[])[r.X - clip.X, r.Y - clip.Y, r.W, r.H]) w.WriteNumberValue(v);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }, pixels);
    }

    private static void SendShape(NetworkStream stream, ScreenCapture cap)
    {
        if (CursorShapes.CurrentStandard(out _) is { } name)
        {
            Send(stream, w =>
            {
                w.WriteString("t", "shape");
                w.WriteString("name", name);
            });
            return;
        }
        if (cap.ReadShape(out int width, out int height, out int hotX, out int hotY) is not { } rgba) return;
        Send(stream, w =>
        {
            w.WriteString("t", "shape");
            w.WriteNumber("w", width);
            w.WriteNumber("h", height);
            w.WriteNumber("hx", hotX);
            w.WriteNumber("hy", hotY);
        }, rgba);
    }

    // One JSON line, then the raw bytes that go with it.
    private static void Send(NetworkStream stream, Action<Utf8JsonWriter> write, byte[]? data = null)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            write(w);
            w.WriteEndObject();
        }
        ms.WriteByte((byte)'\n');
        if (data != null) ms.Write(data);
        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
    }
}
