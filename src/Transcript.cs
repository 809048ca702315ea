using ACL.Sys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace WhisperCli;

/// <summary>
/// result of transcript of audio file
/// </summary>
public class Transcript
{
    public DateTimeOffset Start;
    public DateTimeOffset Stop;
    public double Speed;

    public string Source;
    public string Model;
    public string Url;

    [JsonIgnore]
    public string FilePath;

    public TranscriptSegment[] Segments;

    [JsonIgnore]
    public TimeSpan Length;

    public override string ToString()
    {
        return Source + (Segments != null ? $"[{Segments.Length}]" : "");
    }

    /// <summary>
    /// Load transcript from file. Supports both the current format
    /// and the legacy token-based format.
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public static Transcript Load(string file)
    {
        // Any failure in the current-format reader, including the explicit legacy rejection, falls
        // through to the legacy reader; if that also fails, the original exceptions are dropped
        // and only the file name is reported.
        try
        {
            return FromFile(file);
        }
        catch
        {
            try
            {
                return FromLegacyFile(file);
            }
            catch
            {
                throw new Exception("cannot load transcript " + file);
            }
        }
    }

    public static Transcript FromFile(string file)
    {
        // Legacy files would otherwise deserialize without error but lose their Tokens, so they
        // are rejected here to force the legacy path.
        if (IsLegacyFormat(file))
            throw new Exception("legacy token-based transcript " + file);
        var j = JsonHelper.Load<Transcript>(file);
        j.FilePath = file;
        j.CalculateLength();
        return j;
    }

    /// <summary>Detects whether the file contains legacy Tokens arrays.</summary>
    private static bool IsLegacyFormat(string file)
    {
        var root = JObject.Parse(System.IO.File.ReadAllText(file));
        if (root["Segments"] is not JArray segs) return false;
        // A single segment with a Tokens array marks the whole file as legacy; a missing or
        // non-array Segments means current format.
        return segs.Any(seg => seg["Tokens"] is JArray);
    }

    /// <summary>
    /// Reads a transcript saved in the legacy format, where each segment holds a flat
    /// array of tokens like { "Text": " hello", "Start": "00:00:01", "End": "00:00:02" }.
    /// Tokens are composed into words by their leading whitespace.
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public static Transcript FromLegacyFile(string file)
    {
        var root = JObject.Parse(System.IO.File.ReadAllText(file));
        var result = new Transcript
        {
            FilePath = file,
            Start = root["Start"]?.ToObject<DateTimeOffset>() ?? default,
            Stop = root["Stop"]?.ToObject<DateTimeOffset>() ?? default,
            Speed = root["Speed"] is JToken sp ? sp.Value<double>() : 0,
            Source = root["Source"] is JToken src ? src.Value<string>() : null,
            Model = root["Model"] is JToken mdl ? mdl.Value<string>() : null,
            Url = root["Url"] is JToken url ? url.Value<string>() : null
        };
        if (root["Segments"] is JArray segs)
        {
            // Segments with no Tokens array get an empty Words array rather than null.
            result.Segments = segs.Select(seg => new TranscriptSegment
            {
                Text = seg["Text"] is JToken tx ? tx.Value<string>() : null,
                Start = ParseTimeSpan(seg["Start"]),
                End = ParseTimeSpan(seg["End"]),
                Probability = seg["Probability"] is JToken pr ? pr.Value<double>() : 0,
                Words = WordBuilder.FromSubwords(((JArray)seg["Tokens"])?.Select(tok => new SubwordToken(
                    tok["Text"] is JToken tt ? tt.Value<string>() : null,
                    TokenTimeToTimeSpan(tok["Start"]),
                    TokenTimeToTimeSpan(tok["End"]),
                    tok["Id"] is JToken id ? id.Value<int>() : 0,
                    tok["TimestampId"] is JToken tid ? tid.Value<int>() : -1
                    ))??[])
                }).ToArray();
        }
        // Length comes from the last segment's End, so segments are assumed to be in time order.
        result.CalculateLength();
        return result;
    }

    private static TimeSpan ParseTimeSpan(JToken token)
    {
        // Missing or non-string times become zero instead of throwing; a malformed string still
        // throws.
        if (token is null || token.Type != JTokenType.String) return default;
        return TimeSpan.Parse(token.Value<string>());
    }

    /// <summary>
    /// Integer token times are in 10 ms units, e.g. 150 becomes 1.5 seconds; strings are parsed as
    /// TimeSpan text.
    /// </summary>
    private static TimeSpan TokenTimeToTimeSpan(JToken token) => token?.Type switch
    {
        JTokenType.Integer => TimeSpan.FromMilliseconds(token.Value<long>() * 10),
        JTokenType.String => TimeSpan.Parse(token.Value<string>()),
        _ => default
    };

    /// <summary>
    /// Update Length property - should be called to start logic 
    /// after all updates on Transcript
    /// </summary>
    public void CalculateLength()
    {
        // Null or empty Segments give a zero Length.
        Length = Segments?.LastOrDefault()?.End ?? default;
    }
}
