using BelvaNia.Properties;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using WFSImplementation;

namespace BelvaNia
{
	abstract partial class DeviceControllerXFSBase : DeviceControllerBase
	{
		#region CIM Internal methods
		protected void ServiceSetCIMCashUnits(CashUnit[] availableUnits)
		{
			listIPToFree = new List<IntPtr>();

			//INIT STRUCTURE
			WFSImplementation.WFSCIM.WFSCIMSTARTEX wfsCIMStartExStr = new WFSImplementation.WFSCIM.WFSCIMSTARTEX();
			int rc = 0;
			uint timeOut = 60000;
			IntPtr pResult = IntPtr.Zero;

			wfsCIMStartExStr.fwExchangeType = Convert.ToUInt16(WFSCIM.WFS_CIM_EXCHANGE_TYPE.WFS_CIM_EXBYHAND);
			wfsCIMStartExStr.usTellerID = 0;
			wfsCIMStartExStr.usCount = 0;
			wfsCIMStartExStr.lpusCUNumList = 0;
			wfsCIMStartExStr.lpOutput = 0;


			//alocando memória para a estrutura a ser enviada
			IntPtr ip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTARTEX)));
			Marshal.StructureToPtr(wfsCIMStartExStr, ip, true);
			listIPToFree.Add(ip);

			executingService = hServiceCIM;
			rc = (int)WFSImplementation.WFS.WFSExecute(hServiceCIM, (UInt16)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_START_EXCHANGE, ip, timeOut, ref pResult);

			if (rc == (int)WFS.WFS_SUCCESS)
			{
				WFSImplementation.WFS.WFSRESULT wfsCIMStartExResult = (WFSImplementation.WFS.WFSRESULT)Marshal.PtrToStructure(pResult, typeof(WFSImplementation.WFS.WFSRESULT));
				if (wfsCIMStartExResult.hResult == (int)WFS.WFS_SUCCESS)
				{
					this.ExtractCIMCashUnitNoteIDs(wfsCIMStartExResult.lpBuffer);
					WFSImplementation.WFS.WFSFreeResult(pResult);
					pResult = IntPtr.Zero;

					List<CashUnit> configuredCUs = new List<CashUnit>();

					List<IntPtr> cashInList = new List<IntPtr>();

					WFSImplementation.WFSCIM.WFSCIMCASHINFO cashUnitStruct;
					WFSImplementation.WFSCIM.WFSCIMCASHIN cashUnitInfo;
					WFSImplementation.WFSCIM.WFSCIMPHCU physicalCashUnitInfo;
					IntPtr iPtrCashUnitStruct = IntPtr.Zero;
					IntPtr iPtrCashInList = IntPtr.Zero;
					IntPtr iPtrCashArray = IntPtr.Zero;
					IntPtr iPtrphysicCashUnitArray = IntPtr.Zero;
					IntPtr iPtrphysicCashUnit = IntPtr.Zero;

					try
					{
						var activeCashUnits = availableUnits.Where(c => c.Mode != CashUnitMode.None).ToList();
						ushort UShortCounter = 0;

						foreach (var unitToConfigInfo in activeCashUnits)
						{
							if (configuredCUs.Contains(unitToConfigInfo))
								continue;

							List<CashUnit> cashUnitsToConfig = (((dynamic)pelverexSettings).OneLogicalPerPhysical == 0 ? activeCashUnits.Where(c => c.Currency.CurrencyCode == unitToConfigInfo.Currency.CurrencyCode && c.Currency.Denomination == unitToConfigInfo.Currency.Denomination) :
								activeCashUnits.Where(c => c.Currency.CurrencyCode == unitToConfigInfo.Currency.CurrencyCode && c.Currency.Denomination == unitToConfigInfo.Currency.Denomination && c.Position == unitToConfigInfo.Position)).ToList();

							List<CashUnitPosition> phisicalUnitPositionPerLogical = cashUnitsToConfig.Select(x => x.Position).ToList();

							cashUnitInfo = new WFSImplementation.WFSCIM.WFSCIMCASHIN();
							IntPtr iPtrNoteIDStruct = IntPtr.Zero;
							WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST noteIDCashUnitStruct = new WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST();
							List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE> availableNotesForCurrentCashUnit = new List<WFSImplementation.WFSCIM.WFSCIMNOTETYPE>();

							if (!String.IsNullOrWhiteSpace(unitToConfigInfo.Currency.CurrencyCode))
								availableNotesForCurrentCashUnit = bankNotes.Where(n => Encoding.ASCII.GetString(n.cCurrencyID).Equals(unitToConfigInfo.Currency.CurrencyCode) && n.ulValues == unitToConfigInfo.Currency.Denomination).ToList();
							else
								if (unitToConfigInfo.Currencies != null && unitToConfigInfo.Currencies.Length > 0)
								availableNotesForCurrentCashUnit = bankNotes.Where(n => unitToConfigInfo.Currencies.Any(cc => Encoding.ASCII.GetString(n.cCurrencyID).Equals(cc.CurrencyCode)) && n.ulValues == unitToConfigInfo.Currency.Denomination).ToList();
							else
								availableNotesForCurrentCashUnit = bankNotes.ToList();

							var currentNotes = availableNotesForCurrentCashUnit.ToArray();


							if (currentNotes.Length > 0)
							{
								var uniqueLogicalCashUnitNoteIDs = cuNoteIDs.Where(c => phisicalUnitPositionPerLogical.Contains(c.Key)).SelectMany(c => c.Value).ToArray();
								uint totalLogicalUnitCount = (uint)uniqueLogicalCashUnitNoteIDs.Sum(l => l.ulCount);

								uint totalPhysicalUnitCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(c => c.InitialCount).Sum();

								IntPtr noteIDArray = Marshal.AllocHGlobal(currentNotes.Length * Marshal.SizeOf(typeof(IntPtr)));
								listIPToFree.Add(noteIDArray);

								for (int i = 0; i < currentNotes.Length; i++)
								{
									WFSImplementation.WFSCIM.WFSCIMNOTENUMBER noteNumberStruct = new WFSImplementation.WFSCIM.WFSCIMNOTENUMBER();
									IntPtr iPtrnoteNumber = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMNOTENUMBER)));
									listIPToFree.Add(iPtrnoteNumber);
									noteNumberStruct.usNoteID = currentNotes[i].usNoteID;

									if (totalPhysicalUnitCount == totalLogicalUnitCount)
										noteNumberStruct.ulCount = (uint)uniqueLogicalCashUnitNoteIDs.Where(n => n.usNoteID == noteNumberStruct.usNoteID).Sum(n => n.ulCount);
									else
										noteNumberStruct.ulCount = 0;


									Marshal.StructureToPtr(noteNumberStruct, iPtrnoteNumber, true);
									Marshal.WriteIntPtr(noteIDArray + (i * Marshal.SizeOf(typeof(IntPtr))), iPtrnoteNumber);
								}

								noteIDCashUnitStruct.lppNoteNumber = noteIDArray;
								noteIDCashUnitStruct.usNumOfNoteNumbers = (ushort)currentNotes.Length;
								iPtrNoteIDStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST)));
								listIPToFree.Add(iPtrNoteIDStruct);
								Marshal.StructureToPtr(noteIDCashUnitStruct, iPtrNoteIDStruct, false);
							}
							cashUnitInfo.lpNoteNumberList = iPtrNoteIDStruct;

							//Set Module properties
							cashUnitInfo.ulCashInCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.Count).Sum();
							cashUnitInfo.ulDispensedCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.DispensedCount).Sum();
							cashUnitInfo.ulInitialCount = unitToConfigInfo.InitialCount;
							cashUnitInfo.ulMinimum = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.LowLimitCount).Max();
							cashUnitInfo.ulMaximum = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.MaximumCount).Sum();
							cashUnitInfo.ulPresentedCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.PresentedCount).Sum();
							cashUnitInfo.ulRejectCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.RejectCount).Sum();
							cashUnitInfo.ulRetractedCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.RetractedCount).Sum();
							cashUnitInfo.bAppLock = Convert.ToInt32(false);
							cashUnitInfo.cUnitID = new byte[5];  // hardcode UnitID
							cashUnitInfo.cCurrencyID = string.IsNullOrEmpty(unitToConfigInfo.Currency.CurrencyCode) ? new byte[3] { 0x20, 0x20, 0x20 } : Encoding.ASCII.GetBytes(unitToConfigInfo.Currency.CurrencyCode);
							cashUnitInfo.usNumber = (UInt16)(UShortCounter + 1);
							cashUnitInfo.ulValues = (uint)unitToConfigInfo.Currency.Denomination;
							cashUnitInfo.ulCount = (uint)cashUnitsToConfig.Select<CashUnit, float>(u => u.Count).Sum();
							cashUnitInfo.usStatus = Convert.ToUInt16(WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUOK);
							cashUnitInfo.lpszExtra = IntPtr.Zero;
							cashUnitInfo.lpszCashUnitName = IntPtr.Zero;
							cashUnitInfo.usNumPhysicalCUs = (ushort)cashUnitsToConfig.Count;
							DetermineCIMTypes(unitToConfigInfo, ref cashUnitInfo.fwItemType, ref cashUnitInfo.fwType);

							iPtrphysicCashUnitArray = Marshal.AllocHGlobal(cashUnitsToConfig.Count * Marshal.SizeOf(typeof(IntPtr)));
							listIPToFree.Add(iPtrphysicCashUnitArray);

							ushort physicalUnitCount = 0;
							foreach (var physUnit in cashUnitsToConfig)
							{
								physicalCashUnitInfo = new WFSImplementation.WFSCIM.WFSCIMPHCU();

								physicalCashUnitInfo.bHardwareSensors = physUnit.HardwareSensors;
								physicalCashUnitInfo.ulDispensedCount = physUnit.DispensedCount;
								physicalCashUnitInfo.ulInitialCount = physUnit.InitialCount;
								physicalCashUnitInfo.ulMaximum = physUnit.MaximumCount;

								byte[] pUnitID = new byte[5];
								Buffer.BlockCopy(Encoding.ASCII.GetBytes(physUnit.UnitID), 0, pUnitID, 0, physUnit.UnitID.Length);
								IntPtr pUnitPositionName = Marshal.StringToHGlobalAnsi(physUnit.Position.ToString());
								listIPToFree.Add(pUnitPositionName);
								physicalCashUnitInfo.lpPhysicalPositionName = pUnitPositionName;
								physicalCashUnitInfo.ulCount = physUnit.Count;
								physicalCashUnitInfo.usPStatus = Convert.ToUInt16(WFSCIM.WFS_CIM_STATE.WFS_CIM_STATCUOK);
								physicalCashUnitInfo.lpszExtra = IntPtr.Zero;
								physicalCashUnitInfo.cUnitID = pUnitID;

								iPtrphysicCashUnit = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMPHCU)));
								Marshal.StructureToPtr(physicalCashUnitInfo, iPtrphysicCashUnit, false);
								listIPToFree.Add(iPtrphysicCashUnit);
								Marshal.WriteIntPtr(iPtrphysicCashUnitArray + (physicalUnitCount * Marshal.SizeOf(typeof(IntPtr))), iPtrphysicCashUnit);
								physicalUnitCount++;
								configuredCUs.Add(physUnit);
							}
							cashUnitInfo.lppPhysical = iPtrphysicCashUnitArray;

							iPtrCashUnitStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMCASHIN)));
							Marshal.StructureToPtr(cashUnitInfo, iPtrCashUnitStruct, false);
							listIPToFree.Add(iPtrCashUnitStruct);
							cashInList.Add(iPtrCashUnitStruct);

							UShortCounter++;
						}

						if (cashInList.Count > 0)
						{
							iPtrCashArray = Marshal.AllocHGlobal(cashInList.Count * Marshal.SizeOf(typeof(IntPtr)));
							listIPToFree.Add(iPtrCashArray);
							UShortCounter = 0;

							foreach (var element in cashInList)
							{
								Marshal.WriteIntPtr(iPtrCashArray + (UShortCounter * Marshal.SizeOf(typeof(IntPtr))), element);
								UShortCounter++;
							}
						}

						cashUnitStruct = new WFSImplementation.WFSCIM.WFSCIMCASHINFO();
						cashUnitStruct.lppCashIn = iPtrCashArray;
						cashUnitStruct.usCount = (UInt16)cashInList.Count;

						//alocando memória para a estrutura a ser enviada
						iPtrCashUnitStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMCASHINFO)));
						Marshal.StructureToPtr(cashUnitStruct, iPtrCashUnitStruct, true);
						listIPToFree.Add(iPtrCashUnitStruct);

						if (iPtrCashUnitStruct != IntPtr.Zero && Marshal.ReadIntPtr(iPtrCashUnitStruct) != IntPtr.Zero)
						{
							executingService = hServiceCIM;
							if ((rc = (int)WFSImplementation.WFS.WFSExecute(hServiceCIM, (UInt16)WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_END_EXCHANGE, iPtrCashUnitStruct, timeOut, ref pResult)) != (int)WFS.WFS_SUCCESS)
							{
								FreePointers();
								NotifyError("CIM", rc);
							}
							else
							{
								WFS.WFSRESULT setResult = (WFS.WFSRESULT)Marshal.PtrToStructure(pResult, typeof(WFS.WFSRESULT));
								if (setResult.hResult != WFS.WFS_SUCCESS)
									NotifyError("CIM", setResult.hResult);
							}
						}
						else
						{
							usLastError = (UInt16)ErrorCodes.ERR_ALLOC_MEMORY;
							InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
						}

					}
					catch (Exception ex)
					{
						usLastError = (UInt16)ErrorCodes.ERR_PARAMETERS;
						strLastError = ex.Message;
						InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
					}
				}
				else
				{
					this.NotifyError("CIM", wfsCIMStartExResult.hResult);
				}
			}

			else
			{
				this.NotifyError("CIM", rc);
			}

			WFSImplementation.WFS.WFSFreeResult(pResult);
			FreePointers();
		}
		#endregion


		#region CDM Internal methods
		//Set a target for MiniSelfAudit command
		protected void ServiceSyncAsyncMiniSelfAuditCDM(CashUnitPosition pos, UInt32 uiCount, bool blAsync)
		{

			try
			{
				ServiceGetCashUnitsCDM();
				ServiceGetCashUnitsCIM();

				var unit = (ushort)cashUnitsGet.ToArray().First(c => c.Position.Equals(pos)).Number;

				int cdmUShortSize = Marshal.SizeOf(typeof(UInt16));

				WFSImplementation.WFSCDM.WFSCDMEXTCOUNT2 wfsExtCount2Struct = new WFSImplementation.WFSCDM.WFSCDMEXTCOUNT2();
				wfsExtCount2Struct.lpusNumbers = Marshal.AllocHGlobal(cdmUShortSize * 2);

				if (wfsExtCount2Struct.lpusNumbers != IntPtr.Zero)
				{
					listIPToFree.Add(wfsExtCount2Struct.lpusNumbers);
					Marshal.WriteInt16(wfsExtCount2Struct.lpusNumbers, (Int16)unit);
					Marshal.WriteInt16(wfsExtCount2Struct.lpusNumbers + cdmUShortSize, 0);
					wfsExtCount2Struct.ulCount = uiCount;

					IntPtr ptrExtCount2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMEXTCOUNT2)));

					if (ptrExtCount2 != IntPtr.Zero)
					{
						listIPToFree.Add(ptrExtCount2);
						Marshal.StructureToPtr(wfsExtCount2Struct, ptrExtCount2, true);
						uint timeOut = 600000;  //maximun value = 10min
						int rc = 0;
						IntPtr pResult = IntPtr.Zero;


						if (blAsync)
						{
							rc = (int)WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, (UInt16)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_EXT_COUNT2, ptrExtCount2, timeOut, wndHandle, ref executingRequest);
						}
						else
						{
							rc = (int)WFSImplementation.WFS.WFSExecute(hServiceCDM, (UInt16)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_EXT_COUNT2, ptrExtCount2, timeOut, ref pResult);
						}

						if (rc != (int)WFS.WFS_SUCCESS)
						{
							WFSImplementation.WFS.WFSFreeResult(pResult);
							NotifyError("CDM", rc);
						}
						//se for sync então dispara evento de termino do comando
						if (!blAsync)
						{
							InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, usLastError, true));
						}
					}
					else
					{
						throw new Exception(Resources.ERROR_ALLOC_STRUCT);
					}

					FreePointers();
				}
				else
				{
					throw new Exception(Resources.ERROR_ALLOC_LIST);
				}
			}
			catch (Exception ex)
			{
				FreePointers();
				usLastError = (UInt16)ErrorCodes.ERR_EXCHANGE_MINISELFAUDIT;
				strLastError = ex.Message;
				InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, ex.Message));
				InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, usLastError, true));
			}
		}

		//Set a target for Retract command
		protected void ServiceAsyncRetractCDM()
		{

			try
			{
				WFSImplementation.WFSCDM.WFSCDMRETRACT wfsRetractStruct = new WFSImplementation.WFSCDM.WFSCDMRETRACT();
				wfsRetractStruct.fwOutputPosition = Convert.ToUInt16(WFS_CDM_POSITION.WFS_CDM_POSFRONT);
				wfsRetractStruct.usRetractArea = (ushort)((model == SupportedModel.G730_SP || model == SupportedModel.G960_SP) ? (int)WFSCDM.WFS_CDM_RETRACT_AREAS.WFS_CDM_RA_ITEMCASSETTE : (int)WFSCDM.WFS_CDM_RETRACT_AREAS.WFS_CDM_RA_RETRACT);

				//alocando memória para a estrutura de retract a ser enviada
				IntPtr iPtrRetractStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMRETRACT)));

				if (iPtrRetractStruct != IntPtr.Zero)
				{
					listIPToFree.Add(iPtrRetractStruct);
					Marshal.StructureToPtr(wfsRetractStruct, iPtrRetractStruct, true);
					uint timeOut = 600000;  //maximun value = 10min
					int rc = 0;

					//PELVEREX Async command execution
					if ((rc = (int)WFSImplementation.WFS.WFSAsyncExecute(hServiceCDM, (UInt16)WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_RETRACT, iPtrRetractStruct, timeOut, wndHandle, ref executingRequest)) != (int)WFS.WFS_SUCCESS)
					{
						FreePointers();
						NotifyError("CDM", rc);
						InvokeCommandExecutedEvent(new CommandExecutedEventArgs(executingCommand, usLastError, true));
					}
				}
				else
				{
					throw new Exception(Resources.ERROR_ALLOC_STRUCT);
				}
			}
			catch (Exception ex)
			{
				usLastError = (UInt16)ErrorCodes.ERR_EXCHANGE_RETRACT;
				strLastError = ex.Message;
				InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, ex.Message));
				InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.MiniSelfAudit, usLastError, true));
			}
		}
		#endregion


	}
}
