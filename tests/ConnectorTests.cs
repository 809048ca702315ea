/*
 * Exercises the Connector over two transports: an in-memory stream pair where both ends run
 * RunAsync, and a loopback TCP socket where ConnectPermanentlyAsync must first send an HTTP header
 * before the same RPC runs. In each test one end exposes a local target and the other attaches a
 * proxy through the callback it passes to RunAsync. The test then calls through the proxy, checks
 * the results and the remote errors, and disposes the proxy. It expects the runs to finish within
 * the shared timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nerdbank.Streams;
using StreamJsonRpc;
using WhisperCli.RPC;
using Xunit;

namespace WhisperCli.Tests;

public class ConnectorTests
{
    /// <summary>
    /// Upper bound for every wait in these tests, so a broken connection fails the test instead of
    /// hanging it.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    class Transcriber : ITranscriber
    {
        public Task<TranscriberInfo> GetInfoAsync() => Task.FromResult(new TranscriberInfo { Name = "fast", Speed = 2.5m });

        public async IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, [EnumeratorCancellation] CancellationToken token)
        {
            // Throws before the first yield, so the failure appears once the caller starts
            // enumerating; the test expects it as a RemoteInvocationException whose InnerException
            // is still an InvalidAudioException with this message.
            if (url == "bad.wav") throw new InvalidAudioException("no audio in bad.wav");
            yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Busy };
            // Lets the later chunks come after an asynchronous pause, so the stream is not
            // produced in one synchronous run.
            await Task.Yield();
            foreach (var text in new[] { " one", " two" })
                yield return new TranscriptChunk
                {
                    Segment = new TranscriptSegment
                    {
                        Text = text, Start = TimeSpan.FromSeconds(1), End = TimeSpan.FromSeconds(2.5), Probability = 0.5,
                        Words = [new TranscriptWord { Text = text, Start = TimeSpan.FromSeconds(1.5), End = TimeSpan.FromSeconds(2.5) }]
                    }
                };
        }
    }

    class Master : ITranscriberMaster
    {
        public Task<string> PingAsync() => Task.FromResult("pong");
    }

    [Fact]
    public async Task RunAsyncCarriesCallsChunksAndErrors()
    {
        var (a, b) = FullDuplexStream.CreatePair();
        ITranscriber proxy = null;
        var server = Connector.RunAsync(a, rpc => rpc.AddLocalRpcTarget<ITranscriber>(new Transcriber(), null), rpc => { });
        // The proxy is used right after the two RunAsync calls, so the test relies on the attach
        // callback having run by then.
        var client = Connector.RunAsync(b, rpc => { }, rpc => proxy = rpc.Attach<ITranscriber>());

        Assert.Equal("fast [2.5x]", (await proxy.GetInfoAsync()).ToString());

        var chunks = new List<TranscriptChunk>();
        await foreach (var chunk in proxy.TranscribeAsync("talk.wav", CancellationToken.None)) chunks.Add(chunk);
        // The producer leaves Code unset on the segment chunks, yet the test expects them to
        // arrive as Ok.
        Assert.Equal([TranscriptChunk.Codes.Busy, TranscriptChunk.Codes.Ok, TranscriptChunk.Codes.Ok], chunks.Select(c => c.Code));
        Assert.Equal([" one", " two"], chunks.Skip(1).Select(c => c.Segment.Text));
        var s = chunks[1].Segment;
        Assert.Equal((TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), 0.5), (s.Start, s.End, s.Probability));
        Assert.Equal((" one", TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(2.5)), (s.Words.Single().Text, s.Words[0].Start, s.Words[0].End));

        var error = await Assert.ThrowsAsync<RemoteInvocationException>(async () =>
        {
            await foreach (var chunk in proxy.TranscribeAsync("bad.wav", CancellationToken.None)) { }
        });
        Assert.Equal("no audio in bad.wav", Assert.IsType<InvalidAudioException>(error.InnerException).Message);

        ((IDisposable)proxy).Dispose();
        // Disposing the proxy is expected to end both runs; WaitAsync fails the test if they don't
        // finish within Wait.
        await Task.WhenAll(server, client).WaitAsync(Wait);
    }

    [Fact]
    public async Task ConnectPermanentlySendsHeaderThenRunsRpc()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to build the
        // url.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/" + Connector.HandlerCommandName;
        var ping = new TaskCompletionSource<string>();
        // The connect callback pings the master once the link is up, and the TaskCompletionSource
        // hands the answer to the test.
        _ = Connector.ConnectPermanentlyAsync(url,
            rpc => rpc.AddLocalRpcTarget<ITranscriber>(new Transcriber(), null),
            rpc => rpc.Attach<ITranscriberMaster>().PingAsync().ContinueWith(t => ping.TrySetResult(t.Result)));

        using var client = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
        listener.Stop();
        var stream = client.GetStream();
        var head = new List<byte>();
        // Reads one byte at a time and checks for the blank line before each read. It stops right
        // after \r\n\r\n and leaves the first RPC byte in the stream for RunAsync.
        for (int c; !Encoding.Latin1.GetString(head.ToArray()).EndsWith("\r\n\r\n") && (c = stream.ReadByte()) >= 0;)
            head.Add((byte)c);
        Assert.Equal("POST /_minionrpc HTTP/1.0\r\nHost: 127.0.0.1\r\nContent-Type: application/octet-stream\r\n\r\n",
            Encoding.Latin1.GetString(head.ToArray()));

        ITranscriber proxy = null;
        // The test now plays the master on the same socket, exposing ITranscriberMaster and
        // attaching to the ITranscriber the connector exposed.
        var server = Connector.RunAsync(stream, rpc => rpc.AddLocalRpcTarget<ITranscriberMaster>(new Master(), null),
            rpc => proxy = rpc.Attach<ITranscriber>());
        Assert.Equal("fast [2.5x]", (await proxy.GetInfoAsync().WaitAsync(Wait)).ToString());
        Assert.Equal("pong", await ping.Task.WaitAsync(Wait));

        ((IDisposable)proxy).Dispose();
        await server.WaitAsync(Wait);
    }
}
