// Small working replacement for the ACL utility library's HttpProtocol, which no registry serves.
using System.Text;

namespace ACL.Net;

public static class HttpProtocol
{
    /// <summary>
    /// Bytes of an HTTP header text as they go on the wire (header text is Latin-1).
    /// </summary>
    public static byte[] GetHeaderBytes(string head) => Encoding.Latin1.GetBytes(head);
}
