using System;
using System.Linq;
using System.Threading;
using WFSImplementation;

namespace BelvaNia
{
	/// <summary>
	/// The device controller for arm module that communicates with XFS framework.
	/// This class derived from DeviceControllerBase.
	/// </summary>
	internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
	{

		/// <summary>
		/// Utility method that converts retract destination to its relevant retract area.
		/// </summary>
		/// <param name="blValidate"></param>
		/// <returns></returns>
		private WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS DetermineCIMRetract(bool blValidate)
		{
			// Stays WFS_CIM_RA_INVALID only if neither branch assigns; every path below replaces
			// it.
			WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS retract = WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS.WFS_CIM_RA_INVALID;
			// A zero destination means no single area was chosen, so validation accepts any of
			// retract, reject or transport as a combined flag set.
			if (this.retractDestination == 0)
			{
				if (blValidate)
					retract = WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS.WFS_CIM_RA_RETRACT | WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS.WFS_CIM_RA_REJECT | WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS.WFS_CIM_RA_TRANSPORT;
				else
					retract = WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS.WFS_CIM_RA_REJECT;
			}
			else
			{
				// A nonzero destination is cast straight to the flag enum, so it must already hold
				// valid retract-area bits.
				if (blValidate)
					retract = (WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS)this.retractDestination;
				else
					retract = WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS.WFS_CIM_RA_REJECT;
			}
			return retract;
		}


		/// <summary>
		/// This utility method determins proper parameters for CIM framework regarding to cash unit position.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="fwItemType"></param>
		/// <param name="fwType"></param>
		private void DetermineCIMTypes(CashUnit info, ref uint fwItemType, ref uint fwType)
		{
			// Every branch assigns a pair (fwItemType, fwType); the pairs used here are (1,4),
			// (0,0), (4,2), (1,5), (4,1), (1,22) and (1,2).
			switch (this.model)
			{
				case SupportedModel.G60_SP:
				case SupportedModel.GSR50_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Reject:
						case CashUnitPosition.Counterfeit:
							fwItemType = 1;
							fwType = 4;
							break;
						// On these models Cassette1 to Cassette3 always get (0,0) whatever their
						// mode; only unlisted positions fall through to the mode check.
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
							fwItemType = 0;
							fwType = 0;
							break;
						case CashUnitPosition.CashBox1:
						case CashUnitPosition.CashBox2:
						case CashUnitPosition.CashBox3:
							fwItemType = 4;
							fwType = 2;
							break;
						case CashUnitPosition.ExceptBox1:
						case CashUnitPosition.ExceptBox2:
							fwItemType = 1;
							fwType = 5;
							break;
						default:
							{
								// CashIn and Recycle units both map to (4,2); every other mode
								// maps to (0,0).
								if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
								{
									fwItemType = 4;
									fwType = 2;
								}
								else
								{
									fwItemType = 0;
									fwType = 0;
								}
								break;
							}
					}
					break;
				case SupportedModel.G600_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Reject:
						case CashUnitPosition.Counterfeit:
						case CashUnitPosition.Capture:
							fwItemType = 1;
							fwType = 4;
							break;
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
						case CashUnitPosition.Cassette4:
							{
								if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
								{
									fwItemType = 4;
									fwType = 2;
								}
								else
								{
									fwItemType = 0;
									fwType = 0;
								}
								break;
							}
						default:
							fwItemType = 0;
							fwType = 0;
							break;
					}
					break;
				case SupportedModel.G750_SP:
				case SupportedModel.G730_SP:
					{
						// This switch has no default, so a position not listed leaves fwItemType
						// and fwType as the caller passed them.
						switch (info.Position)
						{
							case CashUnitPosition.Retract:
							case CashUnitPosition.Counterfeit:
							case CashUnitPosition.Reject:
								fwItemType = 1;
								fwType = 4;
								break;
							case CashUnitPosition.Cassette1:
							case CashUnitPosition.Cassette2:
							case CashUnitPosition.Cassette3:
							case CashUnitPosition.Cassette4:
							case CashUnitPosition.CassetteA:
								{
									if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
									{
										fwItemType = 4;
										fwType = 2;
									}
									else
									{
										fwItemType = 0;
										fwType = 0;
									}
									break;
								}
						}
						break;
					}
				case SupportedModel.G960_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Retract:
						case CashUnitPosition.Reject:
							fwItemType = 1;
							fwType = 4;
							break;
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
						case CashUnitPosition.Cassette4:
						case CashUnitPosition.Cassette5:
						case CashUnitPosition.Cassette6:
						case CashUnitPosition.Cassette7:
						case CashUnitPosition.Cassette8:
							{
								if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
								{
									fwItemType = 4;
									fwType = 2;
								}
								else
								{
									fwItemType = 0;
									fwType = 0;
								}
								break;
							}
						// CassetteA gets a fixed (4,1) regardless of mode, unlike the numbered
						// cassettes.
						case CashUnitPosition.CassetteA:
							fwItemType = 4;
							fwType = 1;
							break;
						case CashUnitPosition.Escrow:
						case CashUnitPosition.Escrow2:
							fwItemType = 1;
							fwType = 22;
							break;
						case CashUnitPosition.Collection:
						case CashUnitPosition.Reservoir:
							fwItemType = 1;
							fwType = 2;
							break;
						case CashUnitPosition.RejectA:
						case CashUnitPosition.RejectB:
						case CashUnitPosition.RejectC:
						case CashUnitPosition.INOUT:
							fwItemType = 0;
							fwType = 0;
							break;
						default:
							{
								fwItemType = 0;
								fwType = 0;
								break;
							}
					}
					break;
				default:
					fwItemType = 0;
					fwType = 0;
					break;
			}
		}//End DetermineCIMTypes(...).

		/// <summary>
		/// This utility method determins proper parameters for CDM framework regarding to cash unit position.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="usType"></param>
		private void DetermineCDMTypes(CashUnit info, ref ushort usType)
		{

			// Every reachable branch assigns usType; any model not listed gets 0.
			switch (this.model)
			{
				case SupportedModel.G60_SP:
				case SupportedModel.GSR50_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Retract:
							usType = 6;
							break;
						case CashUnitPosition.Counterfeit:
						case CashUnitPosition.Reject:
							usType = 2;
							break;
						// Cassette1 and Cassette2 always get 3 here, but Cassette3 falls to the
						// default and is typed by its mode.
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
							usType = 3;
							break;
						case CashUnitPosition.CashBox:
						case CashUnitPosition.CashBox1:
						case CashUnitPosition.CashBox2:
						case CashUnitPosition.CashBox3:
							usType = 2;
							break;
						case CashUnitPosition.ExceptBox1:
						case CashUnitPosition.ExceptBox2:
							usType = 2;
							break;
						default:
							{
								// Any position not listed is typed by mode: CashIn or Recycle
								// gives 12, anything else 0.
								if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
									usType = 12;
								else
									usType = 0;
								break;
							}
					}
					break;
				case SupportedModel.G600_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Reject:
						case CashUnitPosition.Counterfeit:
						case CashUnitPosition.Capture:
							usType = 6;
							break;
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
						case CashUnitPosition.Cassette4:
							{
								if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
									usType = 12;
								else
									usType = 0;
							}
							break;
						default:
							usType = 0;
							break;
					}
					break;
				case SupportedModel.G750_SP:
				case SupportedModel.G730_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Retract:
							usType = 6;
							break;
						case CashUnitPosition.Counterfeit:
						case CashUnitPosition.Reject:
							usType = 2;
							break;
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
						case CashUnitPosition.Cassette4:
						case CashUnitPosition.CassetteA:
							{
								if (info.Mode == CashUnitMode.CashIn || info.Mode == CashUnitMode.Recycle)
									usType = 12;
								else
									usType = 0;
							}
							break;
						default:
							usType = 0;
							break;
					}
					break;
				// These models type all six cassettes as 3 with no mode check.
				case SupportedModel.F56_F53_SP:
				case SupportedModel.F510_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Reject:
							usType = 2;
							break;
						case CashUnitPosition.Counterfeit:
						case CashUnitPosition.Retract:
							usType = 6;
							break;
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
						case CashUnitPosition.Cassette4:
						case CashUnitPosition.Cassette5:
						case CashUnitPosition.Cassette6:
							usType = 3;
							break;
						default:
							usType = 0;
							break;
					}
					break;
				case SupportedModel.G960_SP:
					switch (info.Position)
					{
						case CashUnitPosition.Retract:
							usType = 6;
							break;
						case CashUnitPosition.Reject:
							usType = 2;
							break;
						case CashUnitPosition.Cassette1:
						case CashUnitPosition.Cassette2:
						case CashUnitPosition.Cassette3:
						case CashUnitPosition.Cassette4:
						case CashUnitPosition.Cassette5:
						case CashUnitPosition.Cassette6:
						case CashUnitPosition.Cassette7:
						case CashUnitPosition.Cassette8:
							// Unlike the other models, CashIn mode is not mapped to 12 here: only
							// Dispense gives 3 and Recycle gives 12, so a CashIn cassette gets 0.
							switch (info.Mode)
							{
								case CashUnitMode.Dispense:
									{
										usType = 3;
										break;
									}
								case CashUnitMode.Recycle:
									{
										usType = 12;
										break;
									}
								default:
									{
										usType = 0;
										break;
									}
							}
							break;
						case CashUnitPosition.CassetteA:
							usType = 12;
							break;
						case CashUnitPosition.Collection:
							usType = 2;
							break;

						case CashUnitPosition.Reservoir:
							usType = 31;
							break;

						case CashUnitPosition.Escrow:
						case CashUnitPosition.Escrow2:
							usType = 32;
							break;

						default:
							usType = 0;
							break;
					}
					break;
				default:
					usType = 0;
					break;
			}
		}//End DetermineCDMTypes(...).


		/// <summary>
		/// Determines the position for banknote(s) to be dispensed.
		/// </summary>
		/// <param name="dd"></param>
		private WFS_CDM_POSITION DetermineDispensePosition(DispenseDestination dd)
		{
			// Any destination other than Front or Rear returns WFS_CDM_POSNULL.
			WFS_CDM_POSITION pos = WFS_CDM_POSITION.WFS_CDM_POSNULL;
			switch (dd)
			{
				case DispenseDestination.Front:
					pos = WFS_CDM_POSITION.WFS_CDM_POSFRONT;
					break;

				case DispenseDestination.Rear:
					pos = WFS_CDM_POSITION.WFS_CDM_POSREAR;
					break;
			}
			return pos;
		}//End DetermineDispensePosition(...).

		/// <summary>
		/// Determines physical number of cash unit
		/// </summary>
		/// <param name="pos"></param>
		private ushort DetermineCashUnitNumber(CashUnitPosition pos)
		{
			ushort result = 0;
			// Only G960_SP has a mapping; every other model, and any position not listed, returns
			// 0.
			switch (this.SelectedModel)
			{
				case SupportedModel.G960_SP:
					switch (pos)
					{
						// The physical numbers do not follow the enum order: Cassette1 to 4 are 1
						// to 4, CassetteA is 5, and Cassette5 to 8 are 7 to 10.
						case CashUnitPosition.Cassette1: result = 1; break;
						case CashUnitPosition.Cassette2: result = 2; break;
						case CashUnitPosition.Cassette3: result = 3; break;
						case CashUnitPosition.Cassette4: result = 4; break;
						case CashUnitPosition.Cassette5: result = 7; break;
						case CashUnitPosition.Cassette6: result = 8; break;
						case CashUnitPosition.Cassette7: result = 9; break;
						case CashUnitPosition.Cassette8: result = 10; break;
						case CashUnitPosition.CassetteA: result = 5; break;
					}
					break;
			}
			return result;
		}


		/// <summary>
		/// This utility method returns cash unit status in to the <c>CashUnitStaus</c> a computer-reable
		/// form.
		/// </summary>
		/// <param name="usStatus"></param>
		/// <returns></returns>
		private CashUnitStatus DecodeUnitStatus(ushort usStatus)
		{
			CashUnitStatus status = CashUnitStatus.OK;

			// Enum.TryParse accepts any numeric string, even one with no named member, so the
			// parsed value is also checked against the defined members.
			var values = (CashUnitStatus[])Enum.GetValues(typeof(CashUnitStatus));

			CashUnitStatus result;
			// A value that is not a defined member, including a combination of members, falls back
			// to OK instead of passing through as an unnamed enum value.
			if (Enum.TryParse<CashUnitStatus>(usStatus.ToString(), out result) && values.Contains(result))
			{
				status = result;
			}

			return status;
		}//End DecodeUnitStatus(..).


		/// <summary>
		/// This utility method decodes cash unit(s) capacity status.Unfortunately, some devices doesn't support
		/// required statistics. 
		/// </summary>
		/// <param name="usStatus"></param>
		/// <returns></returns>
		private CashUnitCapacityStatus DecodeUnitCapacityStatus(ushort usStatus)
		{
			CashUnitCapacityStatus status = CashUnitCapacityStatus.OK;

			// Same rule as DecodeUnitStatus: an undefined or combined value gives OK.
			var values = (CashUnitCapacityStatus[])Enum.GetValues(typeof(CashUnitCapacityStatus));

			CashUnitCapacityStatus result;
			if (Enum.TryParse<CashUnitCapacityStatus>(usStatus.ToString(), out result) && values.Contains(result))
			{
				status = result;
			}

			return status;
		}//End DecodeUnitCapacityStatus(..).


		/// <summary>
		/// This utility method just calls ErrorOccurred rised in a new seperete thread.
		/// Because of in some case a programmer puts a Msgbox inside event procedure and automation core 
		/// waitng for event procedure to return it blocks host.
		/// </summary>
		/// <param name="e"></param>
		protected void InvokeErrorOccurredEvent(ErrorOccurredEventArgs e)
		{

			var executeEvent = new ThreadStart(() =>
			{
				// The delegate is copied to a local so a handler removed between the null check
				// and the call cannot cause a null invocation.
				ErrorOccurredDelegate eventFire = this.ErrorOccurred;
				if (eventFire != null) eventFire(this, e);
			});
			// A new foreground thread is used for each raise, so events can overlap and arrive out
			// of order, and the process stays alive until each handler returns.
			Thread eventThread = new Thread(executeEvent);
			eventThread.Start();

		}


		/// <summary>
		/// This utility method just calls <c>CommandExecuted</c> event in a new seperete thread. Because of
		/// in some cases a programmer puts a Msgbox inside event procedure and automation core 
		/// waitng for event procedure to return it'll cause to automation core blocks host.
		/// </summary>
		/// <param name="e"></param>
		protected void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
		{

			//Reset command vars.
			executingCommand = CommandType.None;
			executingRequest = 0;
			usLastError = 0;
			strLastError = String.Empty;

			// The command fields are cleared before the thread starts, so a handler that begins a
			// new command is not overwritten by this reset.
			var executeEvent = new ThreadStart(() =>
			{
				CommandExecutedDelegate eventFire = this.CommandExecuted;
				if (eventFire != null) eventFire(this, e);
			});
			Thread eventThread = new Thread(executeEvent);
			eventThread.Start();

		}//End InvokeCommandExecutedEvent(..).

		/// <summary>
		/// This utility method just calls <c>CommandExecuted</c> event in a new seperete thread. Because of
		/// in some cases a programmer puts a Msgbox inside event procedure and automation core 
		/// waitng for event procedure to return it'll cause to automation core blocks host.
		/// </summary>
		/// <param name="e"></param>
		protected void InvokeCommandExecutedEventNoReset(CommandExecutedEventArgs e)
		{

			//Reset command vars.
			executingRequest = 0;
			usLastError = 0;
			strLastError = String.Empty;

			// Unlike InvokeCommandExecutedEvent, executingCommand is kept here, so the handler and
			// the caller still see the command as in progress.
			var executeEvent = new ThreadStart(() =>
			{
				CommandExecutedDelegate eventFire = this.CommandExecuted;
				if (eventFire != null) eventFire(this, e);
			});
			Thread eventThread = new Thread(executeEvent);
			eventThread.Start();

		}//End InvokeCommandExecutedEventNoReset(..).

		/// <summary>
		/// This utility method just calls UnitEvent rised in a new seperete thread.
		/// Because of in some case a programmer puts a Msgbox inside event procedure and automation core 
		/// waitng for event procedure to return it blocks host.
		/// </summary>
		/// <param name="e"></param>
		protected void InvokeUnitEvent(UnitEventArgs e)
		{

			// Each raise runs on its own thread, so the caller does not wait for handlers and the
			// order between events is not guaranteed.
			var executeEvent = new ThreadStart(() =>
			{
				UnitEventDelegate eventFire = this.UnitEvent;
				if (eventFire != null) eventFire(this, e);
			});
			Thread eventThread = new Thread(executeEvent);
			eventThread.Start();

		}

		/// <summary>
		/// This utility method just calls NoteProcessed rised in a new seperete thread.
		/// Because of in some case a programmer puts a Msgbox inside event procedure and automation core 
		/// waitng for event procedure to return it blocks host.
		/// </summary>
		/// <param name="e"></param>
		protected void InvokeNoteProcessedEvent(NoteProcessedEventArgs e)
		{

			// The handler runs on a separate thread, so it must not assume it is on the caller's
			// thread or that earlier NoteProcessed events have finished.
			var executeEvent = new ThreadStart(() =>
			{
				NoteProcessedDelegate eventFire = this.NoteProcessed;
				if (eventFire != null) eventFire(this, e);
			});
			Thread eventThread = new Thread(executeEvent);
			eventThread.Start();

		}

	}//End class DeviceControllerXFSBase

}//End namespace BelvaNia.
