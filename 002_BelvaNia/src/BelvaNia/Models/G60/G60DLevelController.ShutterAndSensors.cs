/*
 * Queues the device commands that open and close the shutter, and decides when a sensor reading or
 * a processed note counts. Each shutter method builds a one-command list, adds it under a lock to
 * configurationQueue, then sets eventQueueAdded. When blAsync is false, the method blocks on a new
 * AutoResetEvent carried with the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections.Concurrent;
using System.Threading;
using System.Security.Cryptography;
using System.Timers;
using System.Data;
using DLib;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        protected override void OpenShutter(ShutterMode mode = ShutterMode.CashIn, bool blAsync = true)
        {
                        
            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

            // A null handle lets the caller return at once; otherwise the method waits on it at
            // the end until it is set.
            AutoResetEvent syncHandle = blAsync ? null : new AutoResetEvent(false);

            // Only the first call for a command type stores its blAsync value; later calls leave
            // it unchanged.
            if (!syncFlags.ContainsKey( CommandType.OpenShutter))
                  syncFlags.Add(CommandType.OpenShutter, blAsync);

              
              
              DCommand cmd = dLevel.CreateCommand(KnownCommands.SO.ToString(), false);

              DParameter prmB = (DParameter)cmd.requestParams["A5"];
              // Element 40 of parameter A5 receives the flicker interval setting as a byte.
              Element elBIT7 = prmB.Elements[40];
              elBIT7.Value = (byte)unitSettings.FlickerIntervalEntrySlot;
              cmd.requestParams["A5"] = prmB;
              commandQueue.Add(new CommandQueueEntry(KnownCommands.SO,cmd, false));


              

            // The queue is locked while adding, and the event is set only afterwards, so the entry
            // is present when a waiter wakes.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.OpenShutter, commandQueue, syncHandle));
            eventQueueAdded.Set();

            if (syncHandle != null)
                syncHandle.WaitOne();
        }
        protected override void CloseShutter(ShutterMode mode = ShutterMode.CashIn, bool blAsync = true)
        {
            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

            AutoResetEvent syncHandle = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.CloseShutter))
                syncFlags.Add(CommandType.CloseShutter, blAsync);

              commandQueue.Add(new CommandQueueEntry(KnownCommands.SC, dLevel.CreateCommand(KnownCommands.SC.ToString(), false),false));
              lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.CloseShutter, commandQueue, syncHandle));
              eventQueueAdded.Set();

            if (syncHandle != null)
                syncHandle.WaitOne();
        }

        private bool AnalizeSensor(SensorInfo s)
        {
            // Reaching the threshold counts, so a threshold of 80 and a value of 80 return true.
            return(s.MaintenanceLevelValue >= (ushort)unitSettings.SensorMaintenanceThreshold);
        }
        private bool IsAcceptedNote(ProcessedNote n)
        {
            // ExitSlot is rejected even if it appears in acceptedDestinations.
            return (acceptedDestinations.Contains(n.Destination) && n.Destination != NoteLocation.ExitSlot);
        }
        private bool IsAcceptedNoteForSynchronization(ProcessedNote n)
        {
            return (acceptedDestinations.Contains(n.Destination) && n.Destination != NoteLocation.ExitSlot);
        }
    }
}
