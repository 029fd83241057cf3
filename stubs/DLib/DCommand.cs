// Stand-in for DLib.DCommand: a D-Level command (two-letter name) with its request parameters.
namespace DLib
{
    public class DCommand
    {
        public DCommand(string name, bool isIgnorable)
        {
            Name = name;
            IsIgnorable = isIgnorable;
            requestParams = new ParameterCollection();
        }

        public string Name { get; private set; }

        /// <summary>A command sent over and over (heartbeat) that is not logged</summary>
        public bool IsIgnorable { get; private set; }

        public ParameterCollection requestParams;
    }
}
