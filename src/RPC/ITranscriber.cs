/*
 * Worker contract: reports its info and streams cancellable transcript chunks for a given url.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WhisperCli.RPC;

public interface ITranscriber
{
    Task<TranscriberInfo> GetInfoAsync();
    IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, CancellationToken token);
}
