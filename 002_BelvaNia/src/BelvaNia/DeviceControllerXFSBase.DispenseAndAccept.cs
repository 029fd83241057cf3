/*
 * Builds XFS command parameters in unmanaged memory and sends them to the cash-dispenser
 * (hServiceCDM) and cash-in (hServiceCIM) services, either blocking through WFSExecute or queued
 * through WFSAsyncExecute. Every command records its target in executingService. Async commands
 * store the request id in executingRequest and name wndHandle as the window that receives
 * completion. Parameter buffers are tracked in the shared listIPToFree; blocking calls release
 * their result with WFSFreeResult. Failures set usLastError and strLastError and are raised
 * through the error and command-executed events. Cash-in work runs in a session that
 * ServiceAsyncAcceptCashStart opens and ServiceAsyncAcceptCashEnd closes, and several failure
 * paths call the end method so the session does not stay open.
 */
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// Base XFS dialect device class
    /// </summary>
    #region

    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        #region Synchronous / asynchronous call

        /// <summary>
        /// Dispenses a
        /// specified amount of cash in a currency
        /// or
        /// a list of notes
        /// </summary>
        /// <param name="blByAmount">Indicates if dispense is by amount or list of notes</param>
        /// <param name="blAutoPresent">Indicates if dispensed notes will be presented</param>
        /// <param name="blAsync">Indicates if command is asynchronously made</param>
        /// <returns>If command is synchronous returns the count of dispensed notes</returns>
        protected object ServiceSyncAsyncDispenseCash(List<NoteDenominationAmount> notes, bool blByAmount, bool blAutoPresent, bool blAsync)
        {
            // Stays empty unless a blocking dispense succeeds, so blocking callers get an empty
            // list on every failure path.
            List<CashUnit> result = new List<CashUnit>();

            try
            {
                WFSImplementation.WFS.WFSRESULT wfsResult = new WFSImplementation.WFS.WFSRESULT();

                IntPtr pIDenomination = IntPtr.Zero;
                IntPtr pIDispense = IntPtr.Zero;
                IntPtr pIWFSResult = IntPtr.Zero;

                // Starts a fresh pointer list for this command. Each unmanaged buffer allocated
                // below is added to it, and the failure paths call FreePointers afterwards.
                listIPToFree = new List<IntPtr>();

                WFSImplementation.WFSCDM.WFSCDMDENOMINATION wfsCDMDenomination = new WFSImplementation.WFSCDM.WFSCDMDENOMINATION();
                WFSImplementation.WFSCDM.WFSCDMDISPENSE wfsDispense = new WFSImplementation.WFSCDM.WFSCDMDISPENSE();

                int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
                // XFS timeouts are in milliseconds, so each service call here waits at most one
                // minute.
                uint ulTimeOut = 60000;

                #region Amount dispense

                // Amount mode reads only notes[0]; any further entries in the list are ignored.
                if (blByAmount)
                {
                    // The currency ID is the ASCII bytes of the currency string, for example "EUR"
                    // becomes three bytes.
                    wfsCDMDenomination.cCurrencyID = System.Text.Encoding.ASCII.GetBytes(notes[0].Currency);
                    wfsCDMDenomination.ulAmount = notes[0].Amount;
                    // No per-unit counts are given in amount mode: usCount is 0 and the values
                    // pointer is null, so the service works from ulAmount alone.
                    wfsCDMDenomination.usCount = 0;
                    wfsCDMDenomination.lpulValues = IntPtr.Zero;
                    wfsCDMDenomination.ulCashBox = 0;

                    pIDenomination = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMDENOMINATION)));
                    listIPToFree.Add(pIDenomination);
                    Marshal.StructureToPtr(wfsCDMDenomination, pIDenomination, true);

                    wfsDispense.usTellerID = 0;
                    // Mix number 1 leaves the split of the amount into notes to the service's mix
                    // algorithm. The list branch below uses 0 and supplies explicit counts
                    // instead.
                    wfsDispense.usMixNumber = 1;
                    // Dispense destination
                    wfsDispense.fwPosition = (ushort)DetermineDispensePosition(dispenseDestination);
                    // Automatic present
                    wfsDispense.bPresent = Convert.ToInt32(blAutoPresent);
                    // The dispense structure only points at the denomination buffer. Both buffers
                    // must stay allocated until the service has read them, which for an async
                    // request is after this method returns.
                    wfsDispense.lpDenomination = pIDenomination;

                    pIDispense = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMDISPENSE)));

                    if (pIDispense != IntPtr.Zero)
                    {
                        // Add dispense pointer to free pointers list
                        listIPToFree.Add(pIDispense);

                        Marshal.StructureToPtr(wfsDispense, pIDispense, true);

                        executingService = hServiceCDM;

                        if (blAsync)
                        {
                            // The async call returns at once. The request id goes into
                            // executingRequest, and completion arrives later at wndHandle.
                            intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_DISPENSE, pIDispense, ulTimeOut, wndHandle, ref executingRequest);
                        }
                        else
                        {
                            // The blocking call waits up to ulTimeOut. On return, pIWFSResult
                            // holds a service-owned result that must be released with
                            // WFSFreeResult.
                            intResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_DISPENSE, pIDispense, ulTimeOut, ref pIWFSResult);
                        }

                        if (intResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                        {
                            // Free pointers
                            FreePointers();

                            NotifyError("CDM", intResult);
                            if (blAsync)
                            {
                                // An async request that failed to queue gets no completion, so the
                                // caller is sent a command-executed event flagged as async here.
                                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, usLastError, true));
                            }
                            else
                            {
                                WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                            }
                            // Async callers get null. Blocking callers get the still-empty result
                            // list.
                            return blAsync ? null : result;
                        }
                        else
                        {
                            if (!blAsync)
                            {
                                // The WFSRESULT header is read first; its lpBuffer holds the
                                // dispense output that the count extraction parses.
                                wfsResult = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(pIWFSResult, typeof(WFSImplementation.WFS.WFSRESULT));
                                // Only units that actually paid out are kept. For example,
                                // per-unit dispensed counts of 0, 3 and 0 leave one entry, the
                                // unit with 3.
                                result = ExtractCDMDispenseCounts(wfsResult.lpBuffer).Where(d => d.DispensedCount != 0).ToList();

                                WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                            }
                        }
                    }
                    else
                    {
                        // The error code set here is raised as an event by the common check after
                        // the branches.
                        usLastError = ERROR_DISPENSE_ALLOCATE;
                    }
                }

                #endregion Amount dispense

                #region List of notes dispense

                else if (notes != null && notes.Count > 0)
                {
                    // Finds the currency shared by all requested notes. A list that mixes
                    // currencies ends with a blank, three-space ID.
                    string currencyCode = string.Empty;
                    string currency = string.Empty;
                    foreach (var note in notes)
                    {
                        if (string.IsNullOrEmpty(currency))
                        {
                            currency = note.Currency;
                        }

                        // For example, EUR, EUR gives "EUR", while EUR, USD breaks on the second
                        // note and leaves "   ".
                        if (!note.Currency.Equals(currency))
                        {
                            currencyCode = "   ";
                            break;
                        }
                        currencyCode = note.Currency;
                    }

                    wfsCDMDenomination.cCurrencyID = System.Text.Encoding.ASCII.GetBytes(currencyCode);
                    // A zero amount means the notes are specified only by the per-unit counts
                    // built below.
                    wfsCDMDenomination.ulAmount = 0;
                    wfsCDMDenomination.ulCashBox = 0;


                    List<CashUnit> cashUnitsList = new List<CashUnit>();
                    // Cash-unit information is queried so that each requested denomination can be
                    // mapped onto physical units.
                    intResult = WFSImplementation.WFS.WFSGetInfo(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMInfoCommands.WFS_INF_CDM_CASH_UNIT_INFO, IntPtr.Zero, ulTimeOut, ref pIWFSResult);

                    // The header is read only when the service returned a result buffer; otherwise
                    // wfsResult keeps its default values.
                    if (pIWFSResult != IntPtr.Zero)
                    {
                        wfsResult = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(pIWFSResult, typeof(WFSImplementation.WFS.WFSRESULT));
                    }
                    // Both the call's return code and the result's hResult must succeed. Otherwise
                    // cashUnitsList stays empty and the request ends with
                    // ERROR_DISPENSE_ZERO_COUNT_UNITS.
                    if (intResult == (int)WFSImplementation.WFS.WFS_SUCCESS && wfsResult.hResult == (int)WFSImplementation.WFS.WFS_SUCCESS)
                    {
                        ExtractCDMCashUnitsForDispenseByPriority(wfsResult.lpBuffer, ref cashUnitsList);
                    }

                    // The info result is released whatever its outcome, before pIWFSResult is
                    // reused by the dispense call.
                    if (pIWFSResult != IntPtr.Zero)
                    {
                        WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    }

                    if (cashUnitsList.Count > 0)
                    {
                        // Allocates one 32-bit count per cash unit, for example 16 bytes for 4
                        // units.
                        IntPtr lpulValues = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)) * cashUnitsList.Count);
                        listIPToFree.Add(lpulValues);

                        // AllocHGlobal does not zero memory. Clearing every slot first makes units
                        // that receive no notes dispense nothing.
                        for (int i = 0; i < cashUnitsList.Count; i++)
                        {
                            Marshal.WriteInt32(lpulValues + i * Marshal.SizeOf(typeof(uint)), 0);
                        }

                        // Walks the units in list order. Each unit takes the first remaining
                        // request whose denomination and currency match its own, so the list order
                        // decides which unit is drawn from first.
                        foreach (var wfsCU in cashUnitsList)
                        {
                            var note = notes.FirstOrDefault(n => n.Denomination == wfsCU.Currency.Denomination && n.Currency.Equals(wfsCU.Currency.CurrencyCode));
                            // The request is removed so it is not counted twice. Any part this
                            // unit cannot cover is appended back for a later unit of the same
                            // denomination.
                            notes.Remove(note);

                            // Amount is treated as a note count here and compared with the notes
                            // held in the unit.
                            if (wfsCU.Count >= note.Amount)
                            {
                                // The slot is chosen by the unit's 1-based Number, not by its
                                // position in cashUnitsList.
                                Marshal.WriteInt32(lpulValues + ((int)wfsCU.Number - 1) * Marshal.SizeOf(typeof(uint)), (int)note.Amount);
                            }
                            else
                            {
                                // For example, a request for 5 notes against a unit holding 3
                                // writes 3 and appends a request for 2, which a later matching
                                // unit can fill.
                                Marshal.WriteInt32(lpulValues + ((int)wfsCU.Number - 1) * Marshal.SizeOf(typeof(uint)), (int)wfsCU.Count);
                                notes.Add(new NoteDenominationAmount()
                                {
                                    Currency = note.Currency,
                                    Denomination = note
                                        .Denomination,
                                    Amount = note.Amount - wfsCU.Count
                                });
                            }
                        }

                        wfsCDMDenomination.lpulValues = lpulValues;
                        // The count matches the number of slots allocated, one per cash unit
                        // returned by the query.
                        wfsCDMDenomination.usCount = (ushort)cashUnitsList.Count;

                        pIDenomination = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMDENOMINATION)));
                        listIPToFree.Add(pIDenomination);
                        Marshal.StructureToPtr(wfsCDMDenomination, pIDenomination, true);

                        wfsDispense.usTellerID = 0;
                        // Mix number 0 makes the service dispense exactly the per-unit counts in
                        // lpulValues.
                        wfsDispense.usMixNumber = 0;
                        // Dispense destination
                        wfsDispense.fwPosition = (ushort)DetermineDispensePosition(dispenseDestination);
                        // Automatic present
                        wfsDispense.bPresent = Convert.ToInt32(blAutoPresent);
                        wfsDispense.lpDenomination = pIDenomination;

                        pIDispense = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMDISPENSE)));

                        if (pIDispense != IntPtr.Zero)
                        {
                            // Add dispense pointer to free pointers list
                            listIPToFree.Add(pIDispense);

                            Marshal.StructureToPtr(wfsDispense, pIDispense, true);

                            executingService = hServiceCDM;

                            if (blAsync)
                            {
                                intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_DISPENSE, pIDispense, ulTimeOut, wndHandle, ref executingRequest);
                            }
                            else
                            {
                                intResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_DISPENSE, pIDispense, ulTimeOut, ref pIWFSResult);
                            }

                            // Failure and success handling match the amount branch: free, report,
                            // then return null or the empty list on failure; on success, parse and
                            // filter the dispensed counts.
                            if (intResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                            {
                                // Free pointers
                                FreePointers();

                                NotifyError("CDM", intResult);
                                if (blAsync)
                                {
                                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, usLastError, true));
                                }
                                else
                                {
                                    WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                                }
                                return blAsync ? null : result;
                            }
                            else
                            {
                                if (!blAsync)
                                {
                                    wfsResult = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(pIWFSResult, typeof(WFSImplementation.WFS.WFSRESULT));
                                    result = ExtractCDMDispenseCounts(wfsResult.lpBuffer).Where(d => d.DispensedCount != 0).ToList();

                                    WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                                }
                            }
                        }
                        else
                        {
                            usLastError = ERROR_DISPENSE_ALLOCATE;
                        }
                    }
                    else
                    {
                        // Raised when the cash-unit query failed or returned no usable units.
                        usLastError = ERROR_DISPENSE_ZERO_COUNT_UNITS;
                    }
                }

                #endregion List of notes dispense

                else
                {
                    // Reached in list mode when notes is null or empty.
                    usLastError = ERROR_DISPENSE_ZERO_COUNT_NOTES;
                }

                // usLastError is a shared field. Errors set in the branches above are raised here,
                // and async callers also receive a command-executed event for DispenseCash.
                if (usLastError != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                    if (blAsync)
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, usLastError, blAsync));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while marshalling or parsing is reported as
                // ERROR_DISPENSE_EXCEPTION, with the exception message as text.
                usLastError = ERROR_DISPENSE_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                if (blAsync)
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.DispenseCash, usLastError, blAsync));
                }
            }

            // Blocking calls return the filtered list, possibly empty. Async calls return null,
            // and their outcome arrives through completion handling.
            if (!blAsync)
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Commands the class to start accepting mode in
        /// the self-service machine
        /// </summary>
        protected void ServiceAsyncAcceptCashStart()
        {
            // Starts a new pointer list for this session-opening command.
            listIPToFree = new List<IntPtr>();
            int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;

            uint ulTimeOut = 60000;

            IntPtr pIAcceptCash = IntPtr.Zero;

            WFSImplementation.WFSCIM.WFSCIMCASHINSTART wfsCIMCashInStart;
            // Teller ID 1 is chosen only when the model is G960_SP, the settings contain a
            // DirectDeposit entry, and DirectDeposit equals 1; every other case gives 0. The &&
            // order means the dynamic DirectDeposit property is read only after the entry is
            // found.
            wfsCIMCashInStart.usTellerID = (model == SupportedModel.G960_SP && ((SettingEntry[])((dynamic)pelverexSettings).CurrentSettings).Where(s => s.Name == "DirectDeposit").Count() > 0 && ((dynamic)pelverexSettings).DirectDeposit == 1) ? (ushort)1 : (ushort)0;
            // Allows recycle units; both note positions are left at 0.
            wfsCIMCashInStart.bUseRecycleUnits = true;
            wfsCIMCashInStart.fwOutputPosition = 0;
            wfsCIMCashInStart.fwInputPosition = 0;

            pIAcceptCash = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTARTEX)));
            Marshal.StructureToPtr(wfsCIMCashInStart, pIAcceptCash, true);

            listIPToFree.Add(pIAcceptCash);

            executingService = hServiceCIM;

            // This command is only sent async. If it fails to queue, the buffers are handed to
            // FreePointers and the cash-in session is ended.
            if ((intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_START, pIAcceptCash, ulTimeOut, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
            {
                FreePointers();

                NotifyError("CIM", intResult);
                ServiceAsyncAcceptCashEnd();
            }
        }

        /// <summary>
        /// Gets amount of money entered
        /// </summary>
        protected void ServiceAsyncAcceptCash()
        {
            try
            {
                int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
                // A timeout of 0 is the XFS value for waiting without a time limit, so the cash-in
                // request stays pending until the service completes it.
                uint ulTimeOut = 0;

                executingService = hServiceCIM;

                // Both flags are set before the call so they are already true when the completion
                // is handled. Each failure path clears them again.
                asyncExecution = true;
                executingAcceptCash = true;

                if ((intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN, IntPtr.Zero, ulTimeOut, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    asyncExecution = false;
                    executingAcceptCash = false;
                    NotifyError("CIM", intResult);

                    // A cash-in request that cannot be queued closes the session so the device is
                    // not left in cash-in mode.
                    ServiceAsyncAcceptCashEnd();
                }
            }
            catch (Exception ex)
            {
                // On an exception the flags are cleared and both the error event and an AcceptCash
                // command-executed event are raised.
                asyncExecution = false;
                executingAcceptCash = false;
                usLastError = ERROR_CASHIN_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.AcceptCash, usLastError, true));
            }
        }

        /// <summary>
        /// If spurious notes are detected
        /// the command can rollback and return the note.
        /// </summary>
        protected void ServiceAsyncRollbackAcceptCash()
        {
            try
            {
                int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
                // Rollback takes no parameter buffer, so the failure path ends the session without
                // calling FreePointers.
                uint ulTimeOut = 60000;

                executingService = hServiceCIM;

                if ((intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_ROLLBACK, IntPtr.Zero, ulTimeOut, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", intResult);
                    ServiceAsyncAcceptCashEnd();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported as ERROR_ROLLBACK_EXCEPTION, with a RollbackAcceptCash
                // command-executed event.
                usLastError = ERROR_ROLLBACK_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RollbackAcceptCash, usLastError, true));
            }
        }

        /// <summary>
        /// Retracts all pending cash from the machine
        /// </summary>
        protected void ServiceSyncAsyncRetractCashCIM(bool blValidate, bool blAsync = true)
        {
            // Unlike the dispense and cash-in start methods, this one appends to the existing
            // listIPToFree rather than starting a new list.
            int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
            uint ulTimeOut = 60000;

            executingService = hServiceCIM;


            IntPtr pIWFSResult = IntPtr.Zero;

            WFSImplementation.WFSCIM.WFSCIMRETRACT wfsCIMRetract = new WFSImplementation.WFSCIM.WFSCIMRETRACT();

            wfsCIMRetract.fwOutputPosition = 0;
            // G960_SP takes its area from DetermineCIMRetract. For other models, blValidate true
            // gives 4096 and false gives 8.
            wfsCIMRetract.usRetractArea =
                model == SupportedModel.G960_SP ?
                    (ushort)DetermineCIMRetract(blValidate) :
                        blValidate ? (ushort)4096 : (ushort)8;

            IntPtr pIWFSCIMRetract = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMRETRACT)));
            if (pIWFSCIMRetract != IntPtr.Zero)
            {
                listIPToFree.Add(pIWFSCIMRetract);

                Marshal.StructureToPtr(wfsCIMRetract, pIWFSCIMRetract, true);

                if (blAsync)
                {
                    intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_RETRACT, pIWFSCIMRetract, ulTimeOut, wndHandle, ref executingRequest);
                }
                else
                {
                    intResult = WFSImplementation.WFS.WFSExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_RETRACT, pIWFSCIMRetract, ulTimeOut, ref pIWFSResult);
                }

                // On failure the pointers are handed to FreePointers and the error is reported,
                // with an event for async callers or a WFSFreeResult for blocking ones.
                if (intResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    FreePointers();

                    NotifyError("CIM", intResult);
                    if (blAsync)
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RetractCash, usLastError, true));
                    }
                    else
                    {
                        WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    }
                    return;
                }

                // A blocking success releases the result and the pointer list at once. An async
                // success leaves the parameter buffer in listIPToFree while the request is
                // pending.
                if (!blAsync)
                {
                    WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    FreePointers();
                }
            }
            else
            {
                // Allocation failure is thrown, not reported through events, so the caller must
                // handle it.
                throw new Exception(Resources.BUFFER_ERROR);
            }
        }

        /// <summary>
        /// Rejects unidentified bill
        /// </summary>
        protected void ServiceSyncAsyncRejectCashCDM(bool blAsync = true)
        {
            // Reject sends no parameter buffer (IntPtr.Zero is passed below).
            int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
            uint ulTimeOut = 60000;

            executingService = hServiceCDM;

            IntPtr pIWFSResult = IntPtr.Zero;

            if (blAsync)
            {
                intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_REJECT, IntPtr.Zero, ulTimeOut, wndHandle, ref executingRequest);
            }
            else
            {
                intResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_REJECT, IntPtr.Zero, ulTimeOut, ref pIWFSResult);
            }

            if (intResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
            {
                // FreePointers is called even though this method allocates nothing, so it acts on
                // whatever listIPToFree holds from earlier commands.
                FreePointers();

                NotifyError("CDM", intResult);

                if (blAsync)
                {
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RejectCash, usLastError, true));
                }
                else
                {
                    WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                }
                return;
            }

            if (!blAsync)
            {
                WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                FreePointers();
            }
        }

        /// <summary>
        /// Retracts all pending cash from the machine
        /// </summary>
        protected void ServiceSyncAsyncRetractCashCDM(bool blValidate, bool blAsync = true)
        {
            int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
            uint ulTimeOut = 60000;

            executingService = hServiceCDM;


            IntPtr pIWFSResult = IntPtr.Zero;

            WFSImplementation.WFSCDM.WFSCDMRETRACT wfsCDMRetract = new WFSImplementation.WFSCDM.WFSCDMRETRACT();

            wfsCDMRetract.fwOutputPosition = 0;
            // blValidate true gives 4096. Otherwise F56_F53_SP, F510_SP and G60_SP give 1, and
            // every other model gives 32.
            wfsCDMRetract.usRetractArea = (ushort)(blValidate ?
                (ushort)4096 :
                    (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP || model == SupportedModel.G60_SP) ?
                        (ushort)1 :
                            (ushort)32);

            IntPtr pIWFSCDMRetract = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMRETRACT)));
            if (pIWFSCDMRetract != IntPtr.Zero)
            {
                listIPToFree.Add(pIWFSCDMRetract);

                Marshal.StructureToPtr(wfsCDMRetract, pIWFSCDMRetract, true);

                if (blAsync)
                {
                    intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_RETRACT, pIWFSCDMRetract, ulTimeOut, wndHandle, ref executingRequest);
                }
                else
                {
                    intResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, (uint)WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_RETRACT, pIWFSCDMRetract, ulTimeOut, ref pIWFSResult);
                }

                if (intResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    FreePointers();

                    NotifyError("CDM", intResult);
                    if (blAsync)
                    {
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RetractCash, usLastError, true));
                    }
                    else
                    {
                        WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    }
                    return;
                }

                if (!blAsync)
                {
                    WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    FreePointers();
                }
            }
            else
            {
                throw new Exception(Resources.BUFFER_ERROR);
            }
        }

        /// <summary>
        /// Presents all dispensed cash in the machine
        /// </summary>
        /// <param name="blPresentAll">Indicates if all dispensed bills are presented</param>
        /// <param name="blAsync">Indicates if the call is asynchronous</param>
        protected void ServiceSyncAsyncPresentCashCDM(bool blPresentAll = true, bool blAsync = true)
        {
            int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
            uint ulTimeOut = 60000;

            executingService = hServiceCDM;

            IntPtr pIWFSResult = IntPtr.Zero;

            // Alloc WFS_CMD_CDM_PRESENT parameter
            IntPtr pIFWPosition = Marshal.AllocHGlobal(4);

            // Four bytes are allocated, but only the low two are written, holding the dispense
            // position as a 16-bit value.
            if (pIFWPosition != IntPtr.Zero)
            {
                listIPToFree.Add(pIFWPosition);
                Marshal.WriteInt16(pIFWPosition, (short)DetermineDispensePosition(dispenseDestination));

                // blPresentAll selects the standard present command; false selects the extended
                // present command.
                uint ulCommand = (uint)(blPresentAll ? WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_PRESENT : WFSImplementation.WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_EXT_PRESENT);

                if (blAsync)
                {
                    intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, ulCommand, pIFWPosition, ulTimeOut, wndHandle, ref executingRequest);
                }
                else
                {
                    intResult = WFSImplementation.WFS.WFSExecute(hServiceCDM, ulCommand, pIFWPosition, ulTimeOut, ref pIWFSResult);
                }

                if (intResult != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    FreePointers();

                    NotifyError("CDM", intResult);
                    if (blAsync)
                    {
                        // The event carries executingCommand, whatever the caller set as the
                        // executing command, instead of a fixed command type.
                        InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, usLastError, true));
                    }
                    else
                    {
                        WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    }
                    return;
                }

                if (!blAsync)
                {
                    WFSImplementation.WFS.WFSFreeResult(pIWFSResult);
                    FreePointers();
                }
            }
            else
            {
                throw new Exception(Resources.BUFFER_ERROR);
            }
        }

        /// <summary>
        /// Passes the list of verified notes to the service
        /// </summary>
        /// <param name="verified">List of verified notes</param>
        protected void ServiceAsyncSetAcceptedNotes(List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE> verified)
        {
            int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
            uint ulTimeOut = 60000;

            executingService = hServiceCIM;


            int usSizeOfTypes = Marshal.SizeOf(typeof(ushort));
            int intSizeOfPointers = Marshal.SizeOf(typeof(IntPtr));
            // Sizes the buffer as 16-bit note IDs followed by one pointer-sized terminator. For
            // example, 3 notes on a 64-bit process need 3*2+8 = 14 bytes; an empty list needs only
            // the terminator.
            int intSize = (verified.Count * usSizeOfTypes) + intSizeOfPointers;

            // Get memory pointer for array of notes + null ending pointer
            IntPtr pIAcceptedNotes = Marshal.AllocHGlobal(intSize);

            if (pIAcceptedNotes != IntPtr.Zero)
            {
                listIPToFree.Add(pIAcceptedNotes);

                // Write not including last pointer (for ending of array)
                for (int i = 0; i < verified.Count; i++)
                {
                    // Note IDs are packed two bytes apart, at offsets 0, 2, 4 and so on.
                    Marshal.WriteInt16(pIAcceptedNotes + (i * usSizeOfTypes), (short)verified[i].usNoteID);
                }
                // The terminator is written in the last pointer-sized slot, directly after the
                // IDs.
                Marshal.WriteIntPtr(pIAcceptedNotes + intSize - intSizeOfPointers, IntPtr.Zero);

                // Only async execution is offered. A queuing failure raises a SetAcceptedNotes
                // command-executed event.
                if ((intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CONFIGURE_NOTETYPES, pIAcceptedNotes, ulTimeOut, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    FreePointers();

                    NotifyError("CIM", intResult);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.SetAcceptedNotes, usLastError, true));
                    return;
                }
            }
            else
            {
                throw new Exception(Resources.BUFFER_ERROR);
            }
        }

        /// <summary>
        /// Scans the media in the machine scanner
        /// </summary>
        protected void ServiceAsyncScanMedia()
        {
            int intResult = 0;
            uint ulTimeOut = 60000;


            WFSImplementation.WFSCIM.WFSCIMEXTIMAGEDATA wfsCIMExtImageData = new WFSImplementation.WFSCIM.WFSCIMEXTIMAGEDATA();
            // Copies the image folder path to unmanaged ANSI memory. The structure below holds
            // only its pointer, so both buffers are tracked.
            IntPtr pIPathToSave = Marshal.StringToHGlobalAnsi(strImageFolderPath);
            listIPToFree.Add(pIPathToSave);
            wfsCIMExtImageData.lpszPathName = pIPathToSave;

            IntPtr pIWFSCIMExtImageData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMEXTIMAGEDATA)));
            listIPToFree.Add(pIWFSCIMExtImageData);
            Marshal.StructureToPtr(wfsCIMExtImageData, pIWFSCIMExtImageData, true);

            executingService = hServiceCIM;
            // If the image request cannot be queued, the cash-in session is ended as well.
            if ((intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_EXT_IMAGEDATA, pIWFSCIMExtImageData, ulTimeOut, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
            {
                FreePointers();

                NotifyError("CIM", intResult);
                ServiceAsyncAcceptCashEnd();
            }
        }

        /// <summary>
        /// Commands the class to end the accepting mode in the self-service machine
        /// </summary>
        protected void ServiceAsyncAcceptCashEnd()
        {
            try
            {
                int intResult = (int)WFSImplementation.WFS.WFS_SUCCESS;
                uint ulTimeOut = 60000;

                executingService = hServiceCIM;

                // A queuing failure or exception here is reported with executingCommand, so the
                // event names the command that led to the session ending.
                if ((intResult = WFSImplementation.WFS.WFSAsyncExecute(hServiceCIM, (uint)WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_END, IntPtr.Zero, ulTimeOut, wndHandle, ref executingRequest)) != (int)WFSImplementation.WFS.WFS_SUCCESS)
                {
                    NotifyError("CIM", intResult);
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, usLastError, true));
                }
            }
            catch (Exception ex)
            {
                // Exceptions while ending the session reuse the cash-in error code
                // ERROR_CASHIN_EXCEPTION.
                usLastError = ERROR_CASHIN_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, usLastError, true));
            }
        }
        #endregion
    }

    #endregion
}
