/*
 * Implements a POS for .NET cash changer service object on top of a device control object, turning
 * UPOS calls (open, claim, deposit, dispense, DirectIO) into calls on that control and turning its
 * callbacks back into UPOS DataEvent and StatusUpdateEvent notifications. Most device commands are
 * asynchronous, so the public methods start a command and then pump Windows messages until a
 * ManualResetEvent is set by one of the callback handlers. A deposit runs as a loop: each finished
 * AcceptCash command adds its notes to acceptedCash, moves depositStatus, and either restarts
 * acceptance on a new thread or raises a DataEvent. DataEvents are marshaled to the dispatcher
 * captured when the control was created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.PointOfService;

namespace BelvaNia
{
    /// <summary>
    /// ProgId and Guid expose the class to COM; the ServiceObject attribute is what lets the POS
    /// for .NET explorer list it as a CashChanger service object.
    /// </summary>
    [ProgId("BelvaNia.FFNAPOSControl")]
    [ServiceObject(DeviceType.CashChanger, "FFNAPOSControl", "Pelvitia Draveria POS Control", 1, 0)]
    [Guid("29CF9304-3268-4427-B017-1496627451C0")]
    public class FFNAPOSControl : Microsoft.PointOfService.CashChanger
    {
        #region Variables

        /// <summary>
        /// Stays empty until Open or the CurrencyCode setter picks a code the connected device
        /// lists as supported; dispense calls send whatever is stored here.
        /// </summary>
        string strCurrencyCode = string.Empty;
        /// <summary>
        /// Flag set of device models; capability properties and DirectIO branches test it either by
        /// equality or bitwise, so a combined value can pass one kind of test and fail the other.
        /// </summary>
        SupportedModel selectedModels;
        /// <summary>
        /// Created only in InitCashChanger; every member that calls VerifyControl throws while this
        /// is null.
        /// </summary>
        Control belvaNia;
        /// <summary>
        /// Notes accepted during the current deposit; RunBeginDeposit replaces it with a new list,
        /// and it stays null until the first deposit begins.
        /// </summary>
        List<NoteDenominationAmount> acceptedCash;
        
        /// <summary>
        /// Error code passed to DataEvents raised after a normal count; ProcessAcceptCash clears it
        /// when it restarts acceptance for code 4609.
        /// </summary>
        uint uiErrorCode = 0;
        /// <summary>
        /// Number of DataEvents actually raised; InvokeDataEvent increments it and nothing here
        /// resets it.
        /// </summary>
        int iDataCount = 0;
        /// <summary>
        /// Last cumulative refused-note total reported by the device, kept so ProcessAcceptCash can
        /// work out how many were refused by the latest command alone.
        /// </summary>
        uint uiRefused = 0;

        bool blClaimed;
        /// <summary>
        /// Set by RunEndDeposit for Change or NoChange so the next completed AcceptCash ends the
        /// deposit instead of restarting acceptance.
        /// </summary>
        bool blFinishing;

        /// <summary>
        /// Set when an AcceptCash completes with code 32000; FixDeposit waits on it after
        /// cancelling the running command.
        /// </summary>
        ManualResetEvent eventCancelled;
        /// <summary>
        /// Set and reset from the Connect and Disconnect command callbacks; Open pumps messages
        /// until it is set.
        /// </summary>
        ManualResetEvent eventConnected;
        /// <summary>
        /// Set while the device reports items presented and cleared when they are taken.
        /// </summary>
        ManualResetEvent eventPresented;
        /// <summary>
        /// Marks that a counted batch is waiting to be reported; the InsertItems unit event
        /// consumes it and raises the DataEvent.
        /// </summary>
        ManualResetEvent eventRaiseDataEvent;
        /// <summary>
        /// Set when SetDeviceCashUnits completes; ResetCashUnitStatus waits on it.
        /// </summary>
        ManualResetEvent eventStatusReset;
        /// <summary>
        /// Set when presented items are taken; RunBeginDeposit waits on it when the output slot
        /// still holds notes.
        /// </summary>
        ManualResetEvent eventItemsTaken;
        ManualResetEvent eventItemInserted;
        /// <summary>
        /// Set just before an AcceptCash command is issued and reset when its result arrives, so
        /// FixDeposit only acts while acceptance is running.
        /// </summary>
        ManualResetEvent eventAcceptingCash;
        CashDepositStatus depositStatus = CashDepositStatus.None;
        /// <summary>
        /// Dispatcher of the thread that ran InitCashChanger; DataEventThread marshals DataEvents
        /// back onto it.
        /// </summary>
        Dispatcher ownerDispatcher;

        public override event DataEventHandler DataEvent;
        public override event StatusUpdateEventHandler StatusUpdateEvent;
        public override event DirectIOEventHandler DirectIOEvent;

        #endregion Variables

        #region Constructors

        /// <summary>
        /// Leaves the device control null, so Open and most members throw until DirectIO command 1
        /// initialises it.
        /// </summary>
        public FFNAPOSControl() { }

        public FFNAPOSControl(SupportedModel models)
        {
            InitCashChanger(models);
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Maps completed device commands to the wait events the public methods poll; results of
        /// AcceptCash get the full deposit handling in ProcessAcceptCash.
        /// </summary>
        private void belvaNia_CommandExecuted(object sender, CommandExecutedEventArgs e)
        {
            switch (e.CommandType)
            {
                case CommandType.Connect:
                    eventConnected.Set();
                    break;
                case CommandType.Disconnect:
                    eventConnected.Reset();
                    break;
                case CommandType.SetDeviceCashUnits:
                    eventStatusReset.Set();
                    break;
                case CommandType.AcceptCash:
                    ProcessAcceptCash(e);
                    break;
            }
        }

        /// <summary>
        /// Handles the result of one AcceptCash command and decides whether the deposit continues,
        /// ends, is cancelled or fails. RefusedNotes is a running total, so the difference from
        /// uiRefused gives the notes refused by this command alone: a total of 5 after a stored 3
        /// gives uiRejected 2, and uiRefused becomes 5.
        /// </summary>
        private void ProcessAcceptCash(CommandExecutedEventArgs e)
        {
            uint uiRejected = e.RefusedNotes - uiRefused;
            uiRefused = e.RefusedNotes;

            if (e.Notes != null && e.Notes.Length > 0)
            {
                acceptedCash.AddRange(e.Notes);
            }
            // Blocks the callback thread, checking once a second while pumping messages, until the
            // output slot is clear; OutputSlotHasNotes only reports notes for the F56 and F56V
            // flags, so for other models this loop is skipped.
            while (OutputSlotHasNotes())
            {
                Thread.Sleep(1000);
                Application.DoEvents();
            }
            // Cleared before the switch, so FixDeposit sees no acceptance running until
            // RunAcceptCash sets it again.
            eventAcceptingCash.Reset();
            switch (e.Error)
            {
                // Code 4609 clears the stored error and restarts acceptance on a new thread;
                // Sleep(0) gives up the time slice so that thread can start.
                case 4609:
                    uiErrorCode = 0;
                    new Thread(delegate () { RunAcceptCash(); }).Start();
                    Thread.Sleep(0);
                    break;
                // Normal completion: status becomes End when EndDeposit asked to finish, otherwise
                // Count.
                case 0:
                    depositStatus = blFinishing ? CashDepositStatus.End : CashDepositStatus.Count;
                    if (!blFinishing)
                    {
                        // Continues only while accepted notes plus the notes just refused stay
                        // within the device maximum: 48 accepted and 2 refused against a maximum
                        // of 50 gives 50, so acceptance restarts and the DataEvent waits for the
                        // next InsertItems event; 49 and 2 stops acceptance and raises the
                        // DataEvent at once.
                        if (acceptedCash.Sum(a => (long)a.Amount) + uiRejected <= belvaNia.MaximumDepositNotes)
                        {
                            eventRaiseDataEvent.Set();
                            new Thread(delegate () { RunAcceptCash(); }).Start();
                        }
                        else
                        {
                            new Thread(delegate () { DataEventThread((int)uiErrorCode); }).Start();
                            Thread.Sleep(0);
                        }
                    }
                    else
                    {
                        // Finishing deposit: no restart, and the inserted flag is cleared so
                        // FixDeposit's wait for it ends.
                        eventItemInserted.Reset();
                    }
                    break;
                // Code 32000 only releases FixDeposit's wait; status and acceptedCash are left as
                // they are.
                case 32000:
                    eventCancelled.Set();
                    break;
                // Any other code marks the deposit as jammed, drops a pending batch report and
                // raises a DataEvent carrying the device error code.
                default:
                    depositStatus = CashDepositStatus.Jam;
                    eventRaiseDataEvent.Reset();
                    new Thread(delegate () { DataEventThread((int)e.Error); }).Start();
                    Thread.Sleep(0);
                    break;
            }
        }

        /// <summary>
        /// Throws for every reported error except 32000, which is also the code ProcessAcceptCash
        /// treats as the end of a cancelled command; the message holds the code as four hex digits
        /// and the device description.
        /// </summary>
        private void belvaNia_ErrorOccurred(object sender, ErrorOccurredEventArgs e)
        {
            if (e.Error != 32000)
            {
                throw new Exception(String.Format("0x{0:X4} {1}", e.Error, e.Description));
            }
        }

        /// <summary>
        /// Turns unit events into wait-event changes and notifications; only the first cash unit of
        /// a CashUnitInfoChanged event is checked.
        /// </summary>
        private void belvaNia_UnitEvent(object sender, UnitEventArgs e)
        {
            switch (e.Type)
            {
                case EventType.CashUnitInfoChanged:
                    if (e.CashUnits != null && e.CashUnits.Length > 0)
                    {
                        CashUnit cassette = e.CashUnits[0];
                        switch ((CassetteStatus)cassette.Status)
                        {
                            case CassetteStatus.Missing:
                            case CassetteStatus.Manipulated:
                                // Missing or manipulated cassettes raise StatusUpdateEvent with
                                // the raw cassette status, queued on the dispatcher of the thread
                                // raising this event rather than on ownerDispatcher.
                                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => { InvokeStatusUpdateEvent(new StatusUpdateEventArgs((int)cassette.Status)); }));
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                // The device asking for more items is the point where a counted batch is reported:
                // the pending flag is consumed here so each batch raises at most one DataEvent.
                case EventType.InsertItems:
                    eventItemInserted.Reset();
                    if (eventRaiseDataEvent.WaitOne(0))
                    {
                        eventRaiseDataEvent.Reset();
                        new Thread(delegate () { DataEventThread((int)uiErrorCode); }).Start();
                    }
                    break;
                case EventType.ItemsInserted:
                    eventItemInserted.Set();
                    break;
                // Presented resets Taken first so a later wait for Taken cannot pass on an earlier
                // signal.
                case EventType.ItemsPresented:
                    eventItemsTaken.Reset();
                    eventPresented.Set();
                    break;
                case EventType.ItemsTaken:
                    eventPresented.Reset();
                    if (eventItemsTaken != null)
                        eventItemsTaken.Set();
                    break;
                default:
                    break;
            }
        }

        #endregion Events

        #region Methods

        /// <summary>
        /// Connects and pumps messages until the Connect callback sets eventConnected, then
        /// refreshes device state and cash units. The first supported currency becomes
        /// CurrencyCode; the setter accepts it because the device is now connected and the code is
        /// in its list. Throws when the control is missing or already connected.
        /// </summary>
        public override void Open()
        {
            if (belvaNia != null)
            {
                if (!belvaNia.IsConnected)
                {
                    belvaNia.Connect(true);
                    while (!eventConnected.WaitOne(0))
                    {
                        Application.DoEvents();
                    }
                    belvaNia.GetDeviceState(false);
                    belvaNia.GetDeviceCashUnits(false);

                    if (belvaNia.CurrentDevice.SupportedCurrencies != null && belvaNia.CurrentDevice.SupportedCurrencies.Length > 0)
                    {
                        CurrencyCode = belvaNia.CurrentDevice.SupportedCurrencies[0].CurrencyCode;
                    }
                }
                else
                {
                    throw new InvalidOperationException("Control is already connected");
                }
            }
            else
            {
                throw new InvalidOperationException("Control is not initialized");
            }
        }

        /// <summary>
        /// The timeout is ignored. VerifyControl throws when not connected, so a claim only
        /// succeeds on an open device, and deposit status starts at Start only when CapDeposit
        /// holds.
        /// </summary>
        public override void Claim(int timeout)
        {
            if (VerifyControl())
            {
                blClaimed = true;
                depositStatus = CapDeposit ? CashDepositStatus.Start : CashDepositStatus.None;
            }
        }

        /// <summary>
        /// Needs no connection; clears the claim and deposit status only.
        /// </summary>
        public override void Release()
        {
            blClaimed = false;
            depositStatus = CashDepositStatus.None;
        }

        /// <summary>
        /// Disconnects without waiting; the Disconnect callback later resets eventConnected.
        /// </summary>
        public override void Close()
        {
            if (VerifyControl())
            {
                belvaNia.Disconnect(false);
                blClaimed = false;
                depositStatus = CashDepositStatus.None;
            }
        }

        /// <summary>
        /// Starts a deposit; see RunBeginDeposit for the wait on the output slot and the first
        /// AcceptCash call.
        /// </summary>
        public override void BeginDeposit()
        {
            if (VerifyControl())
            {
                RunBeginDeposit();
            }
        }

        /// <summary>
        /// Acts only while an AcceptCash command is running. It waits until the inserted-items flag
        /// is clear, cancels the running command on its own thread, and pumps messages until the
        /// command finishes with code 32000. Throws InvalidOperationException when the status is
        /// neither Start nor Count.
        /// </summary>
        public override void FixDeposit()
        {
            if (VerifyControl() && eventAcceptingCash.WaitOne(0))
            {
                if (depositStatus == CashDepositStatus.Start || depositStatus == CashDepositStatus.Count)
                {
                    while (eventItemInserted.WaitOne(0))
                    {
                        Application.DoEvents();
                    }
                    // Reset before cancelling so a signal left from an earlier cancel does not end
                    // the wait at once; reset again afterwards for the next call.
                    eventCancelled.Reset();
                    new Thread(belvaNia.CancelLastCommand).Start();
                    Thread.Sleep(0);
                    while (!eventCancelled.WaitOne(0))
                    {
                        Application.DoEvents();
                    }
                    eventCancelled.Reset();
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Finishes or rolls back the deposit through RunEndDeposit; calling it a second time
        /// throws because the status is already End.
        /// </summary>
        public override void EndDeposit(CashDepositAction successAction)
        {
            if (VerifyControl())
            {
                RunEndDeposit(successAction);
            }
        }

        /// <summary>
        /// Converts UPOS counts, whose NominalValue is in hundredths, to device denominations: a
        /// bill count of NominalValue 500 and Count 3 becomes denomination 5.0, amount 3, in the
        /// current CurrencyCode. A null array throws ArgumentException.
        /// </summary>
        public override void DispenseCash(CashCount[] cashCounts)
        {
            if (VerifyControl())
            {
                if (cashCounts != null)
                {
                    belvaNia.DispenseCash(cashCounts.Select(c => new NoteDenominationAmount
                    {
                         CashType = c.Type.Equals(CashCountType.Bill) ? ControllerDeviceType.Bill : ControllerDeviceType.Coin,
                         Currency = CurrencyCode,
                         Denomination = c.NominalValue / 100d,
                         Amount = ((uint)c.Count)
                    }).ToArray(), false);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// The amount is in hundredths, so 1250 asks the device for 12.5 in CurrencyCode; zero or
        /// negative amounts throw ArgumentException.
        /// </summary>
        public override void DispenseChange(int amount)
        {
            if (VerifyControl())
            {
                if (amount > 0)
                {
                    belvaNia.DispenseCash(CurrencyCode, amount / 100d, false);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Refreshes cash units and reports one CashCount per unit, converting denominations to
        /// hundredths: a bill unit of 20.0 holding 7 notes gives Bill, 2000, 7.
        /// </summary>
        public override CashCounts ReadCashCounts()
        {
            CashCount[] cashCountList = null;
            if (VerifyControl())
            {
                belvaNia.GetDeviceCashUnits(false);
                cashCountList = belvaNia.CurrentCashUnits.Select(c => new CashCount(c.CashUnitDeviceType.Equals(ControllerDeviceType.Bill) ? CashCountType.Bill : CashCountType.Coin, (int)(c.Currency.Denomination * 100), (int)c.Count)).ToArray();
            }
            return new CashCounts(cashCountList, false);
        }

        /// <summary>
        /// Command 1 is allowed before the control exists or is connected; every other command must
        /// first pass VerifyControl. Commands not handled here return an empty DirectIOData.
        /// </summary>
        public override DirectIOData DirectIO(int command, int data, object obj)
        {
            DirectIOData directIOData = new DirectIOData();

            if (command == 1 || VerifyControl())
            {
                switch ((DirectIOCommandType)command)
                {
                    case DirectIOCommandType.InitCashChanger:
                        InitCashChanger((SupportedModel)data);
                        break;
                    case DirectIOCommandType.ResetMechanical:
                        // Mechanical reset is sent only for the listed model flags; for F56 and
                        // F56V it waits until the output slot is clear before and after the reset,
                        // so notes moved by the reset are taken before control returns.
                        if ((selectedModels & SupportedModel.F53) > 0 || (selectedModels & SupportedModel.F53v2) > 0 || (selectedModels & SupportedModel.F56) > 0 || (selectedModels & SupportedModel.F56V) > 0
                        || (selectedModels & SupportedModel.F51) > 0 || (selectedModels & SupportedModel.F51v2) > 0 || (selectedModels & SupportedModel.F56V31) > 0 || (selectedModels & SupportedModel.F56V32) > 0
                            || (selectedModels & SupportedModel.F53E) > 0 || (selectedModels & SupportedModel.F56E) > 0)
                        {
                            if ((selectedModels & SupportedModel.F56) > 0 || (selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                            belvaNia.ResetDevice(ResetType.Mechanical, false);
                            if ((selectedModels & SupportedModel.F56) > 0 || (selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                        }
                        break;
                    // Jam, reject and software resets follow one pattern: only for the F56V or
                    // F56E flags, with the output-slot waits applied for F56V alone.
                    case DirectIOCommandType.ResetJam:
                        if ((selectedModels & SupportedModel.F56V) > 0 || (selectedModels & SupportedModel.F56E) > 0)
                        {
                            if ((selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                            belvaNia.ResetDevice(ResetType.Jam, false);
                            if ((selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                        }
                        break;
                    case DirectIOCommandType.ResetReject:
                        if ((selectedModels & SupportedModel.F56V) > 0 || (selectedModels & SupportedModel.F56E) > 0)
                        {
                            if ((selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                            belvaNia.ResetDevice(ResetType.Reject, false);
                            if ((selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                        }
                        break;
                    case DirectIOCommandType.ResetSoftware:
                        if ((selectedModels & SupportedModel.F56V) > 0 || (selectedModels & SupportedModel.F56E) > 0)
                        {
                            if ((selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                            belvaNia.ResetDevice(ResetType.Soft, false);
                            if ((selectedModels & SupportedModel.F56V) > 0)
                            {
                                while (OutputSlotHasNotes()) Application.DoEvents();
                            }
                        }
                        break;
                    // Withdraw is limited to the listed model flags; obj is either null or a
                    // CashCount array handled by WithdrawCash.
                    case DirectIOCommandType.Withdraw:
                        if ((selectedModels & SupportedModel.F510) > 0 || (selectedModels & SupportedModel.F56) > 0 || (selectedModels & SupportedModel.F56V) > 0
                        || (selectedModels & SupportedModel.F51) > 0 || (selectedModels & SupportedModel.F51v2) > 0 || (selectedModels & SupportedModel.F56V31) > 0 || (selectedModels & SupportedModel.F56V32) > 0
                            || (selectedModels & SupportedModel.F53E) > 0 || (selectedModels & SupportedModel.F56E) > 0)
                        {
                            WithdrawCash(obj);
                        }
                        break;
                    case DirectIOCommandType.ResetStatusAndCount:
                        ResetCashUnitStatus();
                        break;
                    // obj is unboxed straight to uint, so it must hold a boxed uint; an int or any
                    // other type throws InvalidCastException.
                    case DirectIOCommandType.GetErrorInfo:
                        directIOData = GetErrorInfo((uint)obj);
                        break;
                    case DirectIOCommandType.GetCashBoxContent:
                        directIOData = GetCashBoxContent();
                        break;
                    case DirectIOCommandType.GetDeviceVersions:
                        directIOData = GetDeviceVersions();
                        break;
                    default:
                        break;
                }
            }
            return directIOData;
        }

        /// <summary>
        /// No connection check here; the update is passed to the device control only when the F56V
        /// or F56E flag is set, and silently ignored otherwise.
        /// </summary>
        public override void UpdateFirmware(string firmwareFileName)
        {
            if ((selectedModels & SupportedModel.F56V) > 0 || (selectedModels & SupportedModel.F56E) > 0)
            {
                belvaNia.UpdateFirmware(selectedModels, firmwareFileName);
            }
        }

        #endregion Methods

        #region Properties

        public override bool AsyncMode { get; set; }

        /// <summary>
        /// Compared by equality, so a value combining F510_SP with another flag still reports
        /// deposit support; it also needs a connected device.
        /// </summary>
        public override bool CapDeposit
        {
            get
            {
                return selectedModels != SupportedModel.None && selectedModels != SupportedModel.F510_SP && selectedModels != SupportedModel.F56_F53_SP
                    && belvaNia != null && belvaNia.IsConnected;
            }
        }

        public override bool CapDepositDataEvent
        {
            get
            {
                // Same model rule as CapDeposit but without the connection requirement.
                return selectedModels != SupportedModel.None && selectedModels != SupportedModel.F510_SP && selectedModels != SupportedModel.F56_F53_SP;
            }
        }

        /// <summary>
        /// Every sensor capability is reported for any configured model, whatever it is.
        /// </summary>
        public override bool CapEmptySensor
        {
            get
            {
                return selectedModels != SupportedModel.None;
            }
        }

        public override bool CapFullSensor
        {
            get
            {
                return selectedModels != SupportedModel.None;
            }
        }

        public override bool CapJamSensor
        {
            get
            {
                return selectedModels != SupportedModel.None;
            }
        }

        public override bool CapNearEmptySensor
        {
            get
            {
                return selectedModels != SupportedModel.None;
            }
        }

        public override bool CapNearFullSensor
        {
            get
            {
                return selectedModels != SupportedModel.None;
            }
        }

        public override bool CapPauseDeposit
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// VerifyControl throws when not connected, so this getter throws instead of reaching the
        /// None branch.
        /// </summary>
        public override PowerReporting CapPowerReporting
        {
            get
            {
                return VerifyControl() ? PowerReporting.Advanced : PowerReporting.None;
            }
        }

        public override bool CapRealTimeData
        {
            get
            {
                return base.CapRealTimeData;
            }
        }

        public override bool CapRepayDeposit
        {
            get
            {
                return selectedModels != SupportedModel.None && selectedModels != SupportedModel.F510_SP && selectedModels != SupportedModel.F56_F53_SP;
            }
        }

        public override bool CapUpdateFirmware
        {
            get
            {
                // Bitwise test: true whenever either flag is present in selectedModels, matching
                // the check in UpdateFirmware.
                return ((selectedModels & SupportedModel.F56V) > 0 || (selectedModels & SupportedModel.F56E) > 0);
            }
        }

        public override bool Claimed
        {
            get
            {
                return blClaimed;
            }
        }

        /// <summary>
        /// Lists the denomination of each bill and coin unit in hundredths, skipping units with
        /// zero denomination; there is one entry per unit, so two cassettes of 10.0 give 1000
        /// twice.
        /// </summary>
        public override CashUnits CurrencyCashList
        {
            get
            {
                int[] billCounts = null;
                int[] coinCounts = null;
                if (VerifyControl())
                {
                    belvaNia.GetDeviceCashUnits(false);
                    billCounts = belvaNia.CurrentCashUnits.Where(u => u.CashUnitDeviceType.Equals(ControllerDeviceType.Bill) && u.Currency.Denomination > 0).Select(u => (int)(u.Currency.Denomination * 100)).ToArray();
                    coinCounts = belvaNia.CurrentCashUnits.Where(u => u.CashUnitDeviceType.Equals(ControllerDeviceType.Coin) && u.Currency.Denomination > 0).Select(u => (int)(u.Currency.Denomination * 100)).ToArray();
                }
                // CashUnits takes coins first, then bills.
                return new CashUnits(coinCounts, billCounts);
            }
        }

        [DefaultValue("")]
        public override string CurrencyCode
        {
            get
            {
                return strCurrencyCode;
            }
            // Values not listed by the connected device, or any value while disconnected, are
            // dropped without an error and the old code is kept.
            set
            {
                if (belvaNia != null && belvaNia.IsConnected && belvaNia.CurrentDevice.SupportedCurrencies != null &&
                    belvaNia.CurrentDevice.SupportedCurrencies.Select(sc => sc.CurrencyCode).Contains(value))
                {
                    strCurrencyCode = value;
                }
            }
        }

        public override string[] CurrencyCodeList
        {
            get
            {
                string[] currencyCodeList = null;
                if (VerifyControl())
                {
                    // Taken from the control's own currency list; Distinct removes repeated codes.
                    currencyCodeList = belvaNia.SupportedCurrencies.Distinct().ToArray();
                }
                return currencyCodeList;
            }
        }

        public override int DataCount
        {
            get
            {
                return iDataCount;
            }
        }

        public override bool DataEventEnabled { get; set; }

        /// <summary>
        /// Total accepted value in hundredths: three notes of 10.0 plus one of 5.0 sum to 3000 +
        /// 500 = 3500. The sum is a double and is truncated to int at the end.
        /// </summary>
        public override int DepositAmount
        {
            get
            {
                return acceptedCash == null ? 0 : (int)acceptedCash.Sum(a => a.Denomination * 100 * a.Amount);
            }
        }

        public override CashUnits DepositCashList
        {
            get
            {
                int[] billCounts = null;
                int[] coinCounts = null;
                // Requires a connected device and a deposit begun at least once; otherwise both
                // arrays stay null.
                if (VerifyControl() && acceptedCash != null)
                {
                    coinCounts = acceptedCash.Where(a => a.CashType.Equals(ControllerDeviceType.Bill)).Select(a => (int)(a.Denomination * 100)).ToArray();
                    billCounts = acceptedCash.Where(a => a.CashType.Equals(ControllerDeviceType.Coin)).Select(a => (int)(a.Denomination * 100)).ToArray();
                }
                return new CashUnits(billCounts, coinCounts);
            }
        }

        public override string[] DepositCodeList
        {
            get
            {
                // Null before the first deposit; otherwise each currency seen in this deposit
                // appears once.
                return acceptedCash == null ? null : acceptedCash.Select(a => a.Currency).Distinct().ToArray();
            }
        }

        public override CashCount[] DepositCounts
        {
            get
            {
                // One CashCount per accepted batch entry, not merged by denomination, so the same
                // note value can appear several times.
                return acceptedCash == null ? null :
                    acceptedCash.Select(a => new CashCount(a.CashType.Equals(ControllerDeviceType.Bill) ? CashCountType.Bill : CashCountType.Coin, (int)(a.Denomination * 100), ((int)a.Amount))).ToArray();
            }
        }

        public override CashDepositStatus DepositStatus
        {
            get
            {
                return depositStatus;
            }
        }

        public override string DeviceDescription
        {
            get
            {
                if (!VerifyControl()) return null;
                return belvaNia.CurrentDevice.Name;
            }
        }

        /// <summary>
        /// Reports the connection through VerifyControl, which throws rather than returning false;
        /// assigning the property has no effect.
        /// </summary>
        public override bool DeviceEnabled
        {
            get
            {
                return VerifyControl();
            }
            set
            {
            }
        }

        /// <summary>
        /// The device is treated as having one exit; CurrentExit is not supported.
        /// </summary>
        public override int DeviceExits
        {
            get
            {
                return 1;
            }
        }

        public override string DeviceName
        {
            get
            {
                if (!VerifyControl()) return null;
                return belvaNia.CurrentDevice.Name;
            }
        }

        /// <summary>
        /// Scans units until one gives a non-OK status and reports that one. A unit whose Status is
        /// OK is judged by its Capacity value cast to the WFS state, otherwise by its Status.
        /// Example: first unit OK with capacity at the low state gives NearEmpty and the scan stops
        /// there, even if a later unit is missing.
        /// </summary>
        public override CashChangerStatus DeviceStatus
        {
            get
            {
                CashChangerStatus status = CashChangerStatus.Ok;
                if (VerifyControl())
                {
                    belvaNia.GetDeviceCashUnits(false);
                    foreach (CashUnit CU in belvaNia.CurrentCashUnits)
                    {
                        switch ((WFSImplementation.WFSCIM.WFS_CIM_STATE)(CU.Status == CashUnitStatus.OK ? (int)CU.Capacity : (int)CU.Status))
                        {
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUINOP:
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUMISSING:
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUMANIP:
                                status = CashChangerStatus.Jam;
                                break;
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUEMPTY:
                                status = CashChangerStatus.Empty;
                                break;
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCULOW:
                                status = CashChangerStatus.NearEmpty;
                                break;
                            default:
                                break;
                        }
                        if (status != CashChangerStatus.Ok) break;
                    }
                }
                return status;
            }
        }

        /// <summary>
        /// Like CurrencyCashList but limited to dispense or recycle units that currently hold
        /// notes, since only those can pay out.
        /// </summary>
        public override CashUnits ExitCashList
        {
            get
            {
                int[] billCounts = null;
                int[] coinCounts = null;
                if (VerifyControl())
                {
                    CashUnit[] cashUnitList = belvaNia.GetDeviceCashUnits(false);
                    billCounts = cashUnitList.Where(u => (u.Mode == CashUnitMode.Dispense || u.Mode == CashUnitMode.Recycle) 
                        && u.CashUnitDeviceType.Equals(ControllerDeviceType.Bill) && u.Currency.Denomination > 0 && u.Count > 0)
                        .Select(u => (int)(u.Currency.Denomination * 100)).ToArray();
                    coinCounts = cashUnitList.Where(u => (u.Mode == CashUnitMode.Dispense || u.Mode == CashUnitMode.Recycle)
                        && u.CashUnitDeviceType.Equals(ControllerDeviceType.Coin) && u.Currency.Denomination > 0 && u.Count > 0)
                        .Select(u => (int)(u.Currency.Denomination * 100)).ToArray();
                }
                return new CashUnits(coinCounts, billCounts);
            }
        }

        public override bool FreezeEvents { get; set; }

        /// <summary>
        /// Uses the same Status/Capacity rule as DeviceStatus; NearFull keeps the scan going so a
        /// later full unit can still raise it to Full, and Full ends the scan.
        /// </summary>
        public override CashChangerFullStatus FullStatus
        {
            get
            {
                CashChangerFullStatus status = CashChangerFullStatus.Ok;
                if (VerifyControl())
                {
                    belvaNia.GetDeviceCashUnits(false);
                    foreach (CashUnit CU in belvaNia.CurrentCashUnits)
                    {
                        switch ((WFSImplementation.WFSCIM.WFS_CIM_STATE)(CU.Status == CashUnitStatus.OK ? (int)CU.Capacity : (int)CU.Status))
                        {
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUFULL:
                                status = CashChangerFullStatus.Full;
                                break;
                            case WFSImplementation.WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUHIGH:
                                status = CashChangerFullStatus.NearFull;
                                break;
                            default:
                                break;
                        }
                        if (status == CashChangerFullStatus.Full) break;
                    }
                }
                return status;
            }
        }

        [DefaultValue(PowerNotification.Disabled)]
        public override PowerNotification PowerNotify { get; set; }

        /// <summary>
        /// Rewrites the device status string into a WFS device state name and parses it.
        /// "WFS_STAT_DEVONLINE" loses its prefix and becomes DEVONLINE. "Abnormal" is replaced
        /// before "Normal"; in the other order it would turn into "AbDEVONLINE". A name missing
        /// from the enum makes Enum.Parse throw ArgumentException, and states outside the four
        /// cases stay Unknown.
        /// </summary>
        public override Microsoft.PointOfService.PowerState PowerState
        {
            get
            {
                Microsoft.PointOfService.PowerState powerState = Microsoft.PointOfService.PowerState.Unknown;
                if (VerifyControl())
                {
                    belvaNia.GetDeviceState(false);
                    string deviceStatus = belvaNia.CurrentDevice.Status.Status.Replace("WFS_STAT_", "").Replace("Abnormal", "DEVHWERROR").Replace("Normal", "DEVONLINE");
                    switch ((WFSImplementation.WFS.WFS_DEVICE_STATE)Enum.Parse(typeof(WFSImplementation.WFS.WFS_DEVICE_STATE), "WFS_STAT_" + deviceStatus))
                    {
                        case WFSImplementation.WFS.WFS_DEVICE_STATE.WFS_STAT_DEVPOWEROFF:
                            powerState = Microsoft.PointOfService.PowerState.Off;
                            break;
                        case WFSImplementation.WFS.WFS_DEVICE_STATE.WFS_STAT_DEVOFFLINE:
                            powerState = Microsoft.PointOfService.PowerState.Offline;
                            break;
                        case WFSImplementation.WFS.WFS_DEVICE_STATE.WFS_STAT_DEVONLINE:
                            powerState = Microsoft.PointOfService.PowerState.Online;
                            break;
                        case WFSImplementation.WFS.WFS_DEVICE_STATE.WFS_STAT_DEVNODEVICE:
                            powerState = Microsoft.PointOfService.PowerState.OffOffline;
                            break;
                        default:
                            break;
                    }
                }
                return powerState;
            }
        }

        /// <summary>
        /// Busy wins over an error, an error over Idle; a control that exists but is neither busy,
        /// in error nor connected reports Closed, as does a missing one.
        /// </summary>
        public override ControlState State
        {
            get
            {
                ControlState state = ControlState.Closed;
                if (belvaNia != null)
                {
                    if (belvaNia.IsBusy) state = ControlState.Busy;
                    else if (belvaNia.CurrentError != 0) state = ControlState.Error;
                    else if (belvaNia.IsConnected) state = ControlState.Idle;
                }
                return state;
            }
        }

        #endregion Properties

        #region Invoke EventHandler

        /// <summary>
        /// Follows the UPOS rule that raising a DataEvent disables further ones until the
        /// application sets DataEventEnabled again; when events are frozen or disabled, the event
        /// is dropped, not queued.
        /// </summary>
        private void InvokeDataEvent(DataEventArgs e)
        {
            if (!FreezeEvents && DataEventEnabled)
            {
                iDataCount++;
                DataEventEnabled = false;
                DataEventHandler handler = this.DataEvent;
                if (handler != null) handler(this, e);
            }
        }

        /// <summary>
        /// Frozen events are discarded; nothing is replayed when FreezeEvents is cleared.
        /// </summary>
        private void InvokeStatusUpdateEvent(StatusUpdateEventArgs e)
        {
            if (!FreezeEvents)
            {
                StatusUpdateEventHandler handler = this.StatusUpdateEvent;
                if (handler != null) handler(this, e);
            }
        }

        private void InvokeDirectIOEvent(DirectIOEventArgs e)
        {
            if (!FreezeEvents)
            {
                DirectIOEventHandler handler = this.DirectIOEvent;
                if (handler != null) handler(this, e);
            }
        }

        #endregion Invoke EventHandler

        #region Private Methods

        /// <summary>
        /// Handlers are attached before Init so callbacks produced during initialisation reach
        /// them. The dispatcher of the calling thread is stored here, so this is to be called on
        /// the thread that will receive DataEvents; calling it again replaces the control and all
        /// wait events.
        /// </summary>
        private void InitCashChanger(SupportedModel models)
        {
            selectedModels = models;
            ownerDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            belvaNia = new Control();
            belvaNia.UnitEvent += new UnitEventDelegate(belvaNia_UnitEvent);
            belvaNia.ErrorOccurred += new ErrorOccurredDelegate(belvaNia_ErrorOccurred);
            belvaNia.CommandExecuted += new CommandExecutedDelegate(belvaNia_CommandExecuted);
            belvaNia.Init(selectedModels, false, new byte[0]);
            eventCancelled = new ManualResetEvent(false);
            eventConnected = new ManualResetEvent(false);
            eventPresented = new ManualResetEvent(false);
            eventStatusReset = new ManualResetEvent(false);
            eventRaiseDataEvent = new ManualResetEvent(false);
            eventItemsTaken = new ManualResetEvent(false);
            eventItemInserted = new ManualResetEvent(false);
            eventAcceptingCash = new ManualResetEvent(false);
        }

        /// <summary>
        /// Reads the I/O port bytes and treats any of bits 0x01, 0x02 or 0x40 of byte 3 as a note
        /// at the entrance; only evaluated for the F56 and F56V flags, false for every other model.
        /// </summary>
        private bool InputSlotHasNotes()
        {
            bool blNoteInNoteEntrance = false;
            if (VerifyControl())
            {
                byte[] bytIOPortReading = belvaNia.GetIOPortReading(false);
                if (bytIOPortReading != null)
                {
                    if ((selectedModels & SupportedModel.F56) > 0 || (selectedModels & SupportedModel.F56V) > 0)
                    {
                        byte bytNoteEntranceValue = bytIOPortReading[3];
                        blNoteInNoteEntrance = (bytNoteEntranceValue & 0x01) > 0 || (bytNoteEntranceValue & 0x02) > 0 || (bytNoteEntranceValue & 0x40) > 0;
                    }
                }
            }
            return blNoteInNoteEntrance;
        }

        /// <summary>
        /// Bit 0x20 of byte 3 of the I/O port reading marks notes at the exit; for models other
        /// than F56 and F56V, or a null reading, the slot always reads as empty.
        /// </summary>
        private bool OutputSlotHasNotes()
        {
            bool blNoteInNoteExit = false;
            if (VerifyControl())
            {
                byte[] bytIOPortReading = belvaNia.GetIOPortReading(false);
                if (bytIOPortReading != null)
                {
                    if ((selectedModels & SupportedModel.F56) > 0 || (selectedModels & SupportedModel.F56V) > 0)
                    {
                        blNoteInNoteExit = (bytIOPortReading[3] & 0x20) > 0;
                    }
                }
            }
            return blNoteInNoteExit;
        }

        /// <summary>
        /// Returns true or throws InvalidOperationException; it never returns false, so the false
        /// branches of callers are not reached through this check.
        /// </summary>
        private bool VerifyControl()
        {
            bool blOK = false;
            if (belvaNia != null)
            {
                if (belvaNia.IsConnected)
                    blOK = true;
                else
                    throw new InvalidOperationException("Control is not connected");
            }
            else
            {
                throw new InvalidOperationException("Control is not initialized");
            }
            return blOK;
        }

        /// <summary>
        /// Waits for presented notes to be taken before starting, so acceptance never begins with
        /// the exit occupied, then clears the list and the finishing flag before the first
        /// AcceptCash. eventItemsTaken is only set by an ItemsTaken unit event, so this wait lasts
        /// until the device reports one.
        /// </summary>
        private void RunBeginDeposit()
        {
            try
            {
                if (OutputSlotHasNotes())
                {
                    while (!eventItemsTaken.WaitOne(0))
                    {
                        Application.DoEvents();
                    }
                }
                acceptedCash = new List<NoteDenominationAmount>();
                blFinishing = false;
                RunAcceptCash();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Marks the deposit End before issuing the command, so a repeated call throws. Change and
        /// NoChange set blFinishing and send one final AcceptCash whose result ProcessAcceptCash
        /// treats as the end; Repay rolls the notes back. Other actions only change the status.
        /// </summary>
        private void RunEndDeposit(CashDepositAction successAction)
        {
            if (depositStatus != CashDepositStatus.End)
            {
                depositStatus = CashDepositStatus.End;
                switch (successAction)
                {
                    case CashDepositAction.Change:
                    case CashDepositAction.NoChange:
                        blFinishing = true;
                        belvaNia.AcceptCash(true, false);
                        break;
                    case CashDepositAction.Repay:
                        belvaNia.RollbackAcceptCash(false);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The accepting flag is set before the command so FixDeposit can see it as soon as the
        /// call is made; ProcessAcceptCash clears it when the result comes back.
        /// </summary>
        private void RunAcceptCash()
        {
            eventAcceptingCash.Set();
            belvaNia.AcceptCash(false, true);
        }

        /// <summary>
        /// Marks every unit OK and zeroes the count of cash box, collection, reject and counterfeit
        /// units whose capacity reads Empty, then writes the list back and pumps messages until the
        /// SetDeviceCashUnits callback sets eventStatusReset. The event is reset before reading so
        /// an old signal cannot end the wait.
        /// </summary>
        private void ResetCashUnitStatus()
        {
            if (VerifyControl())
            {
                eventStatusReset.Reset();
                CashUnit[] cashUnits = belvaNia.GetDeviceCashUnits(false);
                for (int i = 0; i < cashUnits.Length; i++)
                {
                    cashUnits[i].Status = CashUnitStatus.OK;
                    if (cashUnits[i].Position.Equals(CashUnitPosition.CashBox) || cashUnits[i].Position.Equals(CashUnitPosition.CashBox1) || cashUnits[i].Position.Equals(CashUnitPosition.CashBox2)
                        || cashUnits[i].Position.Equals(CashUnitPosition.CashBox3) || cashUnits[i].Position.Equals(CashUnitPosition.Collection)
                        || cashUnits[i].Position.Equals(CashUnitPosition.Reject) || cashUnits[i].Position.Equals(CashUnitPosition.Counterfeit))
                    {
                        if (cashUnits[i].Capacity == CashUnitCapacityStatus.Empty)
                        {
                            cashUnits[i].Count = 0;
                        }
                    }
                }
                belvaNia.SetDeviceCashUnits(cashUnits, true);
                while (!eventStatusReset.WaitOne(0))
                {
                    Application.DoEvents();
                }
            }
        }

        /// <summary>
        /// A zero code returns an empty DirectIOData. Otherwise the code is formatted as four
        /// uppercase hex digits (255 becomes "00FF") and looked up through a Maintenance object
        /// initialised with one model flag cleared. The result is copied field by field, including
        /// affected parts, their schemas and the recovery steps, into a new ErrorInfo returned with
        /// code 0.
        /// </summary>
        private DirectIOData GetErrorInfo(uint uiError)
        {
            var directIOData = new DirectIOData();
            if (uiError != 0)
            {
                Maintenance ResolveCategory = new Maintenance();
                ResolveCategory.Init(selectedModels & ~SupportedModel.Cashlogy1000);
                ErrorInfo errorInfo = ResolveCategory.GetErrorInfo(string.Format("{0:X4}", uiError));
                ErrorInfo posErrorInfo = new ErrorInfo {
                    Code = errorInfo.Code,
                    Description = errorInfo.Description,
                    Message = errorInfo.Message,
                    PartsAffected = errorInfo.PartsAffected.Select(pa => new PartInfo
                    {
                        Class = pa.Class,
                        Code = pa.Code,
                        DefaultState = pa.DefaultState,
                        Function = pa.Function,
                        FRUData = new FRUData
                        {
                            Code = pa.FRUData.Code,
                            Description = pa.FRUData.Description
                        },
                        Schemas = pa.Schemas.Select(s => new Schema { Description = s.Description, Image = s.Image }).ToArray()
                    }).ToArray(),
                    RecoverySteps = errorInfo.RecoverySteps.Select(rs => new RecoveryStep { Code = rs.Code, Reason = rs.Reason, Action = rs.Action, Check = rs.Check }).ToArray(),
                };
                directIOData = new DirectIOData(0, posErrorInfo);
            }
            return directIOData;
        }

        /// <summary>
        /// Collects note counts from cash box, collection and reject units (counterfeit units are
        /// not included), drops zero counts and note IDs the control does not list, and merges
        /// counts by nominal value. Sorted entries 500×2, 500×3 and 1000×4 become 500×5 and 1000×4.
        /// The result goes back with code 10; no notes gives an empty DirectIOData.
        /// </summary>
        private DirectIOData GetCashBoxContent()
        {
            var directIOData = new DirectIOData();
            if (VerifyControl())
            {
                NoteIDCount[] NoteIDCountList = belvaNia.GetDeviceCashUnits(false).Where(c => c.Position.Equals(CashUnitPosition.CashBox) || c.Position.Equals(CashUnitPosition.CashBox1)
                    || c.Position.Equals(CashUnitPosition.CashBox2) || c.Position.Equals(CashUnitPosition.CashBox3) || c.Position.Equals(CashUnitPosition.Collection) 
                    || c.Position.Equals(CashUnitPosition.Reject)).SelectMany(c => c.Notes).Where(n => n.Count != 0).ToArray();

                if (NoteIDCountList != null && NoteIDCountList.Length > 0)
                {
                    List<CashCount> cashCountList = new List<CashCount>();
                    List<CashCount> notesCountList = new List<CashCount>();
                    foreach (NoteIDCount nic in NoteIDCountList)
                    {
                        if (belvaNia.SupportedNotes != null)
                        {
                            if (belvaNia.SupportedNotes.Select(sc => sc.NoteID).Contains(nic.NoteID))
                            {
                                // The denomination is cast to int before being multiplied by 100.
                                notesCountList.Add(new CashCount(CashCountType.Bill, ((int)belvaNia.SupportedNotes.FirstOrDefault(sc => sc.NoteID.Equals(nic.NoteID)).Denomination * 100), (int)nic.Count));
                            }
                        }
                    }

                    int iVolIndex = 0;
                    int iVolCount = 0;
                    foreach (CashCount cc in notesCountList.OrderBy(n => n.NominalValue))
                    {
                        if (iVolIndex == 0)
                        {
                            iVolIndex = cc.NominalValue;
                            iVolCount = cc.Count;
                        }
                        else
                        {
                            if (iVolIndex == cc.NominalValue)
                            {
                                iVolCount += cc.Count;
                            }
                            else
                            {
                                cashCountList.Add(new CashCount(CashCountType.Bill, iVolIndex, iVolCount));
                                iVolIndex = cc.NominalValue;
                                iVolCount = cc.Count;
                            }
                        }
                    }
                    // The last run is flushed here because the loop only writes a run when the
                    // value changes; zero marks no run seen.
                    if (iVolIndex != 0)
                    {
                        cashCountList.Add(new CashCount(CashCountType.Bill, iVolIndex, iVolCount));
                    }
                    directIOData = new DirectIOData(10, cashCountList.ToArray());
                }
            }
            return directIOData;
        }
        /// <summary>
        /// Returns the version string of each device component with code 11.
        /// </summary>
        private DirectIOData GetDeviceVersions()
        {
            var directIOData = new DirectIOData();
            if (VerifyControl())
            {
                directIOData = new DirectIOData(11, belvaNia.CurrentDevice.Versions.Select(v => v.Version).ToArray());
            }
            return directIOData;
        }

        /// <summary>
        /// With a CashCount array, stacker units in dispense or recycle mode whose denomination
        /// matches a requested NominalValue are cloned with the requested count; every other unit
        /// is then added unchanged, matched by Number, so EmptyUnit receives the full unit list.
        /// Nothing is sent when no stacker matches. A null argument asks the device to empty its
        /// units without a list.
        /// </summary>
        private void WithdrawCash(object obj)
        {
            if (obj != null)
            {
                List<CashUnit> cashUnitList = new List<CashUnit>();
                CashCount[] cashCounts = (CashCount[])obj;
                CashUnit[] cashUnits = belvaNia.GetDeviceCashUnits(false);
                foreach (CashUnit cu in cashUnits.Where(w => w.Position.Equals(CashUnitPosition.Stacker1) || w.Position.Equals(CashUnitPosition.Stacker2) || w.Position.Equals(CashUnitPosition.Stacker3) || w.Position.Equals(CashUnitPosition.Stacker4)))
                {
                    if (cu.Mode == CashUnitMode.Dispense || cu.Mode == CashUnitMode.Recycle)
                    {
                        // The denomination is cast to int before scaling, so a 20.0 unit matches a
                        // request with NominalValue 2000.
                        CashCount cc = cashCounts.FirstOrDefault(c => c.NominalValue.Equals(((int)cu.Currency.Denomination) * 100));
                        if (cc.NominalValue > 0)
                        {
                            CashUnit cuClone = (CashUnit)cu.Clone();
                            cuClone.Count = (uint)cc.Count;
                            cashUnitList.Add(cuClone);
                        }
                    }
                }
                if (cashUnitList.Count > 0)
                {
                    foreach (CashUnit cu in cashUnits)
                    {
                        if (!cashUnitList.Select(a => a.Number).Contains(cu.Number))
                        {
                            cashUnitList.Add(cu);
                        }
                    }
                    belvaNia.EmptyUnit(cashUnitList.ToArray(), false);
                }
            }
            else
            {
                belvaNia.EmptyUnit(false);
            }
        }

        /// <summary>
        /// Runs on a worker thread and blocks it until the DataEvent handler has finished on the
        /// owner dispatcher, so event handlers run on the thread that created the control.
        /// </summary>
        private void DataEventThread(int iError)
        {
            ownerDispatcher.Invoke(new System.Action(() => { InvokeDataEvent(new DataEventArgs(iError)); }));
        }

        #endregion Private Methods

        #region NotSupported

        /// <summary>
        /// Health checks, input clearing, pausing and the whole statistics API are not offered;
        /// each of these members throws NotSupportedException.
        /// </summary>
        public override string CheckHealth(HealthCheckLevel level)
        {
            throw new NotSupportedException();
        }

        public override void ClearInput()
        {
            throw new NotSupportedException();
        }

        public override void PauseDeposit(CashDepositPause pauseAction)
        {
            throw new NotSupportedException();
        }

        public override void ResetStatistic(string statistic)
        {
            throw new NotSupportedException();
        }

        public override void ResetStatistics()
        {
            throw new NotSupportedException();
        }

        public override void ResetStatistics(StatisticCategories statistics)
        {
            throw new NotSupportedException();
        }

        public override void ResetStatistics(string[] statistics)
        {
            throw new NotSupportedException();
        }

        public override string RetrieveStatistic(string statistic)
        {
            throw new NotSupportedException();
        }

        public override string RetrieveStatistics()
        {
            throw new NotSupportedException();
        }

        public override string RetrieveStatistics(StatisticCategories statistics)
        {
            throw new NotSupportedException();
        }

        public override string RetrieveStatistics(string[] statistics)
        {
            throw new NotSupportedException();
        }

        public override void UpdateStatistic(string name, object value)
        {
            throw new NotSupportedException();
        }

        public override void UpdateStatistics(Statistic[] statistics)
        {
            throw new NotSupportedException();
        }

        public override void UpdateStatistics(StatisticCategories statistics, object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// These properties throw NotSupportedException on read, and CurrentExit on write too;
        /// callers that read every property of the service object have to catch this.
        /// </summary>
        public override int AsyncResultCode
        {
            get { throw new NotSupportedException(); }
        }

        public override int AsyncResultCodeExtended
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CapDiscrepancy
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CapStatisticsReporting
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CapUpdateStatistics
        {
            get { throw new NotSupportedException(); }
        }

        public override string CheckHealthText
        {
            get { throw new NotSupportedException(); }
        }

        public override int CurrentExit
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override string ServiceObjectDescription
        {
            get { throw new NotSupportedException(); }
        }

        #endregion NotSupported

    }
}
