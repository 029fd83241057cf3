using System.Collections.Generic;

namespace BelvaNia
{
    internal class CommandExecutionEntry
    {
        public List<CommandQueueEntry> Queue { get; private set; }

        public CommandType CommandType { get; private set; }

        public System.Threading.AutoResetEvent FinishedEvent { get; protected set; }

        public CommandExecutionEntry(CommandType type, List<CommandQueueEntry> queue, System.Threading.AutoResetEvent finished = null)
        {
            CommandType = type;
            Queue = queue;
            FinishedEvent = finished;
        }
    }

    internal class CommandQueueEntry
    {
        public KnownCommands CommandCode { get; protected set; }

        public DLib.DCommand Command { get; protected set; }

        public bool RequiresFilling { get; protected set; }

        public CommandQueueEntry(KnownCommands code, DLib.DCommand cmd, bool blFill = false)
        {
            CommandCode = code;
            Command = cmd;
            RequiresFilling = blFill;
        }
    }
}
