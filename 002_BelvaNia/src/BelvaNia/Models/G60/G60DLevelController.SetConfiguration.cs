/*
 * Builds a paired FP and CR device command from an array of cash units and hands it to a
 * configuration queue for later execution. FP gets its A1 parameter, a B0 denomination table built
 * from availableNotes, and one B parameter per stacker or cassette. CR's A6 parameter is filled in
 * turn by each cash unit the switch does not skip. Both commands go into one CommandExecutionEntry
 * together with the optional AutoResetEvent. The entry is added to configurationQueue under a
 * lock, and eventQueueAdded is then signalled.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using DLib;
using BelvaNia.Models.G60;
using BelvaNia.ModelEnums.G60;
using System.Diagnostics;
using BelvaNia.Models;
using System.Runtime.ExceptionServices;
using System.Security;
using Microsoft.PointOfService;
using System.Windows.Media;
using BelvaNia.ModelEnums;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using DateTime = System.DateTime;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        private void ExecuteSetConfiguration(CommandType type, CashUnit[] cus,  AutoResetEvent are = null)
        {
            // Process and queue FP and CR in pair
            List<CommandQueueEntry> cqes = new List<CommandQueueEntry>();

            DCommand fpCommand = dLevel.CreateCommand(KnownCommands.FP.ToString(),false);            
            DCommand crCommand = null;

            //FPA1
            DParameter fpb0Param = fpCommand.requestParams["A1"];
            // The fill method takes the parameter by ref and may replace it, so the result is
            // stored back under the same key.
            FillParameterA1(ref fpb0Param);
            fpCommand.requestParams["A1"] = fpb0Param;

            //FPB0
            DParameter fpb0 = fpCommand.requestParams["B0"];
            // B0 is rebuilt from scratch on every call, so elements left from an earlier
            // configuration are dropped first.
            fpb0.Elements.Clear();
           
            Element fpb0Element = null;
            // Keys 1 to 3 are three one-byte reserved elements, which puts the denomination count
            // at key 4.
            for (int i = 0; i < 3; i++)
            {
                fpb0Element = new Element((uint)(1+i), "Reserved", DataType.Binary, 1, null, null);
                fpb0.Elements.Add((uint)(1+i), fpb0Element);
            }

            //FPB0 Num denoms
            fpb0Element = new Element(4, "Num denoms", DataType.Binary, 1, null, null);
            // The count is cast to byte, so a list of more than 255 notes would wrap.
            fpb0Element.Value = (byte)availableNotes.Count;
            fpb0.Elements.Add(4, fpb0Element);

            //FPB0 denoms array
            for (int i = 0; i < availableNotes.Count; i++)
            {
                // The key is Count+1 taken before the add, so denominations follow the four header
                // elements: with two notes they get keys 5 and 6, each four bytes wide.
                fpb0Element = new Element((uint)(fpb0.Elements.Count+1), String.Format("Denom {0}", (i + 1)), DataType.Binary, 4, null, null);                
                fpb0Element.Value = GetDenominationCode(availableNotes[i]);
                // Nothing is added between the two Count+1 reads, so this key matches the one
                // given to the element.
                fpb0.Elements.Add((uint)(fpb0.Elements.Count + 1), fpb0Element);
            }

            fpCommand.requestParams["B0"] = fpb0;

            foreach (CashUnit cu in cus)
            {
                bool isSuspect   = false;
                bool isCounterfeit   = false;
                bool isDamaged = false;
                bool isLow = false;   
                string fpBxParamCode = String.Empty;
                byte unitType = 0;                

                // Stackers map to B1 to B4 and take their suspect, counterfeit and damaged flags
                // from unitSettings. Cassettes map to B5 and B6 with all flags false. The cash box
                // gets no FP parameter but still reaches CR. Any other position skips both FP and
                // CR.
                switch (cu.Position)
                {

                    case CashUnitPosition.Stacker1:
                        fpBxParamCode = "B1";
                    unitType = 0x01;
                    isSuspect   = (SuspectPositions)unitSettings.NotClearlyCassettePosition == SuspectPositions.Stacker1;
                    isCounterfeit   = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker1;
                    isDamaged = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker1;
                    break;
                    case CashUnitPosition.Stacker2:
                        fpBxParamCode = "B2";
                    unitType = 0x01;
                    isSuspect   = (SuspectPositions)unitSettings.NotClearlyCassettePosition == SuspectPositions.Stacker2;
                    isCounterfeit   = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker2;
                    isDamaged = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker2;
                    break;
                    case CashUnitPosition.Stacker3:
                        fpBxParamCode = "B3";
                    unitType = 0x01;
                    isSuspect   = (SuspectPositions)unitSettings.NotClearlyCassettePosition == SuspectPositions.Stacker3;
                    isCounterfeit   = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker3;
                    isDamaged = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker3;
                    break;
                    case CashUnitPosition.Stacker4:
                        fpBxParamCode = "B4";
                    unitType = 0x01;
                    isSuspect   = (SuspectPositions)unitSettings.NotClearlyCassettePosition == SuspectPositions.Stacker4;
                    isCounterfeit   = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker4;
                    isDamaged = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker4;
                    break;
                    case CashUnitPosition.Cassette1:
                        fpBxParamCode = "B5";
                    unitType = 1;
                    break;
                    case CashUnitPosition.Cassette2:
                        fpBxParamCode = "B6";
                    unitType = 1;
                    break;
                    case CashUnitPosition.CashBox:
                        fpBxParamCode = string.Empty;
                    break;
                    default:
                        continue;
                }

                if (!String.IsNullOrEmpty(fpBxParamCode))
                {
                    DParameter fpbx = fpCommand.requestParams[fpBxParamCode];
                    FillParameterBXForFP(cu, fpBxParamCode, unitType, isLow, isSuspect, isCounterfeit, isDamaged, ref fpbx);
                    fpCommand.requestParams[fpBxParamCode] = fpbx;
                }
                

                // CR is created only once a unit gets past the switch, so if every unit is
                // skipped, no CR command is queued.
                if (crCommand == null)
                {
                    crCommand = dLevel.CreateCommand(KnownCommands.CR.ToString(),false);
                }

                //CRA6
                DParameter cra6 = crCommand.requestParams[("A6")];
                // Every handled unit passes the same A6 parameter through the fill method in turn,
                // and the result is written back after each pass.
                FillParameterA6ForCR(cu, ref cra6);
                crCommand.requestParams[("A6")] = cra6;

            }

            // The applied units are recorded when the command is queued, not when it runs.
            appliedCashUnits = cus;

            // FP is placed at index 0 so that it always runs before CR in the same entry.
            cqes.Insert(0, new CommandQueueEntry(KnownCommands.FP, fpCommand, false));
            if (crCommand != null) {
                cqes.Add(new CommandQueueEntry(KnownCommands.CR, crCommand, false));
            }

            // The lock keeps this add from racing with other code that touches configurationQueue.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(type, cqes, are));
            // The event is signalled only after the entry is in the queue, so a waiter that wakes
            // can find it.
            eventQueueAdded.Set();
        }
    }
}
