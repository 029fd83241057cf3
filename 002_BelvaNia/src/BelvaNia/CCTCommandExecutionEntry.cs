using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelvaNia
{
    /// <summary>
    /// A class encapsulating a single command execution entry,
    /// where a command entry is a high-level command request that we wish to issue to the device,
    /// comprised out of a list of actual sub-commands following the CC Talk specification documentation manual
    /// that are necessary for the execution of the user command.
    /// For example, a 'ProcessNotesStacking' is a high-level command that needs to be serialised into 'EnableHopper',
    /// 'DisableHopper', 'ReadBufferredBillEvents' and so on.
    /// For that reason, it is very important to remember that commands are executed in a ***QUEUE***,
    /// so a single command execution issue by the user request, will be handled as follows:
    ///     issue User Command: 'EnableNotesStacking'
    ///     issue Sub-Command: 'EnableHopper'
    ///     wait sub-command response
    ///     check 'EnableHopper' response, and if not 'destructive' then
    ///     issue Sub-Command: 'ReadBufferredBillEvents'
    ///     wait sub-command response
    ///     check 'ReadBufferredBillEvents' response, and if not 'destructive' then
    ///     issue Sub-Command 'GetHopper1BillID'
    ///     wait sub-command response
    ///     check 'GetHopperBillID' resposne, and if not 'destructive'
    ///     finish command execution (check if had error, if so issue failure event, if not ok event)
    ///     
    /// </summary>
    internal class CCTCommandExecutionEntry
    {
        /// <summary>
        /// List of sub-commands constituting this command execution,
        /// handled one by one from the back of the list,
        /// until the execution engine issues the last command
        /// in the execution entry queue.
        /// </summary>
        public List<CCTCommandQueueEntry> Queue { get; private set; }

        /// <summary>
        /// Top-level command request for this execution entry.
        /// </summary>
        public CommandType CommandType { get; private set; }

        /// <summary>
        /// This is sometimes null for non-blocking commands,
        /// but for the blocking ones this is the WaitHandle
        /// that the worker Thread is waitinf for to finalise
        /// its execution and continue the processing from the front
        /// of the executions queue (which could be something final,
        /// like issuing a final Command Ok event).
        /// </summary>
        public AutoResetEvent FinishedEvent { get; protected set; }

        /// <summary>
        /// Prepare a new command execution entru with a blocking mode flag,
        /// type of the execution and list of the queue commands.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="queue"></param>
        /// <param name="finished"></param>
        public CCTCommandExecutionEntry(CommandType type, List<CCTCommandQueueEntry> queue, AutoResetEvent finished = null)
        {
            // The queue list is kept by reference. Anything the caller adds to or removes from
            // that list after construction is seen by this entry.
            this.CommandType = type;
            this.Queue = queue;
            // Null is the default and marks an entry that nobody waits on. When an AutoResetEvent
            // is given, one Set releases a single waiting thread and the event then resets itself,
            // so only one thread should wait on it.
            this.FinishedEvent = finished;
        }
    }   // class CCTCommandExecutionEntry
}
