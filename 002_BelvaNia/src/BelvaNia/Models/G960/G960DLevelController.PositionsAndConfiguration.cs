/*
 * Translates between this controller's cash-unit, currency and denomination values and the byte
 * codes the device protocol uses, and builds the device's configuration commands. The Initialize
 * methods fill the position arrays, the currency and denomination lookup maps and the list of
 * transactionless command names. ExecuteSetConfiguration uses the note list and lookups to build
 * an FP command, one CP per cassette and one CR command. It queues the three kinds together as one
 * entry for another part of the controller to run. GetErrorCode decodes a device reply into an
 * error string and also updates usErrorCode.
 */
using DLib;
using BelvaNia.ModelEnums.G960DL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace BelvaNia.Models.G960
{
	internal partial class G960DLevelController : DeviceControllerDLevelBase
	{
		#region Cập nhật Error Code

		/// <summary>
		/// -----------------------------------------------------------------------------
		/// Characters 1-2 Identifies sub-system of the last error that has occurred:
		/// Characters 3-4 Error Type
		///  FF No Error
		///  D0 Scanner
		///  CN General
		///  EX Exit Shutter
		///  PT Transport
		///  DP Device Pack
		///  AP Accept Pack
		///  RN Reject Notes
		///  RP Reject pack
		///  DC Device Communication
		///  PM Printer Module
		///  BC Change Box
		///  MR Media Recovery
		///  UC Upper Cartridge
		/// </summary>
		private string GetErrorCode(DParameter f0)
		{
			// Stays empty unless the reply's status element is "E", so callers get "" both for
			// success and for a missing or empty parameter.
			string strError = string.Empty;

			// When f0 or its Elements is null, usErrorCode is left untouched rather than cleared.
			if (f0 != null)
				if (f0.Elements != null)
				{
					object status = f0.Elements[1].Value;
					if (status.Equals("E"))
					{
						// Element 4 holds four bytes: two ASCII sub-system characters followed by
						// a two-byte error type.
						byte[] errorCode = f0.Elements[4].Value as byte[];
						// Each of bytes 2 and 3 is formatted as two uppercase hex digits; e.g.
						// bytes 'P','T',0x01,0x2A give "PT012A".
						strError = string.Format("{0}{1:X2}{2:X2}",
							Encoding.ASCII.GetString(errorCode, 0, 2),
							errorCode[2],
							errorCode[3]);
						// Packs the same two bytes big-endian, so the example above sets
						// usErrorCode to 0x012A.
						usErrorCode = (ushort)((errorCode[2] << 8) | errorCode[3]);
					}
					else
						usErrorCode = 0x0000;
				}

			return strError;
		}

		#endregion Cập nhật Error Code

		#region Lấy giá trị

		/// <summary>
		/// Matches the feeding position to a cash unit by enum name and returns the byte value of
		/// the position, or of None when the name has no CashUnitPosition counterpart or that unit
		/// is not in presentUnits.
		/// </summary>
		private byte GetFeedingPosition(FeedingPosition pos)
		{
			CashUnitPosition pp = CashUnitPosition.None;
			if (!Enum.TryParse<CashUnitPosition>(pos.ToString(), out pp) || !presentUnits.Contains(pp))
				pos = FeedingPosition.None;

			return (byte)pos;
		}

		/// <summary>
		/// Same rule as GetFeedingPosition, for storing positions.
		/// </summary>
		private byte GetStoringPosition(StoringPosition pos)
		{
			CashUnitPosition pp = CashUnitPosition.None;
			if (!Enum.TryParse<CashUnitPosition>(pos.ToString(), out pp) || !presentUnits.Contains(pp))
				pos = StoringPosition.None;

			return (byte)pos;
		}

		#endregion Lấy giá trị

		/// <summary>
		/// Fills unitPositions and acceptedDestinations with thirteen entries each, in the same
		/// order, so one index refers to the same cassette, reject or collection unit in both
		/// arrays.
		/// </summary>
		private void InitializePositions()
		{
			List<CashUnitPosition> listUP = new List<CashUnitPosition>()
			{
				CashUnitPosition.Cassette1,
				CashUnitPosition.Cassette2,
				CashUnitPosition.Cassette3,
				CashUnitPosition.Cassette4,
				CashUnitPosition.Cassette5,
				CashUnitPosition.Cassette6,
				CashUnitPosition.Cassette7,
				CashUnitPosition.Cassette8,
				CashUnitPosition.CassetteA,
				CashUnitPosition.RejectA,
				CashUnitPosition.RejectB,
				CashUnitPosition.RejectC,
				CashUnitPosition.Collection,
			};
			unitPositions = listUP.ToArray();

			List<NoteLocation> listNL = new List<NoteLocation>()
			{
				NoteLocation.Cassette1,
				NoteLocation.Cassette2,
				NoteLocation.Cassette3,
				NoteLocation.Cassette4,
				NoteLocation.Cassette5,
				NoteLocation.Cassette6,
				NoteLocation.Cassette7,
				NoteLocation.Cassette8,
				NoteLocation.CassetteA,
				NoteLocation.RejectA,
				NoteLocation.RejectB,
				NoteLocation.RejectC,
				NoteLocation.Collection
			};
			acceptedDestinations = listNL.ToArray();
		}

		/// <summary>
		/// Fills paired forward and reverse lookups for currency codes and denominations; call it
		/// once, since adding an existing key again to a dictionary throws.
		/// </summary>
		private void InitializeCurrencyMaps()
		{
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

			// The reverse map is built from the forward one, so every numeric code above has to
			// stay unique or this Add throws.
			foreach (KeyValuePair<string, byte> item in listCurrencyToCode)
			{
				listCodeToCurrency.Add(item.Value, item.Key);
			}

			// Keys are floats, so a lookup only matches a denomination equal to the stored float;
			// fractional values such as 0.1 are kept as their nearest float.
			listDenominationToCode.Add((float)1, 1);
			listDenominationToCode.Add((float)2, 2);
			listDenominationToCode.Add((float)5, 3);
			listDenominationToCode.Add((float)10, 4);
			listDenominationToCode.Add((float)20, 5);
			listDenominationToCode.Add((float)50, 6);
			listDenominationToCode.Add((float)100, 7);
			listDenominationToCode.Add((float)200, 8);
			listDenominationToCode.Add((float)500, 9);
			listDenominationToCode.Add((float)1000, 10);
			listDenominationToCode.Add((float)2000, 11);
			listDenominationToCode.Add((float)5000, 12);
			listDenominationToCode.Add((float)10000, 13);
			listDenominationToCode.Add((float)20000, 14);
			listDenominationToCode.Add((float)50000, 15);
			listDenominationToCode.Add((float)100000, 16);
			listDenominationToCode.Add((float)200000, 17);
			listDenominationToCode.Add((float)500000, 18);
			listDenominationToCode.Add((float)1000000, 19);
			listDenominationToCode.Add((float)2000000, 20);
			listDenominationToCode.Add((float)5000000, 21);
			listDenominationToCode.Add((float)10000000, 22);
			listDenominationToCode.Add((float)20000000, 23);
			listDenominationToCode.Add((float)50000000, 24);
			listDenominationToCode.Add((float)100000000, 25);
			listDenominationToCode.Add((float)0.1, 26);
			listDenominationToCode.Add((float)0.2, 27);
			listDenominationToCode.Add((float)0.5, 28);
			// Computed as 25f / 100, which is 0.25.
			listDenominationToCode.Add((float)25 / 100, 29);
			listDenominationToCode.Add((float)3, 30);
			listDenominationToCode.Add((float)25, 31);
			listDenominationToCode.Add((float)250, 32);
			listDenominationToCode.Add((float)2500, 33);
			listDenominationToCode.Add((float)25000, 34);
			listDenominationToCode.Add((float)250000, 35);
			listDenominationToCode.Add((float)2500000, 36);
			listDenominationToCode.Add((float)25000000, 37);
			listDenominationToCode.Add((float)300000, 38);

			// As with currencies, each denomination code must be unique for the reverse map.
			foreach (KeyValuePair<float, byte> item in listDenominationToCode)
			{
				listCodeToDenomination.Add(item.Value, item.Key);
			}
		}

		/// <summary>
		/// Keeps the four command names HT, ST, NS and SY as strings, so they are compared by name.
		/// </summary>
		private void InitializeTransactionlessComands()
		{
			transactionlessCommands = new List<string>();
			transactionlessCommands.Add(KnownCommands.HT.ToString());
			transactionlessCommands.Add(KnownCommands.ST.ToString());
			transactionlessCommands.Add(KnownCommands.NS.ToString());
			transactionlessCommands.Add(KnownCommands.SY.ToString());
		}

		/// <summary>
		/// Builds the full set of configuration commands for the given cash units and queues them
		/// as one CommandExecutionEntry of the given type, in the order FP, one CP per cassette,
		/// then CR.
		/// </summary>
		private void ExecuteSetConfiguration(CommandType type, CashUnit[] cus, AutoResetEvent are = null)
		{
			List<CommandQueueEntry> list = new List<CommandQueueEntry>();

			//Generate FP
			DCommand fp = dLevel.CreateCommand(KnownCommands.FP.ToString(), false);
			DParameter f2 = fp.requestParams["A1"];
			// FillParameterA1 takes the parameter by ref and may replace it, so the result is
			// written back into requestParams.
			FillParameterA1(ref f2);
			fp.requestParams["A1"] = f2;

			DParameter f4 = fp.requestParams["B0"];
			// B0 is rebuilt from scratch; each new element gets key Count + 1, numbering them 1,
			// 2, 3 in order.
			f4.Elements.Clear();

			Element e = new Element((uint)(f4.Elements.Count + 1), "Reserved", DataType.NumericText, 1, null, null);
			f4.Elements.Add(e.Number, e);

			e = new Element((uint)(f4.Elements.Count + 1), "Num denoms", DataType.NumericText, 1, null, null);
			// The count includes the two fixed entries added after the loop; with three available
			// notes it is 5, with denominations at 3 to 5, BV Check at 6 and Cheque at 7.
			e.Value = Utilities.ReverseNumber((ushort)(availableNotes.Count + 2));
			f4.Elements.Add(e.Number, e);

			for (int i = 0; i < availableNotes.Count; i++)
			{
				e = new Element((uint)(f4.Elements.Count + 1), string.Format("Denom {0}", i + 1), DataType.Opaque, 4, null, null);
				e.Value = GetDenominationCode(availableNotes[i]);
				f4.Elements.Add(e.Number, e);
			}

			// The key and the element number are both computed from Count before Add runs, so they
			// match.
			f4.Elements.Add((uint)(f4.Elements.Count + 1), new Element((uint)(f4.Elements.Count + 1), "BV Check", DataType.Opaque, 4, null, new byte[] { 0x70, 0x07, 0x1F, 0x1F }));
			f4.Elements.Add((uint)(f4.Elements.Count + 1), new Element((uint)(f4.Elements.Count + 1), "Cheque", DataType.Opaque, 4, null, new byte[] { 0x00, 0x00, 0x20, 0x01 }));

			fp.requestParams["B0"] = f4;
			// The list is still empty here, so FP takes index 0 and stays ahead of every CP and
			// the CR.
			list.Insert(0, new CommandQueueEntry(KnownCommands.FP, fp, false));

			//Generate CP
			foreach (CashUnit item in cus)
			{
				CashUnitPosition cup = item.Position;
				// This relies on enum order: only positions declared from Cassette1 through
				// CassetteA get a CP, and reject and collection units are skipped.
				if (CashUnitPosition.Cassette1 <= cup && cup <= CashUnitPosition.CassetteA)
				{
					DCommand cp = dLevel.CreateCommand(KnownCommands.CP.ToString(), false);
					DParameter f14 = cp.requestParams["B1"];
					// Maps by enum name and throws if CurrencyCassettePosition has no member with
					// the same name.
					CurrencyCassettePosition ccp = (CurrencyCassettePosition)Enum.Parse(typeof(CurrencyCassettePosition), item.Position.ToString());
					f14.Elements[1].Value = (byte)ccp;
					// Elements 2 and 3 are fixed at 0x03 and 0x00 for every cassette.
					f14.Elements[2].Value = (byte)0x03;
					f14.Elements[3].Value = (byte)0x00;
					f14.Elements[4].Value = (ushort)item.Count;
					f14.Elements[5].Value = (byte)item.Status;

					Currency[] currentAvailableNotes = availableNotes.ToArray();

					// Denominations come from the unit's single currency, filtered by code and
					// also by value when non-zero; otherwise from its Currencies array if
					// non-empty; otherwise from every available note. E.g. a unit with "EUR" and
					// denomination 0 gets every available EUR note.
					if (!string.IsNullOrWhiteSpace(item.Currency.CurrencyCode))
					{
						currentAvailableNotes = currentAvailableNotes.Where(a => a.CurrencyCode.Equals(item.Currency.CurrencyCode)).ToArray();
						if (item.Currency.Denomination != 0)
						{
							currentAvailableNotes = currentAvailableNotes.Where(a => a.Denomination.Equals(item.Currency.Denomination)).ToArray();
						}
					}
					else
					{
						if (item.Currencies != null && item.Currencies.Length > 0)
						{
							currentAvailableNotes = item.Currencies;
						}
					}

					int c = currentAvailableNotes.Length;
					// Element 6 holds the denomination count, and the list itself starts at
					// element 7.
					f14.Elements[6].Value = Utilities.ReverseNumber((ushort)c);
					for (int i = 0; i < c; i++)
					{
						e = new Element((uint)(7 + i), string.Format("Denom {0}", i + 1), DataType.Opaque, 4, null, null);
						e.Value = GetDenominationCode(currentAvailableNotes[i]);
						f14.Elements.Add(e.Number, e);
					}

					cp.requestParams["B1"] = f14;
					list.Add(new CommandQueueEntry(KnownCommands.CP, cp, false));
				}
			}

			//Generate CR
			DCommand cr = dLevel.CreateCommand(KnownCommands.CR.ToString(), false);
			// Each unit sets a flag element and a count element 20 positions higher. Cassettes use
			// 1 to 9, rejects use 13 to 15 and collection uses 19. Positions not passed in keep
			// the values CreateCommand gave them.
			DParameter f16 = cr.requestParams["A6"];

			foreach (CashUnit item in cus)
			{
				// If the same position appears twice, the later unit's count overwrites the
				// earlier one.
				switch (item.Position)
				{
					case CashUnitPosition.Cassette1:
						f16.Elements[1].Value = (byte)1;
						f16.Elements[21].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette2:
						f16.Elements[2].Value = (byte)1;
						f16.Elements[22].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette3:
						f16.Elements[3].Value = (byte)1;
						f16.Elements[23].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette4:
						f16.Elements[4].Value = (byte)1;
						f16.Elements[24].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette5:
						f16.Elements[5].Value = (byte)1;
						f16.Elements[25].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette6:
						f16.Elements[6].Value = (byte)1;
						f16.Elements[26].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette7:
						f16.Elements[7].Value = (byte)1;
						f16.Elements[27].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Cassette8:
						f16.Elements[8].Value = (byte)1;
						f16.Elements[28].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.CassetteA:
						f16.Elements[9].Value = (byte)1;
						f16.Elements[29].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.RejectA:
						f16.Elements[13].Value = (byte)1;
						f16.Elements[33].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.RejectB:
						f16.Elements[14].Value = (byte)1;
						f16.Elements[34].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.RejectC:
						f16.Elements[15].Value = (byte)1;
						f16.Elements[35].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;

					case CashUnitPosition.Collection:
						f16.Elements[19].Value = (byte)1;
						f16.Elements[39].Value = Utilities.ReverseNumber((ushort)item.Count);
						break;
				}
			}

			cr.requestParams["A6"] = f16;

			list.Add(new CommandQueueEntry(KnownCommands.CR, cr, false));

			// Recorded as applied as soon as the commands are queued, before the device has run
			// them.
			appliedCashUnits = cus;

			//Chốt hạ:
			lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(type, list, are));
			// Set after the entry is in the queue, so whoever wakes on eventQueueAdded finds it
			// there.
			eventQueueAdded.Set();
		}
	}
}
