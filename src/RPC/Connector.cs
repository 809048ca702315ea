using StreamJsonRpc;
using ACL.Net;
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WhisperCli.RPC;

/// <summary>
/// rpc connector helper for client-side connections
/// </summary>
public class Connector
{
    public const string HandlerCommandName = "_minionrpc";

    /// <summary>
    /// create connection and wait for completion
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="onConnect">prepare rpc</param>
    /// <param name="onRun">allow using rpc after connection established</param>
    /// <returns></returns>
    public static async Task RunAsync(Stream stream, Action<JsonRpc> onConnect, Action<JsonRpc> onRun)
    {
        // ISerializable lets exceptions such as InvalidAudioException cross the connection with
        // their type kept.
        using var rpc = new JsonRpc(stream)
        {
            ExceptionStrategy = ExceptionProcessing.ISerializable
        };
        // Handlers must be added before StartListening, so onConnect runs first and onRun only
        // after.
        onConnect(rpc);
        rpc.StartListening();
        onRun(rpc);

        // Returns only when the connection closes, which lets the permanent loop reconnect.
        await rpc.Completion;
    }

    /// <summary>
    /// Logs only the first failure in a run of failures; a clean disconnect re-enables it. The flag
    /// is shared by all loops.
    /// </summary>
    static bool WarnConnect = true;

    /// <summary>
    /// start permanent connection loop to target host
    /// </summary>
    /// <param name="url">RPC endpoint url (http or https)</param>
    /// <param name="onConnect">method will be called on every new connection to server</param>
    /// <param name="onListen">called after connection established and listening started</param>
    public static async Task ConnectPermanentlyAsync(string url,
        Action<JsonRpc> onConnect, Action<JsonRpc> onListen)
    {
        while (true)
        {
            // Waits about 11 seconds between attempts in total, including after a normal
            // disconnect.
            await Task.Delay(1000);
            try
            {
                await ConnectToServerAsync(url, onConnect, onListen);

                WarnConnect = true;
            }
            catch(Exception ex)
            {
                if (WarnConnect)
                {
                    Trace.WriteLine("error in connect to " + url + " loop: " + ex.Message);
                    WarnConnect = false;
                }
            }
            await Task.Delay(10000);
        }
    }

    static byte[] GetHeaderData(Uri uri)
    {
        // A one-off HTTP/1.0 POST header is sent so the server can route the raw stream; JSON-RPC
        // then runs on the same connection.
        string head = "POST " + uri.PathAndQuery + " HTTP/1.0" + "\r\n";
        head += $"Host: {uri.Host}" + "\r\n";
        head += "Content-Type: " + "application/octet-stream" + "\r\n";

        head += "\r\n";
        return HttpProtocol.GetHeaderBytes(head);
    }

    private static async Task ConnectToServerAsync(
        string url, Action<JsonRpc> onConnect, Action<JsonRpc> onRun)
    {
        Trace.WriteLine("rpc connect " + url);
        var uri = new Uri(url);

        using (var client = new TcpClient(uri.Host, uri.Port))
        {
            Stream stream = client.GetStream();

            // Only the https scheme gets TLS; anything else runs as plain TCP on the URI port.
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                var sslStream = new SslStream(stream);
                await sslStream.AuthenticateAsClientAsync(uri.Host);
                stream = sslStream;
            }

            await stream.WriteAsync(GetHeaderData(uri));
            await RunAsync(stream, onConnect, onRun);
        }
    }
}
