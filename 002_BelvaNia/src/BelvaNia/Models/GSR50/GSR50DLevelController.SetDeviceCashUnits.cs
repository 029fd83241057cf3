/*
 * Checks bill cash units and replenishment settings against the device's currency, denomination
 * and position tables, trims each unit's currencies to the available notes, then sends the units
 * as a configuration command. Every check throws before anything is sent. Position errors win over
 * currency errors, because the currency result is only thrown after the position check. When
 * blAsync is false, the call blocks on an event handed to ExecuteSetConfiguration.
 */
using BelvaNia.ModelEnums.GSR50;
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            usErrorCode = 0;

            //unit settings validation
            var notes = cashUnits.Where(u => u.CashUnitDeviceType == ControllerDeviceType.Bill).ToArray();
            var unsupportedCurrency = false;
            // An empty currency code or a zero denomination skips its lookup, so a note with a
            // known code and denomination 0 passes. A nonzero denomination is looked up as a
            // float.
            foreach (var currency in notes.Select(c => c.Currency).ToArray())
            {
                if ((!string.IsNullOrEmpty(currency.CurrencyCode) && !listCurrencyToCode.ContainsKey(currency.CurrencyCode))
                    ||
                    (currency.Denomination != 0 && !listDenominationToCode.ContainsKey((float)currency.Denomination)))
                {
                    unsupportedCurrency = true;
                    break;
                }
            }

            // Only bill units are checked here. Any position missing from presentUnits aborts the
            // whole call.
            var unsupportedPosition = notes.Where(p => !presentUnits.Contains(p.Position)).Select(p => p.Position).ToArray();
            if (unsupportedPosition != null && unsupportedPosition.Length > 0)
            {
                throw new Exception(Resources.UNSUPPORTED_POSITION);
            }

            if (unsupportedCurrency)
            {
                throw new Exception(Resources.UNSUPPORTED_CURRENCY);
            }

            //replenishment currency/denomination validation
            if ((ReplenishmentMethods)unitSettings.ReplenishmentMethod == ReplenishmentMethods.UntilNoteDetected)
            {
                // In UntilNoteDetected mode, both stop values must be set. Each must exist in its
                // lookup map and also appear in supportedNotes. The checks run in this order, so
                // the message names the first one that fails.
                if (string.IsNullOrEmpty(unitSettings.ReplenishStopCurrency) || (uint)unitSettings.ReplenishStopDenomination == 0)
                {
                    throw new Exception("Replenishment currency is not defined");
                }

                if (!listCurrencyToCode.ContainsKey(unitSettings.ReplenishStopCurrency))
                {
                    throw new Exception("Replenishment currency is unknown");
                }

                if (!supportedNotes.Select(c => c.CurrencyCode).Contains((string)unitSettings.ReplenishStopCurrency))
                {
                    throw new Exception("Replenishment currency is unsupported");
                }

                if (!listDenominationToCode.ContainsKey(unitSettings.ReplenishStopDenomination))
                {
                    throw new Exception("Replenishment denomination is unknown");
                }

                if (!supportedNotes.Select(c => c.Denomination).Contains((uint)unitSettings.ReplenishStopDenomination))
                {
                    throw new Exception("Replenishment denomination is unsupported");
                }
            }

            //keep only available notes in each cash unit
            var newCashUnits = new List<CashUnit>();
            for (var i = 0; i < notes.Length; i++)
            {
                var unit = notes[i];
                // Units with null Currencies are kept as they are.
                if (unit.Currencies != null)
                {
                    // Currencies whose NoteID is not among availableNotes are dropped from the
                    // unit.
                    List<Currency> currencies = unit.Currencies.Where(c => availableNotes.Select(nn => nn.NoteID).Contains(c.NoteID)).ToList();
                    unit.Currencies = currencies.ToArray();
                }
                newCashUnits.Add(unit);
            }
            notes = newCashUnits.ToArray();

            // In async mode sender is null, so the method returns without waiting.
            var sender = blAsync ? null : new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.SetDeviceCashUnits))
            {
                // The flag is only added once, so later calls keep the blAsync value from the
                // first call.
                syncFlags.Add(CommandType.SetDeviceCashUnits, blAsync);
            }

            unitSettings.ReadSettings();
            usErrorCode = 0;
            ExecuteSetConfiguration(CommandType.SetDeviceCashUnits, notes, sender);
            if (sender != null)
            {
                // There is no timeout, so this waits until the event is signalled.
                sender.WaitOne();
            }
        }
    }
}
