// A plain stand-in for the master server that transcribers connect to, not the real one: it accepts
// one transcriber on 127.0.0.1, asks for its info and each file's transcript, prints them and exits.
//   dotnet run --project stubs/Master -- <port> <file>...
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using WhisperCli.RPC;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Master <port> <file>...");
    return 1;
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("listening on " + listener.LocalEndpoint);
using var client = await listener.AcceptTcpClientAsync();
listener.Stop();
var stream = client.GetStream();

// The HTTP/1.0 header is read byte by byte, so that no JSON-RPC byte after it is taken.
string ReadLine()
{
    var line = new StringBuilder();
    for (int c; (c = stream.ReadByte()) >= 0 && c != '\n';) line.Append((char)c);
    return line.ToString().TrimEnd('\r');
}
var request = ReadLine();
Console.WriteLine("request: " + request);
if (request.Split(' ').ElementAtOrDefault(1) != "/" + Connector.HandlerCommandName)
{
    Console.WriteLine("not a transcriber connection, closed");
    return 1;
}
while (ReadLine() != "") { }

ITranscriber transcriber = null;
var run = Connector.RunAsync(stream,
    rpc => rpc.AddLocalRpcTarget<ITranscriberMaster>(new Master(), null),
    rpc => transcriber = rpc.Attach<ITranscriber>());
Console.WriteLine("transcriber: " + await transcriber.GetInfoAsync());
foreach (var file in args.Skip(1))
{
    Console.WriteLine("transcribe " + file);
    try
    {
        await foreach (var chunk in transcriber.TranscribeAsync(file, CancellationToken.None))
        {
            var segment = chunk.Segment;
            Console.WriteLine($"  {chunk.Code} {segment?.Start}-{segment?.End}{segment?.Text}");
            foreach (var word in segment?.Words ?? [])
                Console.WriteLine($"    {word.Start}-{word.End} [{word.Text.Replace("\n", "\\n")}]");
        }
    }
    catch (RemoteInvocationException ex)
    {
        var error = ex.InnerException ?? ex;
        Console.WriteLine($"  {error.GetType().Name}: {error.Message}");
    }
}
((IDisposable)transcriber).Dispose();
await run;
return 0;

class Master : ITranscriberMaster
{
    public Task<string> PingAsync() => Task.FromResult("pong from the stand-in master");
}
