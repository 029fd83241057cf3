/*
 * Checks dispense requests against the note limit, polls device state on a one-second timer, and
 * queues device commands for log extraction, HT, SB, SI and RT. UnitStateWatchTimer compares the
 * module and near-end byte arrays in f0UnitState with the previous snapshot. It maps bits and
 * bytes to cash unit positions, updates each unit's status and capacity, and raises inserted,
 * ejected and threshold events. Commands are queued by locking configurationQueue, adding a
 * CommandExecutionEntry and then setting eventQueueAdded. Entries typed CommandType.None are
 * treated as background work: StopStateWatchTimer removes them, and IsLastCommandInQueue ignores
 * them.
 */
using System;
using System.Linq;
using System.IO.Compression;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Xml.Serialization;
using DLib;

namespace BelvaNia.Models.G960
{
	internal partial class G960DLevelController : DeviceControllerDLevelBase
	{
		/// <summary>
		/// Returns true when the request fits within unitSettings.MaxNotesOut. Otherwise it sets
		/// usErrorCode and raises ErrorOccurred. With blByAmount set, ndaNotes must hold at least
		/// one entry, because only ndaNotes[0].Amount is read, as a money amount.
		/// </summary>
		private bool VerifyNoteLimitForDispense( NoteDenominationAmount[] ndaNotes, bool blByAmount )
		{
			bool	blResult	= false;

			if( !blByAmount )
			{
				// By note count, the Amount of every entry is summed as a number of notes. For
				// example, entries of 3 and 4 give 7, which fails when MaxNotesOut is 6.
				if( ndaNotes.Sum( n => n.Amount ) > Convert.ToInt32( unitSettings.MaxNotesOut ) )
				{
					usErrorCode	= 2817;
				}
				else
				{
					blResult	= true;
				}
			}
			else
			{
				double	dCurrentCount	= 0;
				int		iCount			= 0;

				// Simulates a greedy pick from the largest denomination down, skipping the three
				// reject units. Example: a target of 150 with units of 100 and 20 takes 100, 20,
				// 20, 20, which gives 160 and iCount 4, so the pick may overshoot the amount.
				foreach( CashUnit cu in cashUnits.Where( c => !c.Position.Equals( CashUnitPosition.RejectA ) && !c.Position.Equals( CashUnitPosition.RejectB ) && !c.Position.Equals( CashUnitPosition.RejectC ) ).OrderByDescending( c => c.Currency.Denomination ) )
				{
					for( UInt32 ui = 0; ui < cu.Count; ui++ )
					{
						dCurrentCount	+= cu.Currency.Denomination;
						iCount++;

						if( dCurrentCount >= ndaNotes[0].Amount )
						{
							break;
						}
					}
					
					// The inner break only leaves the per-note loop, so this stops the walk over
					// the remaining cash units.
					if( dCurrentCount >= ndaNotes[0].Amount )
					{
						break;
					}
				}

				if( dCurrentCount >= ndaNotes[0].Amount )
				{
					if( iCount > Convert.ToInt32( unitSettings.MaxNotesOut ) )
					{
						usErrorCode = 2817;
					}
					else
					{
						blResult	= true;
					}
				}
				else
				{
					// The whole non-reject stock summed below the requested amount.
					usErrorCode	= (int)ASBRAError.HAS_NO_CASH_TO_DISPENSE;
				}
			}
			
			if( !blResult )
			{
				// usErrorCode was set by whichever branch failed, so the event carries that code.
				InvokeErrorOccurredEvent( new ErrorOccurredEventArgs( usErrorCode, string.Empty, 0L ) );
			}

			return blResult;
		}

		/// <summary>
		/// When a command other than CancelLastCommand is running and no non-None entry remains
		/// queued, reports error 1088 with the reporting command and message. It then finishes
		/// every CommandType flag contained in executingCommand. Any exception is swallowed.
		/// </summary>
		private void VerifyQueue( KnownCommands reporting, string strMessage )
		{
			try
			{
				if( !executingCommand.Equals( CommandType.None ) )
				{  
					if( !executingCommand.Equals( CommandType.CancelLastCommand ) && IsLastCommandInQueue( ) )
					{
						usErrorCode	= 1088;
						InvokeErrorOccurredEvent( new ErrorOccurredEventArgs( usErrorCode, string.Format( "{0}: {1}", reporting, strMessage ), 0L ) );
						
						AutoResetEvent	are	= null;
						foreach( object o in Enum.GetValues( typeof( CommandType ) ) )
						{
							// executingCommand is tested as a bit set, so a combined value signals
							// each member flag's finished event and raises one CommandExecuted per
							// flag.
							if( !( (CommandType)o ).Equals( CommandType.None ) && ( (ulong)executingCommand & (ulong)(CommandType)o ) > 0 )
							{
								finishedEvents.TryGetValue( (CommandType)o, out are );
								if( are != null )
								{
									are.Set( );
								}
								InvokeCommandExecutedEvent( new CommandExecutedEventArgs( (CommandType)o, (UInt32)usErrorCode, true ) );
							}
						}
					}
				}
			}
			catch{}
		}

		/// <summary>
		/// Edge detection on one bit of the module state. If the bit goes from 0 to 1, the unit is
		/// marked Manipulated and counted as inserted. If it goes from 1 to 0, the unit is marked
		/// Missing and counted as ejected. An unchanged bit leaves the unit alone. Example: prev
		/// 0x00, curr 0x80, mask 0x80 gives an insertion.
		/// </summary>
		private void CheckPresenceStatus( byte btCurr, byte btPrev, UInt16 usMask, ref CashUnit cu, ref List<CashUnit> inserted, ref List<CashUnit> ejected )
		{
			if( ( btCurr & usMask ) > 0 && ( btPrev & usMask ) == 0 )
			{
				cu.Status	= CashUnitStatus.Manipulated;
				inserted.Add( cu );
			}
			else if( ( btCurr & usMask ) == 0 && ( btPrev & usMask ) > 0 )
			{
				cu.Status	= CashUnitStatus.Missing;
				ejected.Add( cu );
			}
		}

		/// <summary>
		/// Maps a near-end byte of 0 to 4 onto Empty, Low, OK, High and Full. A unit is added to
		/// threshold only when its capacity actually changes. Any other byte value is ignored.
		/// </summary>
		private void CheckCapacityStatus( byte btCapacity, ref CashUnit cu, ref List<CashUnit> threshold )
		{
			switch( btCapacity )
			{
				case 0x0:
					if( !cu.Capacity.Equals( CashUnitCapacityStatus.Empty ) )
					{
						cu.Capacity	= CashUnitCapacityStatus.Empty;
						threshold.Add( cu );
						break;
					}

					break;
				case 0x1:
					if( !cu.Capacity.Equals( CashUnitCapacityStatus.Low ) )
					{
						cu.Capacity	= CashUnitCapacityStatus.Low;
						threshold.Add( cu );
						break;
					}

					break;
				case 0x2:
					if( !cu.Capacity.Equals( CashUnitCapacityStatus.OK ) )
					{
						cu.Capacity	= CashUnitCapacityStatus.OK;
						threshold.Add( cu );
						break;
					}
					break;
				case 0x3:
					if( !cu.Capacity.Equals( CashUnitCapacityStatus.High ) )
					{
						cu.Capacity	= CashUnitCapacityStatus.High;
						threshold.Add( cu );
						break;
					}

					break;
				case 0x4:
					if( !cu.Capacity.Equals( CashUnitCapacityStatus.Full ) )
					{
						cu.Capacity	= CashUnitCapacityStatus.Full;
						threshold.Add( cu );
						break;
					}

					break;
			}
		}

		/// <summary>
		/// Keeps only notes of the given category and groups them by currency and denomination.
		/// Each group becomes one NoteIDCount, with the note ID from GetDenominationCode and the
		/// group size. An empty input or no match gives an empty list.
		/// </summary>
		private List<NoteIDCount> GetAllNotesForCategory( ProcessedNoteCategory cat, List<ProcessedNote> processed )
		{
			List<NoteIDCount>	lcResult	= new List<NoteIDCount>( );

			foreach( var n in from p in processed where p.Category.Equals( cat ) group p by new {p.Currency, p.Denomination} into g select new {g.Key, Count = g.Count( )} )
			{
				lcResult.Add( new NoteIDCount( )
							  {
								NoteID	= Convert.ToUInt32( GetDenominationCode( new Currency( ) { CurrencyCode = n.Key.Currency, Denomination = (uint)n.Key.Denomination } ) ),
								Count	= (uint)n.Count
							  } );
			}

			return lcResult;
		}
		
		/// <summary>
		/// Translates a device parameter name into a cash unit position. G9 maps to CassetteA, and
		/// any unlisted name yields CashUnitPosition.None.
		/// </summary>
		private CashUnitPosition AssignPosition( string paramName )
		{
			CashUnitPosition	position	= CashUnitPosition.None;

			switch( paramName )
			{
				case "G1":
					position	= CashUnitPosition.Cassette1;
					break;
				case "G2":
					position	= CashUnitPosition.Cassette2;
					break;
				case "G3":
					position	= CashUnitPosition.Cassette3;
					break;
				case "G4":
					position	= CashUnitPosition.Cassette4;
					break;
				case "G5":
					position	= CashUnitPosition.Cassette5;
					break;
				case "G6":
					position	= CashUnitPosition.Cassette6;
					break;
				case "G7":
					position	= CashUnitPosition.Cassette7;
					break;
				case "G8":
					position	= CashUnitPosition.Cassette8;
					break;
				case "G9":
					position	= CashUnitPosition.CassetteA;
					break;
				case "GA":
					position	= CashUnitPosition.RejectA;
					break;
				case "GB":
					position	= CashUnitPosition.RejectB;
					break;
				case "GC":
					position	= CashUnitPosition.RejectC;
					break;
				case "GH":
					position	= CashUnitPosition.INOUT;
					break;
				case "GI":
					position	= CashUnitPosition.Reservoir;
					break;
				case "GL":
					position	= CashUnitPosition.Collection;
					break;
			}

			return position;
		}

		/// <summary>
		/// Each member is created only if it is null, so repeated calls keep the existing objects.
		/// The suspend event starts signalled, which stops the heartbeat from firing. The
		/// state-available event starts unsignalled, so no comparison runs until new state is
		/// signalled. The timer first fires after 1000 ms and then every 1000 ms.
		/// </summary>
		private void StartStateWatchTimer( )
		{
			if( cqeHeartbeat == null )
			{
				cqeHeartbeat	= new CommandQueueEntry( KnownCommands.ST, dLevel.CreateCommand( KnownCommands.ST.ToString( ), true ), false );
			}

			if( eventSuspendTimer == null )
			{
				eventSuspendTimer	= new ManualResetEvent( true );
			}

			if( eventUnitStateAvailable == null )
			{
				eventUnitStateAvailable	= new ManualResetEvent( false );
			}

			if( timerUnitStateWatch == null )
			{
				timerUnitStateWatch	= new Timer( UnitStateWatchTimer, null, 1000, 1000 );
			}
		}

		/// <summary>
		/// Sets the suspend event before disposing, so a tick still in flight does not signal the
		/// heartbeat. The callback copies the event fields into locals and null-checks them, which
		/// tolerates the fields being nulled here.
		/// </summary>
		private void StopStateWatchTimer( )
		{
			if( timerUnitStateWatch != null )
			{
				eventSuspendTimer.Set( );
				timerUnitStateWatch.Change( 0, 0 );
				timerUnitStateWatch.Dispose( );
				timerUnitStateWatch	= null;
				eventUnitStateAvailable	= null;
				eventSuspendTimer		= null;

				sensorsToWatch.Clear( );
			}

			// Drops the queued background entries, such as those added by LogExtractionTimer,
			// while leaving command-owned entries in place.
			if( configurationQueue != null )
			{
				lock( configurationQueue ) configurationQueue.RemoveAll(
					delegate( CommandExecutionEntry s )
					{
						return s.CommandType.Equals( CommandType.None );
					} );
			}
		}

		/// <summary>
		/// Does work only when eventUnitStateAvailable is signalled. Resetting it first means each
		/// state snapshot is processed once, and later ticks wait for the next one.
		/// </summary>
		private void UnitStateWatchTimer( object state )
		{
			ManualResetEvent	stateAvailable	= eventUnitStateAvailable;
			if( stateAvailable != null && stateAvailable.WaitOne( 0 ) )
			{
				try
				{
					eventUnitStateAvailable.Reset( );

					byte[]	newModuleState;
					byte[]	newNearEndState;

					// Each watched sensor whose decoded state differs from its stored state raises
					// ItemsTaken with "Top" and is removed, so it reports only once.
					if( sensorsToWatch.Keys.Count > 0 )
					{
						string[]	arrSensors	= sensorsToWatch.Keys.ToArray( );

						foreach( SensorInfo sensor in unitMaintenance.DecodeSensorData( arrSensors, (byte[])f0UnitState.Elements[18u].Value ) )
						{
							SensorState	newState	= sensor.CurrentState;
							if( !newState.Equals( sensorsToWatch[sensor.PartInfo.Code].CurrentState ) )
							{
								InvokeUnitEvent( new UnitEventArgs( EventClass.Service, EventType.ItemsTaken, "Top" ) );
								sensorsToWatch.Remove( sensor.PartInfo.Code );
							}
						}
					}

					newModuleState	= (byte[])f0UnitState.Elements[10u].Value;
					newNearEndState	= (byte[])f0UnitState.Elements[8u].Value;

					// On the first pass, the previous snapshots are seeded from the current ones,
					// so no insert, eject or threshold event fires for the initial state.
					if( previousNearEndState == null )
					{
						previousNearEndState	= newNearEndState;
					}

					if( previousModuleState == null )
					{
						previousModuleState	= newModuleState;
						Validate24V( newModuleState );
					}

					// Unit events are evaluated only when either byte array differs element by
					// element from its snapshot.
					if( !newNearEndState.SequenceEqual( previousNearEndState ) || !newModuleState.SequenceEqual( previousModuleState ) )
					{
						List<CashUnit>	inserted	= new List<CashUnit>( );
						List<CashUnit>	ejected		= new List<CashUnit>( );
						List<CashUnit>	threshold	= new List<CashUnit>( );

						for( int i = 0; i < cashUnits.Count; i++ )
						{
							CashUnit	cu	= cashUnits[i];

							// Cassettes 1 to 8 use module byte 1, bits 0x80 down to 0x01, and
							// near-end bytes 4 to 11. CassetteA and the rejects use module byte 2
							// and near-end bytes 12 and 16 to 18. Collection uses module byte 3
							// and near-end byte 22. Other positions are not checked.
							switch( cashUnits[i].Position )
							{
								case CashUnitPosition.Cassette1:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x80, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[4], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette2:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x40, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[5], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette3:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x20, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[6], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette4:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x10, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[7], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette5:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x08, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[8], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette6:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x04, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[9], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette7:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x02, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[10], ref cu, ref threshold );
									break;
								case CashUnitPosition.Cassette8:
									CheckPresenceStatus( newModuleState[1], previousModuleState[1], 0x01, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[11], ref cu, ref threshold );
									break;
								case CashUnitPosition.CassetteA:
									CheckPresenceStatus( newModuleState[2], previousModuleState[2], 0x80, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[12], ref cu, ref threshold );
									break;
								case CashUnitPosition.Collection:
									CheckPresenceStatus( newModuleState[3], previousModuleState[3], 0x20, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[22], ref cu, ref threshold );
									break;
								case CashUnitPosition.RejectA:
									CheckPresenceStatus( newModuleState[2], previousModuleState[2], 0x08, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[16], ref cu, ref threshold );
									break;
								case CashUnitPosition.RejectB:
									CheckPresenceStatus( newModuleState[2], previousModuleState[2], 0x04, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[17], ref cu, ref threshold );
									break;
								case CashUnitPosition.RejectC:
									CheckPresenceStatus( newModuleState[2], previousModuleState[2], 0x02, ref cu, ref inserted, ref ejected );
									CheckCapacityStatus( newNearEndState[18], ref cu, ref threshold );
									break;
							}

							// Writing cu back keeps cashUnits in step with the changes made
							// through the ref argument.
							cashUnits[i]	= cu;
						}

						if( inserted.Count > 0 )
						{
							InvokeUnitEvent( new UnitEventArgs( EventClass.System, EventType.CashUnitInserted, inserted.ToArray( ) ) );
						}
						
						if( ejected.Count > 0 )
						{
							InvokeUnitEvent( new UnitEventArgs( EventClass.System, EventType.CashUnitEjected, ejected.ToArray( ) ) );
						}
						
						if( threshold.Count > 0 )
						{
							InvokeUnitEvent( new UnitEventArgs( EventClass.Service, EventType.CashUnitThreshold, threshold.ToArray( ) ) );
						}

						UpdateCashUnitStatus( inserted );

						Validate24V( newModuleState );

						// Snapshots advance only after the events are raised. If an exception is
						// swallowed earlier, the old snapshot stays for the next comparison.
						previousModuleState	= newModuleState;
						previousNearEndState	= newNearEndState;
					}
				}
				catch{}
			}
			
			// Runs on every tick, whether or not state was processed: the heartbeat is signalled
			// whenever the suspend event is unsignalled.
			ManualResetEvent	suspendTimer	= eventSuspendTimer;
			if( suspendTimer != null && !suspendTimer.WaitOne( 0 ) )
			{
				eventHeartbeat.Set( );
			}
		}

		private void Validate24V( byte[] newModuleState )
		{
		}

		/// <summary>
		/// Signals that log extraction is in progress and clears the log and bill-validator buffers
		/// and block counter. It then queues SI followed by SB as one background entry typed
		/// CommandType.None, and calls the base handler last. Exceptions are swallowed.
		/// </summary>
		protected override void LogExtractionTimer( object state )
		{
			try
			{
				eventExtractingMaintenanceLogs.Set( );

				logInfo				= new List<byte[]>( );
				bvInfo				= new List<byte[]>( );
				uiBVBlockNumber		= 0;

				List<CommandQueueEntry>	cqeList		= new List<CommandQueueEntry>( );

				DCommand				cmdSI		= dLevel.CreateCommand( KnownCommands.SI.ToString( ), false );
				DParameter				paramA0		= cmdSI.requestParams["A0"];
				// The SI command's A0 parameter is replaced by a single two-byte binary element.
				paramA0.Elements.Clear( );
				paramA0.Elements.Add( 0x1, new Element( 0x1, string.Empty, DataType.BINARY, 2, null, "JZ" ) );
				cmdSI.requestParams["A0"]	= paramA0;
				cqeList.Add( new CommandQueueEntry( KnownCommands.SI, cmdSI, false ) );

				DCommand				cmdSB		= dLevel.CreateCommand( KnownCommands.SB.ToString( ), false );
				cqeList.Add( new CommandQueueEntry( KnownCommands.SB, cmdSB, false ) );

				lock( configurationQueue ) configurationQueue.Add( new CommandExecutionEntry( CommandType.None, cqeList, null ) );
				eventQueueAdded.Set( );

				base.LogExtractionTimer( state );
			}
			catch{}
		}

		/// <summary>
		/// A one-shot timer callback whose state is a ManualResetEvent. When that event is
		/// signalled, HT is queued under the running command and eventCommandExecuted is set. The
		/// timer is disposed and cleared in every case.
		/// </summary>
		private void RASCommandControlTimer( object state )
		{
			if( state != null && ( (ManualResetEvent)state ).WaitOne( 0 ) )
			{
				List<CommandQueueEntry>	cqeList		= new List<CommandQueueEntry>( );

				DCommand				cmdHT		= dLevel.CreateCommand( KnownCommands.HT.ToString( ), false );
				cqeList.Add( new CommandQueueEntry( KnownCommands.HT, cmdHT, false ) );

				lock( configurationQueue ) configurationQueue.Add( new CommandExecutionEntry( executingCommand, cqeList, null ) );
				eventQueueAdded.Set( );

				eventCommandExecuted.Set( );
			}

			if( timerRASControl != null )
			{
				timerRASControl.Dispose( );
			}
			timerRASControl	= null;
		}

		/// <summary>
		/// Builds an RT command and has FillParameterI2 fill its I2 parameter, held in the local
		/// paramI1. The command is queued under the currently executing command type.
		/// </summary>
		private void SendRTCommand( )
		{
			List<CommandQueueEntry>	cqeList		= new List<CommandQueueEntry>( );

			DCommand				cmdRT		= dLevel.CreateCommand( KnownCommands.RT.ToString( ), false );
			DParameter				paramI1		= cmdRT.requestParams["I2"];

			FillParameterI2( ref paramI1 );

			cmdRT.requestParams["I2"]	= paramI1;
			cqeList.Add( new CommandQueueEntry( KnownCommands.RT, cmdRT, false ) );

			lock( configurationQueue ) configurationQueue.Add( new CommandExecutionEntry( executingCommand, cqeList, null ) );
			eventQueueAdded.Set( );
		}

		/// <summary>
		/// True when the queue is empty or holds only background entries typed CommandType.None.
		/// The lock covers both the count and the filter.
		/// </summary>
		private bool IsLastCommandInQueue( )
		{
			bool	blResult	= true;

			lock( configurationQueue )
			if( configurationQueue.Count > 0 )
			{
				var cc	= configurationQueue.Where( q => !q.CommandType.Equals( CommandType.None ) );

				if( cc.Count( ) > 0 )
				{
					blResult	= false;
				}
			}
				
			return blResult;
		}

		private void UpdateCashUnitStatus( List<CashUnit> cus )
		{
		}
	}
}
