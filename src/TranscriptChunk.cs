using System;

namespace WhisperCli;

/// <summary>
/// link to master of transcriber's progress
/// </summary>
public class TranscriptChunk
{
    /// <summary>
    /// codes:
    /// - Ok - normal chunk,
    /// - Error - there is error, see Error property,
    /// - Busy - all transcribe servers is busy, should repeat request
    /// </summary>
    public Codes Code;
    /// <summary>
    /// Busy asks the caller to repeat the request rather than treating it as a failure.
    /// </summary>
    public enum Codes 
    { 
        Ok, 
        Error, 
        Busy
    }

    /// <summary>
    /// exception text
    /// </summary>
    public string Error;
    /// <summary>
    /// for debug - brief info
    /// </summary>
    public string Info;

    /// <summary>
    /// Carries the recognized segment for an Ok chunk; for Error and Busy codes it is not needed.
    /// </summary>
    public TranscriptSegment Segment;
}

/// <summary>
/// text snippet with time position
/// </summary>
public class TranscriptSegment
{
    /// <summary>
    /// full text of segment
    /// </summary>
    public string Text { get; set; }
    /// <summary>
    /// start position
    /// </summary>
    public TimeSpan Start { get; set; }
    /// <summary>
    /// end position
    /// </summary>
    public TimeSpan End { get; set; }
    /// <summary>
    /// high-level recognition probability for segment
    /// </summary>
    public double Probability { get; set; }
    /// <summary>
    /// words composed from transcriber tokens, with time intervals
    /// </summary>
    public TranscriptWord[] Words { get; set; }
}

/// <summary>
/// A composed word — a run of adjacent subword pieces with combined time interval.
/// Built from <see cref="SubwordToken"/>s by <see cref="WordBuilder"/> for serialization;
/// transcript words are leading-space delimited and may optionally end with a punctuation mark.
/// </summary>
public class TranscriptWord
{
    /// <summary>
    /// Keeps the leading space of the first piece, e.g. " tele" + "phone" gives " telephone".
    /// </summary>
    public string Text { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
}
