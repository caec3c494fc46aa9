using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Jaltato.Helper.Tests;

/// <summary>The built helper as a process: JSON lines in, JSON lines and the stand-in's stderr out.</summary>
internal sealed class HelperProcess : IDisposable
{
    // The helper's own output folder, where the build put the stand-in for Windows.
    private static readonly string Dir = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
    private readonly Process _process;
    private readonly BlockingCollection<string> _out = new(), _err = new();

    public HelperProcess(params (string Name, string Value)[] env)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(Dir, "Helper.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var (name, value) in env) start.Environment[name] = value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _out.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _err.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Assert.Equal("ready", Next().GetProperty("ev").GetString());
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    public JsonElement Next() => JsonDocument.Parse(Take(_out)).RootElement;

    /// <summary>The next stdout line, or null when none comes within the time.</summary>
    public string? Quiet(int ms = 500) => _out.TryTake(out var line, ms) ? line : null;

    /// <summary>Reads the stand-in's stderr up to the given line.</summary>
    public void Stderr(string line)
    {
        while (Take(_err) != line) { }
    }

    public List<string> StderrSoFar(int ms = 500)
    {
        var lines = new List<string>();
        while (_err.TryTake(out var l, ms)) lines.Add(l);
        return lines;
    }

    private static string Take(BlockingCollection<string> lines)
    {
        Assert.True(lines.TryTake(out var line, 20000), "no line came");
        return line!;
    }

    /// <summary>Connects to a granted stream and writes its token.</summary>
    public static NetworkStream Connect(JsonElement grant)
    {
        var client = new TcpClient("127.0.0.1", grant.GetProperty("port").GetInt32());
        var stream = client.GetStream();
        stream.ReadTimeout = 20000;
        stream.Write(Encoding.UTF8.GetBytes(grant.GetProperty("token").GetString() + "\n"));
        return stream;
    }

    /// <summary>One message of a stream and the raw bytes that follow it.</summary>
    public static (JsonElement Message, byte[] Data) Read(Stream stream)
    {
        var line = new List<byte>();
        for (int b; (b = stream.ReadByte()) != '\n';)
        {
            Assert.NotEqual(-1, b);
            line.Add((byte)b);
        }
        var m = JsonDocument.Parse(line.ToArray()).RootElement;
        int size = m.GetProperty("t").GetString() switch
        {
            "frame" => m.GetProperty("rects").EnumerateArray().Sum(r => r[2].GetInt32() * r[3].GetInt32() * 4),
            "shape" when m.TryGetProperty("w", out var w) => w.GetInt32() * m.GetProperty("h").GetInt32() * 4,
            _ => 0
        };
        var data = new byte[size];
        stream.ReadExactly(data);
        return (m, data);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
