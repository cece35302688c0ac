/*
 * Runs a live call-transcription session: StartAsync creates a CallAudioTrack for "Call", plus one
 * for "You" unless the microphone preference is "off", and their callbacks feed Accept, Level and
 * Fail. All shared state sits behind one lock. A generation counter makes callbacks from tracks of
 * an earlier run return without effect once End or a new start bumps it. Final, non-blank text
 * becomes numbered segments; Snapshot packages those after sentThrough for sending, and
 * Acknowledge advances sentThrough so they are not packaged again.
 */
using System.Diagnostics;
using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Audio;

/// <summary>
/// ThroughId is the highest segment Id included; Text adds up to eight earlier segments as context,
/// while SentText holds only the pending ones.
/// </summary>
public sealed record CallContext(Guid Session, long ThroughId, string Label, string Text, string SentText);

internal sealed class CallAudioSession : IDisposable
{
    private readonly object gate = new();
    private readonly Stopwatch clock = new();
    private readonly List<TranscriptSegment> segments = [];
    private readonly List<CallAudioTrack> tracks = [];
    private Guid session = Guid.NewGuid();
    /// <summary>
    /// Segment Ids start at 1 and rise; any segment with Id above sentThrough counts as pending.
    /// </summary>
    private long nextId, sentThrough;
    /// <summary>
    /// Each start, pause and stop increments this, and every track callback carries the value its
    /// run started with.
    /// </summary>
    private int generation;
    private string state = "Stopped", error = "";
    private string call = "Waiting for speech…", you = "Waiting for speech…";
    private string callFinal = "Waiting for speech…", youFinal = "Waiting for speech…";
    private bool callPartial, youPartial;
    private double callLevel, youLevel;
    /// <summary>
    /// Read reports a level of 0 when no update arrived within the last 250 ms.
    /// </summary>
    private DateTime callLevelAt, youLevelAt;

    public AudioSessionView Read()
    {
        lock (gate)
        return new AudioSessionView(state, error, call, you, callPartial, youPartial,
            DateTime.UtcNow - callLevelAt < TimeSpan.FromMilliseconds(250) ? callLevel : 0,
            DateTime.UtcNow - youLevelAt < TimeSpan.FromMilliseconds(250) ? youLevel : 0,
            segments.Count(x => x.Id > sentThrough), clock.Elapsed);
    }

    public async Task StartAsync(AudioPreferences preferences)
    {
        int run;
        lock (gate)
        {
            if (state is "Listening" or "Preparing") return;
            // Stopping starts a new session with a fresh Guid and empty transcript, while resuming
            // from Paused keeps segments, Ids and the clock.
            if (state == "Stopped" || !clock.IsRunning)
            {
                session = Guid.NewGuid(); segments.Clear(); nextId = sentThrough = 0;
                clock.Restart(); call = you = callFinal = youFinal = "Waiting for speech…";
            }
            error = ""; state = "Preparing"; run = ++generation;
        }
        try
        {
            var readyTasks = new List<Task>();
            foreach (var source in preferences.Microphone == "off" ? new[] { "Call" } : new[] { "Call", "You" })
            lock (gate)
            {
                // A Pause or Stop during setup bumps generation, so no further tracks are created
                // for this run.
                if (run != generation) return;
                var track = new CallAudioTrack(source, preferences, clock.Elapsed, (text, final, start) => Accept(run, source, text, final, start),
                    value => Level(run, source, value), message => Fail(run, message));
                tracks.Add(track);
                readyTasks.Add(track.Ready);
            }
            // WaitAsync throws TimeoutException after 12 seconds, which the catch turns into a
            // user-facing message.
            await Task.WhenAll(readyTasks).WaitAsync(TimeSpan.FromSeconds(12));
            // Only switch to Listening if nothing ended this run while awaiting.
            lock (gate) if (run == generation) state = "Listening";
        }
        catch (Exception ex)
        {
            Fail(run, ex is TimeoutException ? "Transcription is unavailable right now. Please try again." : ex.Message);
        }
    }

    public void Pause() => End("Paused");
    public void Stop() => End("Stopped");

    private void End(string next)
    {
        CallAudioTrack[] captured;
        lock (gate)
        {
            // Bumping generation first makes later callbacks from the captured tracks ignored, and
            // the displayed text falls back to the last final text.
            generation++; state = next; callPartial = youPartial = false; callLevel = youLevel = 0;
            call = callFinal; you = youFinal;
            captured = tracks.ToArray(); tracks.Clear();
            if (next == "Stopped") clock.Stop();
        }
        // Tracks are disposed outside the lock.
        foreach (var track in captured) track.Dispose();
    }

    private void Fail(int run, string message)
    {
        lock (gate)
        {
            // Failures from a stale run are dropped; otherwise the error stays visible and the
            // session pauses.
            if (run != generation) return;
            error = message;
        }
        DebugLog.Write("Audio", message);
        End("Paused");
    }

    private void Level(int run, string source, double value)
    {
        lock (gate)
        {
            if (run != generation) return;
            if (source == "Call") { callLevel = value; callLevelAt = DateTime.UtcNow; }
            else { youLevel = value; youLevelAt = DateTime.UtcNow; }
        }
    }

    private void Accept(int run, string source, string text, bool final, TimeSpan? start = null)
    {
        lock (gate)
        {
            if (run != generation || state is not ("Listening" or "Preparing")) return;
            // Empty text shows the placeholder, the partial flag is set only for non-empty interim
            // text, and only final non-blank text replaces the remembered final text.
            if (source == "Call") { call = text.Length == 0 ? "Waiting for speech…" : text; callPartial = !final && text.Length > 0; if (final && !string.IsNullOrWhiteSpace(text)) callFinal = text; }
            else { you = text.Length == 0 ? "Waiting for speech…" : text; youPartial = !final && text.Length > 0; if (final && !string.IsNullOrWhiteSpace(text)) youFinal = text; }
            if (!final || string.IsNullOrWhiteSpace(text)) return;
            // At 1000 segments the session pauses; calling Fail here works because Monitor locks
            // are reentrant.
            if (segments.Count >= 1000) { Fail(run, "Session limit reached. Stop and start a new session."); return; }
            // Uses the start time supplied by the track when given, otherwise the current elapsed
            // time.
            segments.Add(new TranscriptSegment(++nextId, source, start ?? clock.Elapsed, text));
        }
    }

    public CallContext? Snapshot()
    {
        lock (gate)
        {
            // At most the 60 oldest pending segments go into one context.
            var pending = segments.Where(x => x.Id > sentThrough).Take(60).ToArray();
            if (pending.Length == 0) return null;
            // If pending starts at Id 20, Text covers Ids 12 through the last pending Id; Math.Max
            // keeps the lower bound at 1 or above.
            var full = segments.Where(x => x.Id >= Math.Max(1, pending[0].Id - 8) && x.Id <= pending[^1].Id).ToArray();
            // Sorted by start, then Id, because start times can differ from arrival order.
            var text = string.Join("\n", full.OrderBy(x => x.Start).ThenBy(x => x.Id).Select(x => $"[{x.Start:mm\\:ss}] {x.Source}: {x.Text}"));
            var sent = string.Join("\n", pending.OrderBy(x => x.Start).ThenBy(x => x.Id).Select(x => $"[{x.Start:mm\\:ss}] {x.Source}: {x.Text}"));
            return new(session, pending[^1].Id,
                $"Call context · {pending.Min(x => x.Start):mm\\:ss}–{pending.Max(x => x.Start):mm\\:ss} · {string.Join(" + ", pending.Select(x => x.Source).Distinct())}",
                text, sent);
        }
    }

    public (string Context, string Timeline, int Omitted) ReadTimeline(CallContext? sending, bool fullHistory)
    {
        lock (gate)
        {
            // A context still being sent from this session counts as sent, so its segments are not
            // shown as pending twice.
            var through = sending?.Session == session ? Math.Max(sentThrough, sending.ThroughId) : sentThrough;
            var pending = segments.Where(x => x.Id > through).ToArray();
            var sent = fullHistory ? Format(segments.Where(x => x.Id <= sentThrough)) : "";
            // Without fullHistory, Context is empty and the timeline is capped at 60; with 75
            // pending, 60 are shown and Omitted is 15.
            return (sent, Format(fullHistory ? pending : pending.Take(60)), fullHistory ? 0 : Math.Max(0, pending.Length - 60));
        }
        static string Format(IEnumerable<TranscriptSegment> items) => string.Join("\n\n", items.OrderBy(x => x.Start).ThenBy(x => x.Id).Select(x => $"{x.Source}  {x.Text}"));
    }

    public void Acknowledge(CallContext context)
    {
        // Math.Max keeps an older acknowledgement from moving sentThrough backwards, and one from
        // a previous session is ignored.
        lock (gate) if (context.Session == session) sentThrough = Math.Max(sentThrough, context.ThroughId);
    }

    public string Transcript()
    {
        lock (gate) return string.Join("\n\n", segments.OrderBy(x => x.Start).ThenBy(x => x.Id).Select(x => $"[{x.Start:mm\\:ss}] {x.Source}: {x.Text}"));
    }

    public void Dispose() => Stop();
}

internal sealed record AudioSessionView(string State, string Error, string Call, string You, bool CallPartial, bool YouPartial, double CallLevel, double YouLevel, int Pending, TimeSpan Elapsed);
