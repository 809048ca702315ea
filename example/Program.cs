// Connects to a master as a transcriber that replays saved transcript files:
//   dotnet run --project example -- http://127.0.0.1:5000/_minionrpc
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WhisperCli;
using WhisperCli.RPC;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example <master-url>");
    return 1;
}
// Shows the connector's connect and error messages.
Trace.Listeners.Add(new ConsoleTraceListener());
await Connector.ConnectPermanentlyAsync(args[0],
    rpc => rpc.AddLocalRpcTarget<ITranscriber>(new ReplayTranscriber(), null),
    rpc => rpc.Attach<ITranscriberMaster>().PingAsync().ContinueWith(ping =>
        Console.WriteLine("master answers ping: " + (ping.IsFaulted ? ping.Exception.InnerException.Message : ping.Result))));
return 0;

/// <summary>
/// Replays the transcript saved at the url as one Ok chunk per segment.
/// </summary>
class ReplayTranscriber : ITranscriber
{
    public Task<TranscriberInfo> GetInfoAsync() => Task.FromResult(new TranscriberInfo { Name = "replay", Speed = 1.5m });

    public IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, CancellationToken token)
    {
        Transcript transcript;
        try
        {
            transcript = Transcript.Load(url);
        }
        catch (Exception ex)
        {
            throw new InvalidAudioException(ex.Message);
        }
        return (transcript.Segments ?? [])
            .Select(segment => new TranscriptChunk { Code = TranscriptChunk.Codes.Ok, Segment = segment })
            .ToAsyncEnumerable();
    }
}
