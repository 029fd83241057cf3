/*
 * Pairs a command code with a CCTCommand for an execution entry's Queue.
 */
namespace BelvaNia
{
    internal class CCTCommandQueueEntry
    {
        public CCTCommandType CommandCode { get; protected set; }

        public CCTCommand Command { get; protected set; }

        /// <summary>
        /// The code is not checked against cmd.CommandType.
        /// </summary>
        public CCTCommandQueueEntry(CCTCommandType code, CCTCommand cmd)
        {
            CommandCode = code;
            Command = cmd;
        }
    }   // class CCTCommandQueueEntry
}
