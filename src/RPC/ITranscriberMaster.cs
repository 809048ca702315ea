/*
 * Master-side contract with a single call returning a string asynchronously.
 */
using System.Threading.Tasks;

namespace WhisperCli.RPC;

public interface ITranscriberMaster
{
    Task<string> PingAsync();
}
