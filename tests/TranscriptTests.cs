/*
 * Checks Transcript.Load on the current JSON format, on the legacy format whose segments hold
 * subword Tokens instead of Words, and on unreadable input, and checks WordBuilder.FromSubwords
 * directly. Each load test writes its JSON to a temp file through Write. Every file shares the
 * top-level fields from Head, and AssertHead verifies them. Words and S shorten the word
 * comparisons.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WhisperCli.Tests;

public class TranscriptTests
{
    /// <summary>
    /// Fields every test file starts with; the fragment ends in a comma and is pasted right after
    /// the opening brace.
    /// </summary>
    const string Head = """
        "Start": "2024-01-02T03:04:05+00:00", "Stop": "2024-01-02T03:06:05+00:00", "Speed": 2.5,
        "Source": "talk.wav", "Model": "base", "Url": "http://host/talk.wav",
        """;

    static string Write(string json)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, json);
        return file;
    }

    static void AssertHead(Transcript t, string file)
    {
        Assert.Equal(file, t.FilePath);
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), t.Start);
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 6, 5, TimeSpan.Zero), t.Stop);
        Assert.Equal(2.5, t.Speed);
        Assert.Equal(("talk.wav", "base", "http://host/talk.wav"), (t.Source, t.Model, t.Url));
        Assert.Equal("talk.wav[2]", t.ToString());
    }

    static (string, TimeSpan, TimeSpan)[] Words(TranscriptSegment s) =>
        s.Words.Select(w => (w.Text, w.Start, w.End)).ToArray();

    static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void LoadReadsCurrentFormat()
    {
        var file = Write("{" + Head + """
            "Segments": [
              { "Text": " hello", "Start": "00:00:00", "End": "00:00:01.5", "Probability": 0.75,
                "Words": [ { "Text": " hello", "Start": "00:00:00.2", "End": "00:00:01.5" } ] },
              { "Text": " you", "Start": "00:00:01.5", "End": "00:00:03", "Probability": 0.5, "Words": [] } ] }
            """);
        var t = Transcript.Load(file);
        AssertHead(t, file);
        // Expected to equal the last segment's End, 3 s here and 5 s in the legacy test.
        Assert.Equal(S(3), t.Length);
        var s = t.Segments[0];
        Assert.Equal((" hello", S(0), S(1.5), 0.75), (s.Text, s.Start, s.End, s.Probability));
        Assert.Equal([(" hello", S(0.2), S(1.5))], Words(s));
    }

    [Fact]
    public void LoadComposesLegacyTokensIntoWords()
    {
        var file = Write("{" + Head + """
            "Segments": [
              { "Text": " telephone.", "Start": "00:00:01", "End": "00:00:04", "Probability": 0.5,
                "Tokens": [
                  { "Text": "[_TT_100]", "Start": 100, "End": 100, "Id": 7, "TimestampId": 7 },
                  { "Text": " tele", "Start": 150, "End": 200, "Id": 1, "TimestampId": 7 },
                  { "Text": "phone", "Start": "00:00:02", "End": "00:00:02.5", "Id": 2, "TimestampId": 7 },
                  { "Text": ".", "Start": 250, "End": 260, "Id": 3, "TimestampId": 7 },
                  { "Text": "\n", "Start": 260, "End": 270, "Id": 4, "TimestampId": 7 },
                  { "Text": " so", "Start": 270, "End": 300, "Id": 5, "TimestampId": 7 },
                  { "Text": " now", "Start": "00:00:03", "End": "00:00:03.1" } ] },
              { "Text": "", "Start": "00:00:04", "End": "00:00:05" } ] }
            """);
        var t = Transcript.Load(file);
        AssertHead(t, file);
        Assert.Equal(S(5), t.Length);
        Assert.Equal((" telephone.", S(1), S(4), 0.5),
            (t.Segments[0].Text, t.Segments[0].Start, t.Segments[0].End, t.Segments[0].Probability));
        // Pieces without a leading space join the word before: " tele" + "phone" + "." becomes "
        // telephone." spanning 150 to 260, that is 1.5–2.6 s. The newline stands alone with zero
        // times, and " now" keeps its string times.
        Assert.Equal([(" telephone.", S(1.5), S(2.6)), ("\n", S(0), S(0)), (" so", S(2.7), S(3)), (" now", S(3), S(3.1))],
            Words(t.Segments[0]));
        // A segment without Tokens still gets an empty, non-null Words list.
        Assert.Empty(t.Segments[1].Words);
    }

    [Fact]
    public void LoadRejectsUnreadableFiles()
    {
        var file = Write("not json");
        // Bad JSON and a missing file both surface as a plain Exception whose message names the
        // path.
        Assert.Equal("cannot load transcript " + file, Assert.Throws<Exception>(() => Transcript.Load(file)).Message);
        var missing = file + ".missing";
        Assert.Equal("cannot load transcript " + missing, Assert.Throws<Exception>(() => Transcript.Load(missing)).Message);
    }

    [Fact]
    public void FromSubwordsSpansPiecesAndEmitsLastWord()
    {
        // The pieces are out of time order: " on" runs 2–3 s and "e" runs 1–2 s, yet " one" spans
        // 1–3 s, so a word takes the earliest start and the latest end of its pieces. " two!" is
        // emitted because the input ended.
        var words = WordBuilder.FromSubwords([
            new SubwordToken(" on", S(2), S(3), 1, 9),
            new SubwordToken("e", S(1), S(2), 2, 9),
            new SubwordToken(" two", S(3), S(4), 3, 9),
            new SubwordToken("!", S(4), S(5), 4, 9),
        ]);
        Assert.Equal([(" one", S(1), S(3)), (" two!", S(3), S(5))], words.Select(w => (w.Text, w.Start, w.End)));
    }
}
