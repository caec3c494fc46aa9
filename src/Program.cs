using System.Text;
using System.Text.Json;
using System.Threading;

namespace Jaltato.Helper;

// stdin:  input-grant, input-rect, input, input-release, input-revoke, input-end,
//         lock, ping, cap-grant, clip-get-files, clip-set-files
// stdout: ready, input-failed, dry-input, clip, error, and rid-tagged replies
internal class Program
{
    /// <summary>
    /// One JSON command per line on stdin. Any exception is reported as an "error" event and the
    /// loop carries on, so one bad line never ends the helper.
    /// </summary>
    static void Main(string[] args)
    {
        // Jaltato stores coordinates normalized to 0.0–1.0 of the captured desktop and
        // maps them across the virtual desktop. Without this the OS coordinate space
        // can diverge if display scaling changed, especially on monitors left of or
        // above the primary one.
        Native.SetProcessDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        // No BOM, so the host's first line parses as JSON. AutoFlush makes each reply leave as
        // soon as it is written, not when a buffer fills.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true
        };
        var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // Replies come from the main loop, the clipboard thread and task continuations. This lock
        // keeps their lines from interleaving.
        var outLock = new Lock();
        long lastFailureReport = 0;
        InputInjector.Failed = () =>
        {
            // Sends at most one report per 5000 ms. With failures at 10000, 12000 and 15000 ms,
            // only 10000 and 15000 are reported.
            long now = Environment.TickCount64, seen = Interlocked.Read(ref lastFailureReport);
            // If several threads pass the time check together, only the one whose CompareExchange
            // wins writes the event.
            if (now - seen < 5000 || Interlocked.CompareExchange(ref lastFailureReport, now, seen) != seen) return;
            Write(w => w.WriteString("ev", "input-failed"));
        };
        // Only the exact value "1" turns dry mode on.
        bool dry = Environment.GetEnvironmentVariable("JALTATO_DRY_INPUT") == "1";
        if (dry)
        {
            InputSession.DryRun = raw => Write(w =>
            {
                w.WriteString("ev", "dry-input");
                w.WritePropertyName("m");
                w.WriteRawValue(raw);
            });
        }
        ClipboardWindow? clip = null;
        // Declared first so the callback can call HasFiles on this same instance.
        clip = new ClipboardWindow(seq =>
        {
            bool hasFiles = clip?.HasFiles() ?? false;
            Write(w =>
            {
                w.WriteString("ev", "clip");
                w.WriteNumber("seq", seq);
                w.WriteBoolean("files", hasFiles);
            });
        });
        clip.Start();
        Write(w =>
        {
            w.WriteString("ev", "ready");
            w.WriteNumber("pid", Environment.ProcessId);
        });

        // A missing property reads as 0. Math.Round rounds halves to even, so 2.5 becomes 2 and
        // 3.5 becomes 4.
        static int IntOf(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) ? (int)Math.Round(v.GetDouble()) : 0;

        // The tag is required. A missing property or a null value throws, which ends up as an
        // "error" event.
        static string TagOf(JsonElement e) =>
            e.GetProperty("tag").GetString() ?? throw new ArgumentException("tag");

        Box Rect(JsonElement e) => new(IntOf(e, "x"), IntOf(e, "y"), IntOf(e, "w"), IntOf(e, "h"));

        string? line;
        while ((line = stdin.ReadLine()) is not null)
        {
            if (line.Length == 0) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var r = doc.RootElement;
                // A line without "c" throws before rid is read, so its error event carries no rid.
                string c = r.GetProperty("c").GetString()!;
                // rid 0 means the host expects no reply; the default branch relies on this.
                int rid = r.TryGetProperty("rid", out var ridv) ? ridv.GetInt32() : 0;
                switch (c)
                {
                    case "input-grant":
                    {
                        var (port, token) = FrameServer.Grant(InputSession.Open(TagOf(r), Rect(r)));
                        Write(w =>
                        {
                            w.WriteNumber("rid", rid);
                            w.WriteNumber("port", port);
                            w.WriteString("token", token);
                        });
                        break;
                    }
                    // Same call as input-grant, but no stream port is granted.
                    case "input-rect":
                        InputSession.Open(TagOf(r), Rect(r));
                        break;
                    case "input":
                        // Input for an unknown tag is dropped silently.
                        InputSession.Find(TagOf(r))?.Apply(r.GetProperty("m"));
                        break;
                    case "input-release":
                        InputSession.Find(TagOf(r))?.ReleaseAll();
                        break;
                    case "input-revoke":
                        InputSession.Revoke(TagOf(r), false);
                        break;
                    case "input-end":
                        InputSession.Revoke(TagOf(r), true);
                        break;
                    case "lock":
                        // In dry mode, lock is only reported, using the same event shape as other
                        // dry input.
                        if (dry) Write(w =>
                        {
                            w.WriteString("ev", "dry-input");
                            w.WritePropertyName("m");
                            w.WriteRawValue("""{"t":"lock"}""");
                        });
                        else Native.LockWorkStation();
                        break;
                    case "ping":
                        Write(w => w.WriteNumber("rid", rid));
                        break;
                    case "cap-grant":
                    {
                        var (port, token) = FrameServer.Grant(Rect(r));
                        Write(w =>
                        {
                            w.WriteNumber("rid", rid);
                            w.WriteNumber("port", port);
                            w.WriteString("token", token);
                        });
                        break;
                    }
                    case "clip-get-files":
                        // Drag-and-drop candidates are CF_HDROP. GetFiles throws if
                        // the clipboard is busy, so ContinueWith must check faults.
                        clip!.Invoke(() => clip.GetFiles()).ContinueWith(t => Write(w =>
                        {
                            w.WriteNumber("rid", rid);
                            if (t.IsFaulted)
                            {
                                w.WriteString("error", t.Exception!.InnerException!.Message);
                                return;
                            }
                            w.WriteStartArray("files");
                            foreach (var p in t.Result) w.WriteStringValue(p);
                            w.WriteEndArray();
                        }));
                        break;
                    case "clip-set-files":
                        // Null and empty entries are dropped before they reach SetFiles.
                        var files = r.GetProperty("files").EnumerateArray().Select(e => e.GetString() ?? "")
                            .Where(s => s.Length > 0).ToList();
                        clip!.Invoke(() => clip.SetFiles(files)).ContinueWith(t => Write(w =>
                        {
                            w.WriteNumber("rid", rid);
                            // A fault in SetFiles is reported as ok:false, not as an error.
                            w.WriteBoolean("ok", t.IsCompletedSuccessfully && t.Result);
                        }));
                        break;
                    default:
                        // An unknown command without a rid gets no answer.
                        if (rid != 0) Write(w =>
                        {
                            w.WriteNumber("rid", rid);
                            w.WriteString("error", "unknown-command");
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                // This event has no rid, so a request that fails here gets no rid-tagged reply.
                Write(w =>
                {
                    w.WriteString("ev", "error");
                    w.WriteString("message", ex.Message);
                });
            }
        }

        // The object is built in memory first, so the lock covers a single WriteLine.
        // Utf8JsonWriter does not indent by default, so each message stays on one line.
        void Write(Action<Utf8JsonWriter> write)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                write(w);
                w.WriteEndObject();
            }

            string text = Encoding.UTF8.GetString(ms.ToArray());
            lock (outLock)
            {
                try { stdout.WriteLine(text); }
                catch
                {
                    // The host is gone; never leave a live helper holding input.
                    Environment.Exit(0);
                }
            }
        }
    }
}
