/*
 * Fills a device parameter passed by reference with the transaction number and unit settings:
 * validation and detection modes, report level, exit-slot timing, reject destinations, feeding
 * priorities, a serial-number comparison mask and damage levels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Messaging;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using DLib;
using BelvaNia.Models.GSR50;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region Mechanism Functions
        private void FillParameterA2(ref DParameter a2, List<ModelEnums.GSR50.FeedingPosition> priority = null)
        {
            a2.Elements[1].Value = usTransactionNumber;
            a2.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Packs two settings into one byte, damaged detection in the high four bits and
            // not-clearly detection in the low ones; for example 2 and 1 give 0x21.
            a2.Elements[3].Value = (byte)((unitSettings.DamagedDetection << 4) | unitSettings.NotClearlyDetection);
            a2.Elements[4].Value = (byte)unitSettings.ValidateWC;
            a2.Elements[5].Value = (byte)unitSettings.CounterfeitDetection;
            a2.Elements[13].Value = REPORT_LEVEL;
            a2.Elements[14].Value = (byte)unitSettings.TurnOnTimingExitSlot;
            a2.Elements[15].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a2.Elements[17].Value = (byte)unitSettings.UnRecognizeDestWC;
            a2.Elements[19].Value = (byte)unitSettings.DamagedDestWC;
            a2.Elements[20].Value = (byte)unitSettings.NotClearlyDestWC;
            a2.Elements[21].Value = (byte)unitSettings.CounterfeitDestWC;
            // With no list given, the eight stored priorities go into elements 24 to 31.
            if (priority == null)
            {
                a2.Elements[24].Value = GetFeedingPosition(unitSettings.PriorityofFeeding0);
                a2.Elements[25].Value = GetFeedingPosition(unitSettings.PriorityofFeeding1);
                a2.Elements[26].Value = GetFeedingPosition(unitSettings.PriorityofFeeding2);
                a2.Elements[27].Value = GetFeedingPosition(unitSettings.PriorityofFeeding3);
                a2.Elements[28].Value = GetFeedingPosition(unitSettings.PriorityofFeeding4);
                a2.Elements[29].Value = GetFeedingPosition(unitSettings.PriorityofFeeding5);
                a2.Elements[30].Value = GetFeedingPosition(unitSettings.PriorityofFeeding6);
                a2.Elements[31].Value = GetFeedingPosition(unitSettings.PriorityofFeeding7);
            }
            else
            {
                // A given list fills consecutive elements from 24 in list order, one per entry;
                // elements past its end keep their earlier values.
                var i = 24;
                foreach (var i_priority in priority)
                {
                    a2.Elements[(uint)i++].Value = GetFeedingPosition(i_priority);
                }
            }
            // The sum of all comparison values forms a mask, and the inverted setting keeps only
            // mask bits the setting lacks; with values 1, 2 and 4 and setting 1, this gives 6.
            a2.Elements[70].Value = (byte)(~(byte)unitSettings.CompareNoteSerialNumbers &
                                           Enum.GetValues(typeof(ModelEnums.GSR50.CompareSerialNumbers)).Cast<byte>().Sum(b => b));
            // Damage levels are written into the same parameter from element 72 onward.
            FillDamageLevels(72, ref a2);
        }
        #endregion
    }
}
