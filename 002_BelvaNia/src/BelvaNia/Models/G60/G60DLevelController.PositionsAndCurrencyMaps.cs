/*
 * Builds the lookup tables a G60 controller uses to translate between framework values and device
 * byte codes: storing positions, unit lists, currency and denomination codes, and the names of
 * commands run outside a transaction. GetStoringPosition checks a requested position against the
 * units currently recorded as present and falls back to None. InitializeCurrencyMaps fills forward
 * dictionaries by hand and derives the reverse dictionaries from them, so the two directions stay
 * consistent. Because it uses Dictionary.Add, it must run once on empty maps; a second call throws
 * on the first duplicate key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CX25Lib;
using DLib;
using BelvaNia.ModelEnums.G60;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Gets the code of a storing position if it is a present unit for this model, otherwise the code of None
        /// </summary>
        private Byte GetStoringPosition(StoringPosition pos)
        {
            // The initial value is overwritten by TryParse; the match works only because the
            // StoringPosition and CashUnitPosition members share names, e.g. Stacker2 parses to
            // CashUnitPosition.Stacker2.
            CashUnitPosition t = CashUnitPosition.None;

            // A name with no CashUnitPosition counterpart and a unit absent from presentUnits are
            // both turned into None, so callers get None's code instead of an exception.
            if (!Enum.TryParse(pos.ToString(), out t) || !presentUnits.Contains(t))
                pos = StoringPosition.None;

            // The byte is the StoringPosition's underlying value, not the CashUnitPosition's; the
            // two enums are linked only by member name.
            return (byte)pos;
        }

        private void InitializePositions()
        {
            // Seven units: four stackers, two cassettes and the cash box.
            List<CashUnitPosition> validUnits = new List<CashUnitPosition>
            {CashUnitPosition.Stacker1,CashUnitPosition.Stacker2, CashUnitPosition.Stacker3, CashUnitPosition.Stacker4,
                CashUnitPosition.Cassette1,CashUnitPosition.Cassette2,CashUnitPosition.CashBox};

            unitPositions = validUnits.ToArray();

            // Unlike unitPositions, this list leaves out the two cassettes and holds only the
            // stackers and the cash box.
            List<NoteLocation> validLocations = new List<NoteLocation>
            {NoteLocation.Stacker1,NoteLocation.Stacker2, NoteLocation.Stacker3, NoteLocation.Stacker4, NoteLocation.CashBox};

            acceptedDestinations = validLocations.ToArray();
        }

        private void InitializeCurrencyMaps()
        {
            // Codes are fixed per currency and not contiguous, e.g. 31 to 35 and 63 to 67 are
            // unused, so a code cannot be derived from a currency's position in this list.
            listCurrencyToCode.Add("EUR", 1);
            listCurrencyToCode.Add("USD", 2);
            listCurrencyToCode.Add("CNY", 3);
            listCurrencyToCode.Add("HKD", 4);
            listCurrencyToCode.Add("SGD", 5);
            listCurrencyToCode.Add("CHF", 6);
            listCurrencyToCode.Add("MYR", 7);
            listCurrencyToCode.Add("THB", 8);
            listCurrencyToCode.Add("TWD", 9);
            listCurrencyToCode.Add("IDR", 10);
            listCurrencyToCode.Add("GBP", 11);
            listCurrencyToCode.Add("JOD", 12);
            listCurrencyToCode.Add("JPY", 13);
            listCurrencyToCode.Add("EGP", 14);
            listCurrencyToCode.Add("RUB", 15);
            listCurrencyToCode.Add("TRL", 16);
            listCurrencyToCode.Add("PLN", 17);
            listCurrencyToCode.Add("SAR", 18);
            listCurrencyToCode.Add("ZAR", 19);
            listCurrencyToCode.Add("MXN", 20);
            listCurrencyToCode.Add("AUD", 21);
            listCurrencyToCode.Add("NZD", 22);
            listCurrencyToCode.Add("CZK", 23);
            listCurrencyToCode.Add("CAD", 24);
            listCurrencyToCode.Add("QAR", 25);
            listCurrencyToCode.Add("KWD", 26);
            listCurrencyToCode.Add("OMR", 27);
            listCurrencyToCode.Add("PHP", 28);
            listCurrencyToCode.Add("IRR", 29);
            listCurrencyToCode.Add("AED", 30);
            listCurrencyToCode.Add("NOK", 36);
            listCurrencyToCode.Add("CLP", 37);
            listCurrencyToCode.Add("EEK", 38);
            listCurrencyToCode.Add("INR", 39);
            listCurrencyToCode.Add("MOP", 40);
            listCurrencyToCode.Add("MAD", 41);
            listCurrencyToCode.Add("TND", 42);
            listCurrencyToCode.Add("BND", 43);
            listCurrencyToCode.Add("PEI", 44);
            listCurrencyToCode.Add("VEB", 45);
            listCurrencyToCode.Add("COP", 46);
            listCurrencyToCode.Add("KRW", 47);
            listCurrencyToCode.Add("RON", 48);
            listCurrencyToCode.Add("HBD", 49);
            listCurrencyToCode.Add("DKK", 50);
            listCurrencyToCode.Add("SEK", 51);
            listCurrencyToCode.Add("PKR", 52);
            listCurrencyToCode.Add("HRD", 53);
            listCurrencyToCode.Add("HUF", 54);
            listCurrencyToCode.Add("VND", 55);
            listCurrencyToCode.Add("BRL", 56);
            listCurrencyToCode.Add("NGN", 57);
            listCurrencyToCode.Add("UAH", 58);
            listCurrencyToCode.Add("KES", 59);
            listCurrencyToCode.Add("LKR", 60);
            listCurrencyToCode.Add("ISK", 61);
            listCurrencyToCode.Add("GHC", 62);
            listCurrencyToCode.Add("LTL", 68);
            listCurrencyToCode.Add("ZMK", 69);
            listCurrencyToCode.Add("BNG", 70);
            listCurrencyToCode.Add("ARS", 71);
            listCurrencyToCode.Add("LVL", 72);
            listCurrencyToCode.Add("ETB", 76);
            listCurrencyToCode.Add("CRC", 94);
            listCurrencyToCode.Add("LAK", 97);
            listCurrencyToCode.Add("LBP", 156);
            listCurrencyToCode.Add("GGP", 163);
            listCurrencyToCode.Add("ILS", 170);
            listCurrencyToCode.Add("DDK2", 173);
            listCurrencyToCode.Add("IMP", 174);
            listCurrencyToCode.Add("JEP", 175);

            // The reverse map relies on every code being unique; a repeated value here would make
            // this Add throw. For example, code 175 maps back to "JEP".
            foreach (var kvp in listCurrencyToCode)
            {
                listCodeToCurrency.Add(kvp.Value, kvp.Key);
            }

            // Keys are floats, so a lookup matches only a value exactly equal to the stored float;
            // an amount reached by arithmetic, such as 0.3f - 0.2f, may miss the 0.1f entry.
            listDenominationToCode.Add(1f, 1);
            listDenominationToCode.Add(2f, 2);
            listDenominationToCode.Add(5f, 3);
            listDenominationToCode.Add(10f, 4);
            listDenominationToCode.Add(20f, 5);
            listDenominationToCode.Add(50f, 6);
            listDenominationToCode.Add(100f, 7);
            listDenominationToCode.Add(200f, 8);
            listDenominationToCode.Add(500f, 9);
            listDenominationToCode.Add(1000f, 10);
            listDenominationToCode.Add(2000f, 11);
            listDenominationToCode.Add(5000f, 12);
            listDenominationToCode.Add(10000f, 13);
            listDenominationToCode.Add(20000f, 14);
            listDenominationToCode.Add(50000f, 15);
            listDenominationToCode.Add(100000f, 16);
            listDenominationToCode.Add(200000f, 17);
            listDenominationToCode.Add(500000f, 18);
            listDenominationToCode.Add(1000000f, 19);
            listDenominationToCode.Add(2000000f, 20);
            listDenominationToCode.Add(5000000f, 21);
            listDenominationToCode.Add(10000000f, 22);
            listDenominationToCode.Add(20000000f, 23);
            listDenominationToCode.Add(50000000f, 24);
            listDenominationToCode.Add(100000000f, 25);
            // From code 26 onward the values are out of numeric order (0.25f follows 0.5f, 300000f
            // comes last), so code order does not follow face value.
            listDenominationToCode.Add(0.1f, 26);
            listDenominationToCode.Add(0.2f, 27);
            listDenominationToCode.Add(0.5f, 28);
            listDenominationToCode.Add(0.25f, 29);
            listDenominationToCode.Add(3.0f, 30);
            listDenominationToCode.Add(25.0f, 31);
            listDenominationToCode.Add(250.0f, 32);
            listDenominationToCode.Add(2500.0f, 33);
            listDenominationToCode.Add(25000.0f, 34);
            listDenominationToCode.Add(250000.0f, 35);
            listDenominationToCode.Add(2500000.0f, 36);
            listDenominationToCode.Add(25000000.0f, 37);
            listDenominationToCode.Add(300000.0f, 38);

            // Builds the code-to-value direction, e.g. code 29 gives back 0.25f.
            foreach (var kvp in listDenominationToCode)
            {
                listCodeToDenomination.Add(kvp.Value, kvp.Key);
            }
        }

        private void InitializeTransactionlessComands()
        {
            // A fresh list is created on each call, so unlike the currency maps this method can
            // run again without duplicate-key failures.
            transactionlessCommands = new List<string>();
            // Commands are stored by enum name text, so any check against this list compares
            // strings such as "HT", not enum values.
            transactionlessCommands.Add(KnownCommands.HT.ToString());

            transactionlessCommands.Add(KnownCommands.ST.ToString());

            transactionlessCommands.Add(KnownCommands.SY.ToString());
        }
    }
}
