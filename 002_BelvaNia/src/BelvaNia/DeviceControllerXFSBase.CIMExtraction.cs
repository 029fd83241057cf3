using WFSImplementation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static WFSImplementation.WFSCIM;
using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFS;

namespace BelvaNia
{
    abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        protected void ExtractCIMCashUnits(IntPtr ipCIMCASHINFO, ref List<CashUnit> cUnits)
        {
            if(ipCIMCASHINFO != IntPtr.Zero)
            {
                if(cUnits == null)
                {
                    cUnits = new List<CashUnit>();
                }
                var cashUnits = (WFSCIMCASHINFO)Marshal.PtrToStructure(ipCIMCASHINFO, typeof(WFSCIMCASHINFO));

                foreach(var bUnit in Utilities.PtrToArray<WFSCIMCASHIN>(cashUnits.usCount, cashUnits.lppCashIn))
                {
                    List<NoteIDCount> uNotes = new List<NoteIDCount>();
                    if(bUnit.lpNoteNumberList != IntPtr.Zero)
                    {
                        List<WFSCIMNOTENUMBER> noteNumbers = new List<WFSCIMNOTENUMBER>();
                        var noteNumberList = (WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(bUnit.lpNoteNumberList, typeof(WFSCIMNOTENUMBERLIST));
                        if(noteNumberList.lppNoteNumber != IntPtr.Zero && noteNumberList.usNumOfNoteNumbers > 0)
                        {
                            noteNumbers = Utilities.PtrToArray<WFSCIMNOTENUMBER>(noteNumberList.usNumOfNoteNumbers, noteNumberList.lppNoteNumber).ToList();
                        }
                        foreach(var n in noteNumbers)
                        {
                            uNotes.Add(new NoteIDCount { NoteID = n.usNoteID, Count = n.ulCount });
                        }
                    }
                    foreach(var unit in Utilities.PtrToArray<WFSCIMPHCU>(bUnit.usNumPhysicalCUs, bUnit.lppPhysical))
                    {
                        string position = Marshal.PtrToStringAnsi(unit.lpPhysicalPositionName);
                        var c = cUnits.FirstOrDefault(cu => cu.Position.ToString().Equals(position));

                        if(c.Number != 0)
                        {
                            var uIndex = cUnits.IndexOf(c);

                            c.CashInCount = unit.ulCashInCount;
                            c.HardwareSensors = unit.bHardwareSensors;

                            if(bUnit.fwType != 4 &&
                                bUnit.fwType != 5 &&
                                c.Position != CashUnitPosition.CashBox &&
                                c.Position != CashUnitPosition.CashBox1 &&
                                c.Position != CashUnitPosition.CashBox2 &&
                                c.Position != CashUnitPosition.CashBox3 &&
                                c.Position != CashUnitPosition.Collection &&
                                c.Position != CashUnitPosition.ExceptBox1 &&
                                c.Position != CashUnitPosition.ExceptBox2)
                            {
                                c.Mode = CashUnitMode.Recycle;
                            }
                            else
                            {
                                c.Mode = CashUnitMode.CashIn;
                            }

                            c.Notes = uNotes.Where(n => (n.Count != 0)).ToArray();
                            if(bankNotes != null)
                            {
                                c.Currencies = uNotes.Select(n => new Currency
                                {
                                    NoteID = n.NoteID,
                                    CurrencyCode = bankNotes.Where(b => b.usNoteID == n.NoteID).Count() > 0 ? Encoding.ASCII.GetString(bankNotes.Where(b => b.usNoteID == n.NoteID).First().cCurrencyID) : string.Empty,
                                    Denomination = (uint)(bankNotes.Where(b => b.usNoteID == n.NoteID).Count() > 0 ? (int)bankNotes.Where(b => b.usNoteID == n.NoteID).First().ulValues : 0)
                                }).ToArray();
                            }
                            if(c.Status == CashUnitStatus.Unknown)
                            {
                                c.Status = DecodeUnitStatus(unit.usPStatus);
                            }
                            if(c.Capacity == CashUnitCapacityStatus.Unknown)
                            {
                                c.Capacity = DecodeUnitCapacityStatus(unit.usPStatus);
                            }

                            cUnits[uIndex] = c;
                        }
                        else
                        {
                            CashUnit newUnit = new CashUnit
                            {
                                Currency = new Currency { CurrencyCode = Encoding.ASCII.GetString(bUnit.cCurrencyID).Replace("\0", string.Empty).Trim(), Denomination = bUnit.ulValues },
                                Currencies = uNotes.Select(n => new Currency
                                {
                                    NoteID = n.NoteID,
                                    CurrencyCode = bankNotes != null && bankNotes.Where(b => b.usNoteID == n.NoteID).Count() > 0 ? Encoding.ASCII.GetString(bankNotes.Where(b => b.usNoteID == n.NoteID).First().cCurrencyID) : string.Empty,
                                    Denomination = (uint)(bankNotes != null && bankNotes.Where(b => b.usNoteID == n.NoteID).Count() > 0 ? (int)bankNotes.Where(b => b.usNoteID == n.NoteID).First().ulValues : 0)
                                }).ToArray(),
                                Number = bUnit.usNumber,
                                CashUnitDeviceType = ControllerDeviceType.Bill,
                                Notes = uNotes.ToArray(),
                                Count = unit.ulCount,
                                LowLimitCount = bUnit.ulMinimum,
                                MaximumCount = unit.ulMaximum,
                                InitialCount = unit.ulInitialCount,
                                CashInCount = unit.ulCashInCount,
                                DispensedCount = unit.ulDispensedCount,
                                PresentedCount = unit.ulPresentedCount,
                                RetractedCount = unit.ulRetractedCount,
                                RejectCount = unit.ulRejectCount,
                                Status = DecodeUnitStatus(unit.usPStatus),
                                Capacity = DecodeUnitCapacityStatus(unit.usPStatus),
                                Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), position),
                                UnitID = Encoding.ASCII.GetString(unit.cUnitID).Replace("\0", string.Empty),
                                HardwareSensors = unit.bHardwareSensors,
                                Mode = CashUnitMode.CashIn
                            };

                            cUnits.Add(newUnit);
                        }
                    }
                }
            }
        }

        protected void ExtractCIMCashUnit(IntPtr ipCIMCASHIN, ref List<CashUnit> cUnits)
        {
            if (ipCIMCASHIN != IntPtr.Zero)
            {
                if (cUnits == null)
                {
                    cUnits = new List<CashUnit>();
                }
                var bUnit = (WFSCIMCASHIN)Marshal.PtrToStructure(ipCIMCASHIN, typeof(WFSCIMCASHIN));

                List<NoteIDCount> uNotes = new List<NoteIDCount>();
                if (bUnit.lpNoteNumberList != IntPtr.Zero)
                {
                    List<WFSCIMNOTENUMBER> noteNumbers = new List<WFSCIMNOTENUMBER>();
                    var noteNumberList = (WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(bUnit.lpNoteNumberList, typeof(WFSCIMNOTENUMBERLIST));
                    if (noteNumberList.lppNoteNumber != IntPtr.Zero && noteNumberList.usNumOfNoteNumbers > 0)
                    {
                        noteNumbers = Utilities.PtrToArray<WFSCIMNOTENUMBER>(noteNumberList.usNumOfNoteNumbers, noteNumberList.lppNoteNumber).ToList();
                    }
                    foreach (var n in noteNumbers)
                    {
                        uNotes.Add(new NoteIDCount { NoteID = n.usNoteID, Count = n.ulCount });
                    }
                }
                foreach (var unit in Utilities.PtrToArray<WFSCIMPHCU>(bUnit.usNumPhysicalCUs, bUnit.lppPhysical))
                {
                    string position = Marshal.PtrToStringAnsi(unit.lpPhysicalPositionName);

                    CashUnit newUnit = new CashUnit
                    {
                        Currency = new Currency { CurrencyCode = Encoding.ASCII.GetString(bUnit.cCurrencyID).Replace("\0", string.Empty).Trim(), Denomination = bUnit.ulValues },
                        Currencies = uNotes.Select(n => new Currency
                        {
                            NoteID = n.NoteID,
                            CurrencyCode = bankNotes != null && bankNotes.Where(b => b.usNoteID == n.NoteID).Count() > 0 ? Encoding.ASCII.GetString(bankNotes.Where(b => b.usNoteID == n.NoteID).First().cCurrencyID) : string.Empty,
                            Denomination = (uint)(bankNotes != null && bankNotes.Where(b => b.usNoteID == n.NoteID).Count() > 0 ? (int)bankNotes.Where(b => b.usNoteID == n.NoteID).First().ulValues : 0)
                        }).ToArray(),
                        Number = bUnit.usNumber,
                        CashUnitDeviceType = ControllerDeviceType.Bill,
                        Notes = uNotes.Where(n => (n.Count != 0)).ToArray(),
                        Count = unit.ulCount,
                        LowLimitCount = bUnit.ulMinimum,
                        MaximumCount = unit.ulMaximum,
                        InitialCount = unit.ulInitialCount,
                        CashInCount = unit.ulCashInCount,
                        DispensedCount = unit.ulDispensedCount,
                        PresentedCount = unit.ulPresentedCount,
                        RetractedCount = unit.ulRetractedCount,
                        RejectCount = unit.ulRejectCount,
                        Status = DecodeUnitStatus(unit.usPStatus),
                        Capacity = DecodeUnitCapacityStatus(unit.usPStatus),
                        Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), position),
                        UnitID = Encoding.ASCII.GetString(unit.cUnitID).Replace("\0", string.Empty),
                        HardwareSensors = unit.bHardwareSensors,
                        Mode = CashUnitMode.CashIn
                    };

                    cUnits.Add(newUnit);
                }
            }
        }

        protected WFSCIMCASHINSTATUS ExtractCIMAcceptCashStatus()
        {
            WFSCIMCASHINSTATUS cashInStatus = new WFSCIMCASHINSTATUS { wStatus = 4 };
            uint WFS_INDEFINITE_WAIT = 60000;
            WFSRESULT wfsRes = new WFSRESULT();
            IntPtr ipResult = IntPtr.Zero;
            try
            {
                if (WFSGetInfo(hServiceCIM, 1307, IntPtr.Zero, WFS_INDEFINITE_WAIT, ref ipResult) == 0)
                {
                    if(ipResult != IntPtr.Zero)
                    {
                        wfsRes = (WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSRESULT));
                    }
                    cashInStatus = (WFSCIMCASHINSTATUS)Marshal.PtrToStructure(wfsRes.lpBuffer, typeof(WFSCIMCASHINSTATUS));
                }
            }
            catch { }
            finally
            {
                if (ipResult != IntPtr.Zero)
                {
                    WFSFreeResult(ipResult);
                }
            }


            return cashInStatus;
        }


        protected NoteDenominationAmount[] ExtractCIMAcceptedNotes(IntPtr ipResult)
        {
            List<NoteDenominationAmount> noteDenomnintions = new List<NoteDenominationAmount>();
            if (ipResult != IntPtr.Zero)
            {
                WFSRESULT wfsRes = (WFSRESULT)Marshal.PtrToStructure(ipResult, typeof(WFSRESULT));
                if (wfsRes.lpBuffer != IntPtr.Zero)
                {
                    WFSCIMNOTENUMBERLIST noteNumberList = (WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(wfsRes.lpBuffer, typeof(WFSCIMNOTENUMBERLIST));
                    var noteNumbers = Utilities.PtrToArray<WFSCIMNOTENUMBER>(noteNumberList.usNumOfNoteNumbers, noteNumberList.lppNoteNumber);

                    for (int i = 0; i < noteNumbers.Length; i++)
                    {
                        var note = noteNumbers[i];
                        var n = bankNotes.FirstOrDefault(c => (c.usNoteID == note.usNoteID));
                        if (n.ulValues != 0)
                        {
                            noteDenomnintions.Add(new NoteDenominationAmount { CashType = ControllerDeviceType.Bill, Currency = Encoding.ASCII.GetString(n.cCurrencyID), Denomination = n.ulValues, Amount = note.ulCount });
                        }
                    }
                }
            }

            return noteDenomnintions.ToArray();
        }

        protected Note ExtractCIMNote(IntPtr ipResult)
        {
            Note note = new Note();
            try
            {
                if (ipResult != IntPtr.Zero)
                {
                    var storedNotes = Marshal.PtrToStructure<WFSCIMNOTESTORED>(ipResult);

                    note = new Note
                    {
                        Category = AssignCategory(storedNotes.usCategory),
                        Currency = listCodeToCurrency.ContainsKey((byte)(storedNotes.usNoteID >> 8)) ? listCodeToCurrency[(byte)(storedNotes.usNoteID >> 8)] : string.Empty,
                        Denomination = listCodeToDenomination.ContainsKey((byte)storedNotes.usNoteID) ? listCodeToDenomination[(byte)storedNotes.usNoteID] : 0,
                        CurrencyType = ControllerDeviceType.Bill
                    };
                }
            }
            catch { }
            return note;
        }

        protected string[] ExtractAppDisconnectDetails(IntPtr ipAppDisconnect)
        {
            List<string> details = new List<string>();

            if (ipAppDisconnect != IntPtr.Zero)
            {
                WFSAPPDISC appDisc = (WFSAPPDISC)Marshal.PtrToStructure(ipAppDisconnect, typeof(WFSAPPDISC));

                if (appDisc.lpszLogicalName != IntPtr.Zero)
                {
                    string name = Marshal.PtrToStringAnsi(appDisc.lpszLogicalName);
                    details.Add(name);
                }
                if (appDisc.lpszWorkstationName != IntPtr.Zero)
                {
                    string wName = Marshal.PtrToStringAnsi(appDisc.lpszWorkstationName);
                    details.Add(wName);
                }
                if (appDisc.lpszAppID != IntPtr.Zero)
                {
                    string appID = Marshal.PtrToStringAnsi(appDisc.lpszAppID);
                    details.Add(appID);
                }
            }

            return details.ToArray();
        }

        protected string[] ExtractErrorDetails(IntPtr ipError)
        {
            List<string> details = new List<string>();

            if (ipError != IntPtr.Zero)
            {
                WFSSYSEHARDWAREERROR error = (WFSSYSEHARDWAREERROR)Marshal.PtrToStructure(ipError, typeof(WFSSYSEHARDWAREERROR));

                if (error.lpszLogicalName != IntPtr.Zero)
                {
                    string name = Marshal.PtrToStringAnsi(error.lpszLogicalName);
                    details.Add(name);
                }
                if (error.lpszPhysicalName != IntPtr.Zero)
                {
                    string pName = Marshal.PtrToStringAnsi(error.lpszPhysicalName);
                    details.Add(pName);
                }
                if (error.lpszWorkstationName != IntPtr.Zero)
                {
                    string wName = Marshal.PtrToStringAnsi(error.lpszWorkstationName);
                    details.Add(wName);
                }
                if (error.lpszAppID != IntPtr.Zero)
                {
                    string appID = Marshal.PtrToStringAnsi(error.lpszAppID);
                    details.Add(appID);
                }
                details.Add(string.Format("{0}", (WFS_HW_ERROR_ACTIONS)error.dwAction));

                if (error.dwSize > 0 && error.lpbDescription != IntPtr.Zero)
                {
                    string errorData = Marshal.PtrToStringAnsi(error.lpbDescription);
                    details.AddRange(errorData.Replace(";", string.Empty).Split('\n'));
                    var errorCode = Utilities.ReadProperty(details.ToArray(), "Error code");
                    if (!string.IsNullOrWhiteSpace(errorCode))
                    {
                        errorCode = errorCode.Replace(" ", "");
                        deviceState.Status.HWError = errorCode;
                        ushort eCode = 0;
                        if (errorCode.Length >= 6 && ushort.TryParse(errorCode.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out eCode))
                        {
                            usLastError = eCode;
                        }
                    }

                    var errorCategory = Utilities.ReadProperty(details.ToArray(), "Error category");
                    ushort category;
                    if (!string.IsNullOrWhiteSpace(errorCategory) && ushort.TryParse(errorCategory.Trim(), out category))
                    {
                        deviceState.Status.HWErrorCategory = category;
                    }

                    if (details.Contains("End status"))
                    {
                        deviceState.Status.EndStatus = Utilities.ReadProperty(details.ToArray(), "End status").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                    }

                    try
                    {
                        byte[] io_status = null;
                        byte[] request_status = null;
                        byte[] maint_status = null;
                        byte[] remain_status = null;
                        if (model == SupportedModel.GSR50_SP)
                        {
                            //first line of device specific area is Maintenance information
                            request_status = Utilities.ReadProperty(details.ToArray(), "Maintenance request").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                            //second line is I/O data
                            io_status = Utilities.ReadProperty(details.ToArray(), "I/O Data").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                            //third line is Media remain status
                            remain_status = Utilities.ReadProperty(details.ToArray(), "Media remaining status").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                        }
                        else if(model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                        {
                            ExtractCDMSensorStatus(Utilities.ReadProperty(details.ToArray(), "Sensor register"), Utilities.ReadProperty(details.ToArray(), "Sensor register2"), ref io_status);
                        }
                        else
                        {
                            //first line of device specific area is Maintenance information
                            request_status = Utilities.ReadProperty(details.ToArray(), "Maintenance request").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                            //second line is I/O data
                            maint_status = Utilities.ReadProperty(details.ToArray(), "I/O ports status").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                            //third line is Media remain status
                            remain_status = Utilities.ReadProperty(details.ToArray(), "Media remain status").Split(' ').Select(l => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                        }

                        deviceState.Status.Sensors = pelverexMaintenance.DecodeSensorData(io_status, request_status, maint_status, remain_status, null).SensorInfos;
                    }
                    catch { }
                }
            }

            return details.ToArray();
        }

        protected string[] ExtractVersionErrorDetails(IntPtr ipVerError)
        {
            List<string> details = new List<string>();
            try
            {
                if (ipVerError != IntPtr.Zero)
                {
                    WFSVRSNERROR vrsnError = (WFSVRSNERROR)Marshal.PtrToStructure(ipVerError, typeof(WFSVRSNERROR));

                    if (vrsnError.lpszLogicalName != IntPtr.Zero)
                    {
                        string name = Marshal.PtrToStringAnsi(vrsnError.lpszLogicalName);
                        details.Add(name);
                    }
                    if (vrsnError.lpszWorkstationName != IntPtr.Zero)
                    {
                        string wName = Marshal.PtrToStringAnsi(vrsnError.lpszWorkstationName);
                        details.Add(wName);
                    }
                    if (vrsnError.lpszAppID != IntPtr.Zero)
                    {
                        string appID = Marshal.PtrToStringAnsi(vrsnError.lpszAppID);
                        details.Add(appID);
                    }

                    if (vrsnError.dwSize > 0 && vrsnError.lpbDescription != IntPtr.Zero)
                    {
                        string errorData = Marshal.PtrToStringAnsi(vrsnError.lpbDescription);
                        details.AddRange(errorData.Split('\n'));
                    }
                    if (vrsnError.lpWFSVersion != IntPtr.Zero)
                    {
                        var wfsVersion = (WFSVERSION)Marshal.PtrToStructure(vrsnError.lpWFSVersion, typeof(WFSVERSION));

                        details.Add($"Version: {wfsVersion.wVersion}");
                        details.Add($"Low: {wfsVersion.wLowVersion}");
                        details.Add($"High: {wfsVersion.wHighVersion}");
                    }
                }
            }
            catch { }

            return details.ToArray();
        }
    }
}
