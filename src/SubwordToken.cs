using System;
using System.Collections.Generic;
using System.Linq;

namespace WhisperCli;

/// <summary>
/// One raw decoder token from the transcriber pipeline. May be a full word with a
/// leading space (" hello"), a subword continuation (" tele" + "phone" → " telephone"),
/// a punctuation mark (".", ",", "!"), or a special timestamp / newline marker.
/// </summary>
/// <param name="text">decoded token text, may include leading space and punctuation</param>
/// <param name="start">segment-relative start time of the token</param>
/// <param name="end">segment-relative end time of the token</param>
/// <param name="id">Whisper token id</param>
/// <param name="timestampId">timestamp token id; tokens with Id equal to TimestampId are timestamps</param>
public readonly struct SubwordToken(string text, TimeSpan start, TimeSpan end, int id, int timestampId)
{
    public readonly string Text = text;
    public readonly TimeSpan Start = start;
    public readonly TimeSpan End = end;
    public readonly int Id = id;
    public readonly int TimestampId = timestampId;

    /// <summary>
    /// Legacy tokens without ids get Id 0 and TimestampId -1, so they are neither timestamps nor newlines.
    /// </summary>
    public bool IsTimestamp => Id == TimestampId;
    /// <summary>
    /// An Id of -1 also counts as a newline, but the timestamp check runs first for such tokens.
    /// </summary>
    public bool IsNewlineMarker => Text == "\n" || Id == -1;
}

/// <summary>
/// Composes raw subword tokens into words.
/// </summary>
public static class WordBuilder
{
    /// <summary>
    /// Merge a sequence of <see cref="SubwordToken"/>s into composed words.
    /// Subword pieces are joined as they are; timestamp tokens are skipped and
    /// newline markers become separate "\n" words.
    /// </summary>
    public static TranscriptWord[] FromSubwords(IEnumerable<SubwordToken> subwords)
    {
        var words = new List<TranscriptWord>();
        var parts = new List<SubwordToken>();

        // Start and End span all pieces, using the minimum and maximum rather than the first and
        // last piece.
        void Flush()
        {
            if (parts.Count == 0) return;
            var w = new TranscriptWord
            {
                Text = string.Concat(parts.Select(t => t.Text)),
                Start = parts.Min(t => t.Start),
                End = parts.Max(t => t.End)
            };
            parts.Clear();
            words.Add(w);
        }

        foreach (var t in subwords)
        {
            if (t.IsTimestamp) continue;
            // Whisper tokenizer prepends a space to every word-start token, so a
            // leading space or a newline marker means a new word begins here
            if (t.IsNewlineMarker || t.Text.StartsWith(' ')) Flush();
            // Newline words keep zero Start and End because they carry no timing.
            if (t.IsNewlineMarker) words.Add(new TranscriptWord { Text = "\n" });
            else parts.Add(t);
        }
        // Emits the last word, which has no following space to trigger it.
        Flush();

        return words.ToArray();
    }
}
