/*
 * Turns raw device replies into note images, per-note transport records, currency values and
 * counter lists for the controller. Image blocks arrive as chunks that are joined and parsed
 * according to unitSettings.RetrieveNotePicture. Single-note transport data is parsed into a
 * ProcessedNote, which may then be raised as an event. Summary parameters fill caller-owned lists
 * passed by ref. Currency for a note comes from denomination-code lookup tables, or from the
 * configured cash unit at the feed location when the note was not validated. Counter arrays are
 * mapped by position onto availableNotes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using DLib;
using BelvaNia.ModelEnums;
using BelvaNia.ModelEnums.GSR50;
using Timer = System.Timers.Timer;
using NoteError = BelvaNia.Note.NoteError;
using NoteErrorType = BelvaNia.Note.NoteErrorType;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Callers pass the reply as a list of chunks; every mode except EnhanceRaw first joins
        /// them into one array whose first four bytes hold the payload length. The output is
        /// appended to imgs, so existing entries are kept.
        /// </summary>
        private void ExtractNoteImages(List<byte[]> source, ref List<byte[]> imgs)
        {
            byte[] data = source.SelectMany(b => b).ToArray();
            byte[] sizeInfo = new byte[4];
            Buffer.BlockCopy(data, 0, sizeInfo, 0, 4);
            // Reversing the four header bytes before BitConverter.ToInt32 reads the length as
            // big-endian on a little-endian host.
            Array.Reverse(sizeInfo);
            switch ((RetrieveNotePicture)unitSettings.RetrieveNotePicture)
            {
                case RetrieveNotePicture.BMP:
                    // Integer division turns the byte length into a record count. For example,
                    // 82904 gives 2 records, a remainder is dropped, and a length under 41452
                    // gives 0, which skips parsing.
                    int quantity = BitConverter.ToInt32(sizeInfo, 0) / 41452;
                    {
                        if (quantity > 0)
                        {
                            // Records are read from offset 4, just past the length header. Each
                            // record adds two entries, front then back, so imgs stays in
                            // front/back pairs.
                            foreach (NoteImageBMP ni in Utilities.BytesToStructureArray<NoteImageBMP>(data, 4, quantity).ToArray())
                            {
                                imgs.Add(ni.FrontImage);
                                imgs.Add(ni.BackImage);
                            }
                        }
                    }
                    break;
                case RetrieveNotePicture.RAW:
                    // Same count rule as BMP but with a 24720-byte divisor. For example, 49440
                    // yields 2 RAW records.
                    int quantity1 = BitConverter.ToInt32(sizeInfo, 0) / 24720;
                    {
                        if (quantity1 > 0)
                        {
                            foreach (NoteImageRAW ni in Utilities.BytesToStructureArray<NoteImageRAW>(data, 4, quantity1))
                            {
                                // Only records with ImageType 4 are converted. Other records add
                                // nothing, so imgs may hold fewer entries than records.
                                if (ni.ImageType == 4)
                                {
                                    Bitmap image = new Bitmap((int)ni.Width, (int)ni.Height, PixelFormat.Format8bppIndexed);
                                    BitmapData bmpData = image.LockBits(new Rectangle(0, 0, (int)ni.Width, (int)ni.Height), ImageLockMode.WriteOnly, image.PixelFormat);
                                    // Pixels are copied one row at a time because the bitmap's
                                    // Stride can be wider than Width (GDI+ pads rows to four-byte
                                    // multiples). A single bulk copy would skew every row after
                                    // the first.
                                    for (int row = 0; row < (int)ni.Height; row++)
                                    {
                                        Marshal.Copy(ni.ImageData, row * (int)ni.Width, IntPtr.Add(bmpData.Scan0, row * bmpData.Stride), (int)ni.Width);
                                    }
                                    image.UnlockBits(bmpData);
                                    
                                    // Image.Palette returns a copy, so the entries are edited on
                                    // that copy and assigned back on the next lines. Mapping index
                                    // i to RGB(i,i,i) makes each byte value display as the
                                    // matching gray level.
                                    ColorPalette grayPalette = image.Palette;
                                    for (int i = 0; i < 256; i++)
                                    {
                                        grayPalette.Entries[i] = Color.FromArgb(i, i, i);
                                    }
                                    image.Palette = grayPalette;

                                    // The bitmap is re-encoded as a BMP file in memory, so callers
                                    // get the same byte format as in BMP mode.
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        image.Save(ms, ImageFormat.Bmp);
                                        imgs.Add(ms.ToArray());
                                    }
                                }
                            }
                        }
                    }
                    break;
                case RetrieveNotePicture.EnhanceRaw:
                    // EnhanceRaw does not parse anything. Each original chunk is saved as-is into
                    // the directory from CreateVerifySDTree, and imgs is left unchanged.
                    if (source != null && source.Count > 0)
                    {
                        string fp = CreateVerifySDTree();
                        try
                        {
                            Directory.CreateDirectory(fp);
                            int i = 0;
                            foreach (byte[] b in source)
                            {
                                // Files are numbered from 0001 in chunk order, for example
                                // 0001.dat, 0002.dat. The D4 format pads to four digits only, so a
                                // 10000th chunk gets a five-digit name.
                                File.WriteAllBytes(Path.Combine(fp, string.Format("{0:D4}.dat", ++i)), b);
                            }
                        }
                        catch
                        { }
                    }
                    break;
            }
            // bvInfo is cleared after every extraction, whatever the image mode.
            if (bvInfo != null) bvInfo = null;
        }

        /// <summary>
        /// The note is always replaced, never merged. On success it comes from the parsed record;
        /// on any exception, including one from a NoteProcessed event handler, it is overwritten
        /// with the fallback in the catch block.
        /// </summary>
        private void ExtractNoteTransportation(DParameter fT, ref ProcessedNote note)
        {
            try
            {
                // blSupportingThicknessInfo selects which record layout the device sends. FT has
                // no length or thickness fields, so Lengths and Thicknesses stay null.
                if (!blSupportingThicknessInfo)
                {
                    FT ft = Utilities.BytesToStructure<FT>(fT.ToBytes(), 0);
                    Currency cur = ExtractNoteCurrency(ft);
                    note = new ProcessedNote()
                    {
                        Source = (NoteLocation)ft.FeedingLocation,
                        Destination = (NoteLocation)ft.Destination,
                        Category = (ProcessedNoteCategory)ft.NoteCategory,
                        Direction = (NoteDirection)ft.Orientation,
                        Currency = cur.CurrencyCode,
                        Denomination = (float)cur.Denomination,
                        SerialNumber = Encoding.ASCII.GetString(ft.SerialNumber),
                        Lengths = null,
                        Thicknesses = null
                    };
                }
                else
                {
                    FT2 ft = Utilities.BytesToStructure<FT2>(fT.ToBytes(), 0);
                    Currency cur = ExtractNoteCurrency(ft);
                    // The three thickness readings pass through Utilities.ReverseNumber like the
                    // other multi-byte fields and are kept in sensor order 1 to 3.
                    List<ushort> thicknesses = new List<ushort>() {
                        Utilities.ReverseNumber(ft.Thickness1),
                        Utilities.ReverseNumber(ft.Thickness2),
                        Utilities.ReverseNumber(ft.Thickness3)
                    };
                    note = new ProcessedNote()
                    {
                        Source = (NoteLocation)ft.FeedingLocation,
                        Destination = (NoteLocation)ft.Destination,
                        Category = (ProcessedNoteCategory)ft.NoteCategory,
                        Direction = (NoteDirection)ft.Orientation,
                        Currency = cur.CurrencyCode,
                        Denomination = (float)cur.Denomination,
                        SerialNumber = Encoding.ASCII.GetString(ft.SerialNumber),
                        Lengths = new List<ushort>() {
                            Utilities.ReverseNumber(ft.LengthBRU),
                            Utilities.ReverseNumber(ft.LengthBV)
                        }.ToArray(),
                        Thicknesses = thicknesses.ToArray()
                    };
                    // Thickness revalidation runs only when both conditions hold and the FT2
                    // layout is in use. It receives the fully built note.
                    if (unitSettings.ValidationMode == ValidationMode.Real
                        && unitSettings.RevalidateThicknessErrors)
                    {
                        ProcessNoteThickness(note);
                    }
                }
                // Notes seen while the DispenseCash flag is set in executingCommand are parsed
                // into note but not reported as NoteProcessed events.
                if ((executingCommand & CommandType.DispenseCash) == 0)
                {
                // A note sent to ExitSlot is reported with a Rejection error. Any other
                // destination is reported with ErrorType None.
                InvokeNoteProcessedEvent(new NoteProcessedEventArgs(new Note()
                {
                    Category = AssignCategory(note.Category),
                    Currency = note.Currency,
                    Denomination = note.Denomination,
                    Source = AssignPosition(note.Source),
                    Destination = AssignPosition(note.Destination),
                    CurrencyType = ControllerDeviceType.Bill,
                    Error = (note.Destination == NoteLocation.ExitSlot
                                ? new NoteError()
                                {
                                    ErrorType = NoteErrorType.Rejection
                                }
                                : new NoteError()
                                {
                                    ErrorType = NoteErrorType.None
                                })
                }));
                }
            }
            catch
            {
                // The fallback routes the note to ExitSlot as NotRecognized with empty currency
                // and zero denomination. Lengths and Thicknesses are not set, so they keep
                // ProcessedNote's defaults. A Service NoteError unit event follows.
                note = new ProcessedNote()
                {
                    Source = NoteLocation.ExitSlot,
                    Destination = NoteLocation.ExitSlot,
                    Category = ProcessedNoteCategory.NotRecognized,
                    Direction = NoteDirection.BackLeft,
                    Currency = string.Empty,
                    Denomination = 0f,
                    SerialNumber = string.Empty
                };
                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.NoteError));
            }
        }

        /// <summary>
        /// Takes object so that both record layouts can share one method. Any type other than FT or
        /// FT2 returns an empty Currency.
        /// </summary>
        private Currency ExtractNoteCurrency(object noteInfo)
        {
            Currency cur = new Currency();
            if (noteInfo.GetType() == typeof(FT))
            {
                FT fT = (FT)noteInfo;
                ProcessedNoteCategory category = (ProcessedNoteCategory)fT.NoteCategory;
                // A note marked NoValidation has no denomination code to read, so its currency is
                // taken from the cash unit configured at its feed location.
                if (category == ProcessedNoteCategory.NoValidation)
                {
                    cur = ExtractNoteCurrencyFromLocation((NoteLocation)fT.FeedingLocation);
                }
                else
                {
                    // Byte 2 of DenominationCode selects the currency and byte 3 the denomination.
                    // A code missing from either table yields an empty string or 0 instead of
                    // throwing.
                    cur.CurrencyCode = (listCodeToCurrency.Keys.Contains(fT.DenominationCode[2]) ? listCodeToCurrency[fT.DenominationCode[2]] : string.Empty);
                    cur.Denomination = (listCodeToDenomination.Keys.Contains(fT.DenominationCode[3]) ? listCodeToDenomination[fT.DenominationCode[3]] : 0f);
                }
            }
            else if (noteInfo.GetType() == typeof(FT2))
            {
                FT2 fT = (FT2)noteInfo;
                ProcessedNoteCategory category = (ProcessedNoteCategory)fT.NoteCategory;
                if (category == ProcessedNoteCategory.NoValidation)
                {
                    cur = ExtractNoteCurrencyFromLocation((NoteLocation)fT.FeedingLocation);
                }
                else
                {
                    cur.CurrencyCode = (listCodeToCurrency.Keys.Contains(fT.DenominationCode[2]) ? listCodeToCurrency[fT.DenominationCode[2]] : string.Empty);
                    cur.Denomination = (listCodeToDenomination.Keys.Contains(fT.DenominationCode[3]) ? listCodeToDenomination[fT.DenominationCode[3]] : 0f);
                }
            }
            return cur;
        }

        /// <summary>
        /// If the location has no case here, or the matching position is not in presentUnits, cs
        /// keeps the placeholder unit and its blank Currency values are returned. First throws if
        /// presentUnits lists a position that cashUnits lacks; ExtractNoteTransportation catches
        /// that and uses its fallback note.
        /// </summary>
        private Currency ExtractNoteCurrencyFromLocation(NoteLocation location)
        {
            Currency cur = new Currency();
            CashUnit cs = new CashUnit() { Currency = new Currency() } ;
            switch (location)
            {
                case NoteLocation.DRM1Front:
                    if (presentUnits.Contains(CashUnitPosition.Stacker1F))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Stacker1F);
                    break;
                case NoteLocation.DRM1Rear:
                    if (presentUnits.Contains(CashUnitPosition.Stacker1R))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Stacker1R);
                    break;
                case NoteLocation.DRM2Front:
                    if (presentUnits.Contains(CashUnitPosition.Stacker2F))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Stacker2F);
                    break;
                case NoteLocation.DRM2Rear:
                    if (presentUnits.Contains(CashUnitPosition.Stacker2R))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Stacker2R);
                    break;
                case NoteLocation.DRM3Front:
                    if (presentUnits.Contains(CashUnitPosition.Stacker3F))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Stacker3F);
                    break;
                case NoteLocation.DRM3Rear:
                    if (presentUnits.Contains(CashUnitPosition.Stacker3R))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Stacker3R);
                    break;
                case NoteLocation.Cassette1:
                    if (presentUnits.Contains(CashUnitPosition.Cassette1))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Cassette1);
                    break;
                case NoteLocation.Cassette2:
                    if (presentUnits.Contains(CashUnitPosition.Cassette2))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Cassette2);
                    break;
                case NoteLocation.Cassette3:
                    if (presentUnits.Contains(CashUnitPosition.Cassette3))
                        cs = cashUnits.First(c => c.Position == CashUnitPosition.Cassette3);
                    break;
            }
            cur.CurrencyCode = cs.Currency.CurrencyCode;
            cur.Denomination = cs.Currency.Denomination;
            return cur;
        }

        /// <summary>
        /// The counter parameter is read as 80 ushorts, so shorter data cannot fill the array.
        /// unitSettings.ECB6mode decides which array positions hold the category 2 and category 3
        /// counts. Signature availability is read from positions 68 and 67 in both modes.
        /// </summary>
        private void ExtractInvalidNotes(DParameter totalCounter, ref List<P6SignatureData> p6data, ref List<NoteIDCount> nids)
        {
            ushort[] amounts = Utilities.BytesToStructureArray<ushort>(totalCounter.ToBytes(), 0, 80);
            if (unitSettings.ECB6mode)
            {
                if (amounts[36] > 0)
                {
                    // nids is not cleared first, so the level 2 entry's Notes also contains any
                    // entries the caller already had in the list.
                    nids.Add(new NoteIDCount() { NoteID = 0, Category = NoteCategory.Category2, Count = Utilities.ReverseNumber(amounts[36]) });
                    p6data.Add(new P6SignatureData()
                    {
                        Level = P6SignatureLevel.Level2,
                        SignatureAvailable = amounts[68] > 0,
                        Notes = nids.ToArray()
                    });
                }
                if (amounts[35] > 0)
                {
                    // Level 3 starts from a fresh list. Because nids is ref, the caller's variable
                    // then refers to this list containing only the category 3 entry.
                    nids = new List<NoteIDCount>();
                    nids.Add(new NoteIDCount() { NoteID = 0, Category = NoteCategory.Category3, Count = Utilities.ReverseNumber(amounts[35]) });
                    p6data.Add(new P6SignatureData()
                    {
                        Level = P6SignatureLevel.Level3,
                        SignatureAvailable = amounts[67] > 0,
                        Notes = nids.ToArray()
                    });
                }
            }
            else
            {
                // Non-ECB6 mode uses the same structure as the branch above, but reads the
                // category 2 and category 3 counts from positions 45 and 47.
                if (amounts[45] > 0)
                {
                    nids.Add(new NoteIDCount() { NoteID = 0, Category = NoteCategory.Category2, Count = Utilities.ReverseNumber(amounts[45]) });
                    p6data.Add(new P6SignatureData()
                    {
                        Level = P6SignatureLevel.Level2,
                        SignatureAvailable = amounts[68] > 0,
                        Notes = nids.ToArray()
                    });
                }
                if (amounts[47] > 0)
                {
                    nids = new List<NoteIDCount>();
                    nids.Add(new NoteIDCount() { NoteID = 0, Category = NoteCategory.Category3, Count = Utilities.ReverseNumber(amounts[47]) });
                    p6data.Add(new P6SignatureData()
                    {
                        Level = P6SignatureLevel.Level3,
                        SignatureAvailable = amounts[67] > 0,
                        Notes = nids.ToArray()
                    });
                }
            }
        }

        /// <summary>
        /// Appends to accepted. Counts are matched to denominations purely by index into
        /// availableNotes, so that list must follow the device's denomination order and hold at
        /// least DenomCount entries.
        /// </summary>
        private void ExtractNotesFromGXParameters(DParameter param, ref List<NoteDenominationAmount> accepted)
        {
            GX gx = Utilities.BytesToStructure<GX>(param.ToBytes(), 0);
            if (gx.DenomCount > 0)
            {
                // The per-denomination counts start immediately after the fixed GX header, at
                // offset Marshal.SizeOf(GX).
                ushort[] denomCount = Utilities.BytesToStructureArray<ushort>(param.ToBytes(), Marshal.SizeOf(typeof(GX)), gx.DenomCount);
                for (int i = 0; i < denomCount.Length; i++)
                {
                    // Zero counts are skipped, so accepted has entries only for denominations with
                    // at least one note.
                    if (denomCount[i] > 0) accepted.Add(new NoteDenominationAmount()
                    {
                        CashType = ControllerDeviceType.Bill,
                        Amount = Utilities.ReverseNumber(denomCount[i]),
                        Currency = availableNotes[i].CurrencyCode,
                        Denomination = availableNotes[i].Denomination
                    });
                }
            }
            // Unrecognized notes are added as a single entry with an empty currency and
            // denomination 0.
            if (Utilities.ReverseNumber(gx.UnrecognizedNotes) > 0)
            {
                accepted.Add(new NoteDenominationAmount() { CashType = ControllerDeviceType.Bill, Amount = Utilities.ReverseNumber(gx.UnrecognizedNotes), Currency = "", Denomination = 0 });
            }
        }

        /// <summary>
        /// Works like ExtractNotesFromGXParameters but with the GL layout. Counts are appended to
        /// accepted and mapped by index onto availableNotes.
        /// </summary>
        private void ExtractRemainingNotes(DParameter param, ref List<NoteDenominationAmount> accepted)
        {
            GL gl = Utilities.BytesToStructure<GL>(param.ToBytes(), 0);
            if (gl.DenomCount > 0)
            {
                ushort[] denomCount = Utilities.BytesToStructureArray<ushort>(param.ToBytes(), Marshal.SizeOf(typeof(GL)), gl.DenomCount);
                for (int i = 0; i < denomCount.Length; i++)
                {
                    if (denomCount[i] > 0) accepted.Add(new NoteDenominationAmount()
                    {
                        CashType = ControllerDeviceType.Bill,
                        Amount = Utilities.ReverseNumber(denomCount[i]),
                        Currency = availableNotes[i].CurrencyCode,
                        Denomination = availableNotes[i].Denomination
                    });
                }
            }
            // Unrecognized and non-validated notes are combined into one entry with an empty
            // currency. For example, 3 and 2 give Amount 5. Each count is cast to uint before
            // adding, so the sum is computed in uint.
            if (gl.UnrecognizedNotes != 0 || gl.NonvalidatedNotes != 0)
            {
                accepted.Add(new NoteDenominationAmount() { CashType = ControllerDeviceType.Bill, Amount = (uint)gl.UnrecognizedNotes + (uint)gl.NonvalidatedNotes, Currency = string.Empty, Denomination = 0 });
            }
        }

        /// <summary>
        /// Element 9 of the parameter must be present and non-null. The cast throws if its value is
        /// not a byte array. The decoded sensor entries are appended to sensors.
        /// </summary>
        private void ExtractMediaRemaining(DParameter f0, ref List<SensorInfo> sensors)
        {
            if (f0.Elements != null && f0.Elements.ContainsKey(9) && f0.Elements[9].Value != null)
            {
                sensors.AddRange(unitMaintenance.DecodeMediaRemainsData((byte[])f0.Elements[9].Value));
            }
        }
    }
}
