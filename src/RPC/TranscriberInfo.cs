/*
 * Worker name and speed; ToString gives e.g. "w1 [2.5x]".
 */
namespace WhisperCli.RPC;

public record TranscriberInfo
{
    public string Name;
    public decimal Speed;

    public override string ToString()
    {
        return Name + " [" + Speed + "x]";
    }
}
