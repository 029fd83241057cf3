// Stand-in for DLib.IDLevel: what the D-Level drivers of DLib have in common for building commands and parameters.
namespace DLib
{
    public interface IDLevel
    {
        DCommand CreateCommand(string name, bool isIgnorable = false);

        DParameter CreateParameter(string name, byte[] data = null);
    }
}
