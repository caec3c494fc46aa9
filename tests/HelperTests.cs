using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Vortice.DXGI;
using Xunit;

namespace Jaltato.Helper.Tests;

public class HelperTests
{
    private const string Rect = """{"c":"input-rect","tag":"a","x":100,"y":50,"w":400,"h":200}""";

    private static string Key(int vk, bool down) =>
        """{"c":"input","tag":"a","m":{"t":"key","vk":""" + vk + ""","down":""" + (down ? "true}}" : "false}}");

    [Fact]
    public void AnswersPingAfterReady()
    {
        using var h = new HelperProcess();
        h.Send("""{"c":"ping","rid":7}""");
        Assert.Equal("""{"rid":7}""", h.Next().GetRawText());
    }

    [Fact]
    public void ReportsBadLinesAndUnknownCommands()
    {
        using var h = new HelperProcess();
        h.Send("not json");
        Assert.Equal("error", h.Next().GetProperty("ev").GetString());
        // Without a rid an unknown command gets no answer, so the next line is rid 3's.
        h.Send("""{"c":"nope"}""");
        h.Send("""{"c":"nope","rid":3}""");
        Assert.Equal("""{"rid":3,"error":"unknown-command"}""", h.Next().GetRawText());
    }

    [Fact]
    public void SetsAndGetsTheClipboardFileList()
    {
        using var h = new HelperProcess();
        h.Send("""{"c":"clip-get-files","rid":1}""");
        Assert.Equal("""{"rid":1,"files":[]}""", h.Next().GetRawText());
        h.Send("""{"c":"clip-set-files","rid":2,"files":["/tmp/a.txt","",null,"/tmp/b"]}""");
        // The reply and the clipboard's event come from different threads, in either order.
        var lines = new[] { h.Next().GetRawText(), h.Next().GetRawText() };
        Assert.Contains("""{"rid":2,"ok":true}""", lines);
        Assert.Contains(lines, l => l.StartsWith("""{"ev":"clip","seq":""") && l.EndsWith(""","files":true}"""));
        h.Send("""{"c":"clip-get-files","rid":3}""");
        Assert.Equal("""{"rid":3,"files":["/tmp/a.txt","/tmp/b"]}""", h.Next().GetRawText());
    }

    [Fact]
    public void DryModeReportsInputAndLockInsteadOfDoingThem()
    {
        using var h = new HelperProcess(("JALTATO_DRY_INPUT", "1"));
        h.Send(Rect);
        h.Send(Key(65, true));
        Assert.Equal("""{"ev":"dry-input","m":{"t":"key","vk":65,"down":true}}""", h.Next().GetRawText());
        h.Send("""{"c":"lock"}""");
        Assert.Equal("""{"ev":"dry-input","m":{"t":"lock"}}""", h.Next().GetRawText());
        Assert.Empty(h.StderrSoFar());
    }

    [Fact]
    public void InjectsInputIntoTheRectAndReleasesWhatIsHeld()
    {
        using var h = new HelperProcess();
        h.Send(Rect);
        h.Send("""{"c":"input","tag":"a","m":{"t":"move","x":0.25,"y":0.5}}""");
        h.Stderr("input move 200,150");
        h.Send(Key(65, true));
        h.Send("""{"c":"input","tag":"a","m":{"t":"button","b":2,"down":true}}""");
        h.Send("""{"c":"input","tag":"a","m":{"t":"wheel","dx":0,"dy":120}}""");
        h.Send("""{"c":"input","tag":"a","m":{"t":"drag"}}""");
        h.Send("""{"c":"input","tag":"b","m":{"t":"key","vk":66,"down":true}}""");
        h.Send("""{"c":"input-release","tag":"a"}""");
        // A second release finds nothing held.
        h.Send("""{"c":"input-release","tag":"a"}""");
        Assert.Equal(
        [
            "input key vk=65 down", "input mouse flags=0x8 data=0", "input mouse flags=0x800 data=120",
            "input mouse flags=0x10 data=0", "input key vk=65 up"
        ], h.StderrSoFar());
    }

    [Fact]
    public void RevokeReleasesTheSessionAndDropsItsLaterInput()
    {
        using var h = new HelperProcess();
        h.Send(Rect);
        h.Send(Key(65, true));
        h.Stderr("input key vk=65 down");
        h.Send("""{"c":"input-revoke","tag":"a"}""");
        h.Stderr("input key vk=65 up");
        h.Send(Key(66, true));
        Assert.Empty(h.StderrSoFar());
    }

    [Fact]
    public void ReportsOneFailureWhileTheLockedDesktopRefusesInput()
    {
        using var h = new HelperProcess();
        h.Send(Rect);
        h.Send("""{"c":"lock"}""");
        h.Stderr("LockWorkStation");
        h.Send(Key(65, true));
        h.Send(Key(65, false));
        Assert.Equal("""{"ev":"input-failed"}""", h.Next().GetRawText());
        Assert.Null(h.Quiet());
    }

    [Fact]
    public void InputGrantStreamTakesItsTokenOnceAppliesItsLinesAndEndsWithTheSession()
    {
        using var h = new HelperProcess();
        h.Send("""{"c":"input-grant","rid":1,"tag":"a","x":100,"y":50,"w":400,"h":200}""");
        var grant = h.Next();
        Assert.Equal(1, grant.GetProperty("rid").GetInt32());
        using var stream = HelperProcess.Connect(grant);
        stream.Write("""{"t":"move","x":0.25,"y":0.5}"""u8.ToArray().Append((byte)'\n').ToArray());
        h.Stderr("input move 200,150");
        // The pointer starts at (0,0), which is (-100,-50) in the rect; then the move is seen.
        JsonElement m;
        do m = HelperProcess.Read(stream).Message;
        while (m.GetProperty("t").GetString() != "cursor" || m.GetProperty("x").GetInt32() < 0);
        Assert.Equal("""{"t":"cursor","x":100,"y":100,"visible":true}""", m.GetRawText());

        using var again = HelperProcess.Connect(grant);
        Assert.Equal(-1, again.ReadByte());
        h.Send("""{"c":"input-end","tag":"a"}""");
        while (stream.ReadByte() != -1) { }
    }

    private static byte[] Screen(int w, int h, Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        var ppm = new MemoryStream();
        ppm.Write(Encoding.ASCII.GetBytes($"P6 {w} {h} 255\n"));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (r, g, b) = pixel(x, y);
                ppm.Write([r, g, b]);
            }
        return ppm.ToArray();
    }

    // Replaced whole, so the stand-in never reads half a file.
    private static void Show(string path, byte[] ppm)
    {
        File.WriteAllBytes(path + ".new", ppm);
        File.Move(path + ".new", path, true);
    }

    private static (JsonElement Message, byte[] Data) Until(NetworkStream stream, string type)
    {
        (JsonElement Message, byte[] Data) m;
        do m = HelperProcess.Read(stream);
        while (m.Message.GetProperty("t").GetString() != type);
        return m;
    }

    [Fact]
    public void CapGrantStreamSendsTheClippedRectThenWhatChangedAndOutlastsALostDisplay()
    {
        static (byte, byte, byte) Pixel(int x, int y) => ((byte)(x * 3), (byte)(y * 5), (byte)(x + y));
        string path = Path.Combine(Path.GetTempPath(), $"screen-{Guid.NewGuid():N}.ppm");
        Show(path, Screen(64, 48, Pixel));
        using var h = new HelperProcess(("STUB_SCREEN", path));
        // The rect runs past the display's right and bottom edges, so it is cut to 24x18.
        h.Send("""{"c":"cap-grant","rid":1,"x":40,"y":30,"w":40,"h":30}""");
        using var stream = HelperProcess.Connect(h.Next());
        var (frame, pixels) = Until(stream, "frame");
        Assert.Equal("[[0,0,24,18]]", frame.GetProperty("rects").GetRawText());
        var expected = new List<byte>();
        for (int y = 30; y < 48; y++)
            for (int x = 40; x < 64; x++)
            {
                var (r, g, b) = Pixel(x, y);
                expected.AddRange([b, g, r, 255]);
            }
        Assert.Equal(expected, pixels);

        Show(path, Screen(64, 48, (x, y) => (x, y) == (45, 33) ? ((byte)1, (byte)2, (byte)3) : Pixel(x, y)));
        (frame, pixels) = Until(stream, "frame");
        Assert.Equal("[[5,3,1,1]]", frame.GetProperty("rects").GetRawText());
        Assert.Equal([3, 2, 1, 255], pixels);

        // The display shrinks away from the rect, so the capture is lost and cannot reopen; when
        // it comes back, the stream goes on with the whole rect.
        Show(path, Screen(32, 24, Pixel));
        Thread.Sleep(1000);
        Show(path, Screen(64, 48, Pixel));
        (frame, pixels) = Until(stream, "frame");
        Assert.Equal("[[0,0,24,18]]", frame.GetProperty("rects").GetRawText());
        Assert.Equal(expected, pixels);
        File.Delete(path);
    }

    [Fact]
    public void ShapeIsTheStandardCursorsNameElseItsBitmap()
    {
        const string grant = """{"c":"cap-grant","rid":1,"x":0,"y":0,"w":8,"h":8}""";
        using (var h = new HelperProcess())
        {
            h.Send(grant);
            using var stream = HelperProcess.Connect(h.Next());
            Assert.Equal("""{"t":"shape","name":"default"}""", Until(stream, "shape").Message.GetRawText());
        }
        using (var h = new HelperProcess(("STUB_CURSOR", "1")))
        {
            h.Send(grant);
            using var stream = HelperProcess.Connect(h.Next());
            var (shape, rgba) = Until(stream, "shape");
            Assert.Equal("""{"t":"shape","w":32,"h":32,"hx":0,"hy":0}""", shape.GetRawText());
            // The stand-in's arrow: a black edge, a white inside, transparent around it.
            Assert.Equal([0, 0, 0, 255], rgba[..4]);
            Assert.Equal([255, 255, 255, 255], rgba[(5 * 32 * 4 + 4)..][..4]);
            Assert.Equal([0, 0, 0, 0], rgba[(20 * 4)..][..4]);
        }
    }

    [Fact]
    public void ToRgbaTurnsEachPointerTypeIntoStraightRgba()
    {
        // Monochrome: the AND row, then the XOR row. AND 0 draws XOR's black or white; AND 1 with
        // XOR 0 is transparent, with XOR 1 an inversion drawn gray.
        var mono = CursorShapes.ToRgba([0b0011_0000, 0b0101_0000],
            new OutduplPointerShapeInfo { Type = (uint)PointerShapeType.Monochrome, Width = 4, Height = 2, Pitch = 1 }, out int w, out int h);
        Assert.Equal((4, 1), (w, h));
        Assert.Equal([0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 0, 40, 40, 40, 255], mono);
        // Masked colour, BGRA: alpha 0 replaces the screen; alpha on black is transparent, on a
        // colour an inversion.
        var masked = CursorShapes.ToRgba([10, 20, 30, 0, 0, 0, 0, 255, 10, 20, 30, 255],
            new OutduplPointerShapeInfo { Type = (uint)PointerShapeType.MaskedColor, Width = 3, Height = 1, Pitch = 12 }, out _, out _);
        Assert.Equal([30, 20, 10, 255, 0, 0, 0, 0, 40, 40, 40, 255], masked);
        // Colour: premultiplied alpha is undone.
        var color = CursorShapes.ToRgba([32, 64, 0, 128],
            new OutduplPointerShapeInfo { Type = (uint)PointerShapeType.Color, Width = 1, Height = 1, Pitch = 4 }, out _, out _);
        Assert.Equal([0, 127, 63, 128], color);
        Assert.Null(CursorShapes.ToRgba([], new OutduplPointerShapeInfo { Type = (uint)PointerShapeType.Color, Width = 257, Height = 1 }, out _, out _));
    }
}
