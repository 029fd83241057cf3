using DLibError = DLib.DLibError;
using DParameter = DLib.DParameter;
using Gsr50DLevelDriver = DLib.Gsr50DLevelDriver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Messaging;
using System.Text;
using System.Xml.Serialization;
using BelvaNia.Models;
using BelvaNia.Models.GSR50;
using WFSImplementation;

namespace BelvaNia.Models.GSR50
{
	/// <summary>
	/// DLevel communication controller for communicating with GSR50 acceptor
	/// </summary>
	internal partial class GSR50DLevelController : DeviceControllerDLevelBase
	{
		#region Private Function

		/// <summary>
		/// Function to extract important information from F0 (real-time state report) output. The information that go through this process
		/// will affect value read from WFSGetInfo method - not the WFSExecute method
		/// 
		/// Some important note, the field location in the array has taken into account the data length marker.
		/// Example:
		/// If the parameter byte is 01 10 C1 03 RL ST FE SW M2 M1 01 CU HW A1 A2 A3 DF TC Z1 Z2 DC SC DI1 DI2 DI3 XD FW1 FW2 RO1 RO2
		/// the actual value to extract will be from 03 onward, and not from the beginning, where the array content is:
		/// RL ST FE SW M2 M1 01 CU HW A1 A2 A3 DF TC Z1 Z2 DC SC DI1 DI2 DI3 XD FW1 FW2 RO1 RO2
		/// </summary>
		/// <param name="parameters">Data sent from device</param>
		/// <param name="err">Any error detected from the transaction</param>
		/// <param name="reporting">To detect if this process has being called as part of the reset command reporting</param>
		/// <param name="ds">Current device status</param>
        private void ExtractDeviceState(Dictionary<string, DParameter> parameters, DLibError err, KnownCommands reporting, ref DeviceState ds)
		{
			if (parameters != null)
			{
				if (parameters.ContainsKey("F0") == true)
				{
					try
					{
						DParameter f0 = parameters["F0"];
						string op = f0.Elements[1].Value.ToString();
						string ov = GetErrorCode(f0);

						//update hardware, if current status empty/is being initialized or operation is no error
						//or this command being called as part of reset command reporting, or
						//current device state already have error declared under reset command and the updated value also contain error report
						if (string.IsNullOrEmpty(ds.Status.HWError) || ((string.IsNullOrEmpty(ds.Status.HWError) == false && string.IsNullOrEmpty(ov) == false) || 
							((string.IsNullOrEmpty(ds.Status.HWError) == false && string.IsNullOrEmpty(ov) == true) && (resetCommands.Contains(reporting) || ds.Status.HWError.StartsWith(reporting.ToString()) == true))))
						{
							ds.Status.Status = (op.Equals("N") ? DeviceComponentStatus.Normal.ToString() : DeviceComponentStatus.Abnormal.ToString());
							ds.Status.HWError = ov;
							ds.Status.HWErrorCategory = (byte)f0.Elements[6].Value;
						}

						//update end status
						ds.Status.EndStatus = ((byte[])f0.Elements[11].Value);

						//update IO port
						ioPortReading = ((byte[])f0.Elements[20].Value);

						//update sensors status
						SensorMaintenanceEntry sdCleaner = unitMaintenance.DecodeSensorData((byte[])f0.Elements[20].Value, (byte[])f0.Elements[19].Value, sensorlLevelValue.ToArray(), (byte[])f0.Elements[9].Value, cashUnits == null ? null : cashUnits.Select(c => (long)c.Count).ToArray());
						ds.Status.Sensors = sdCleaner.SensorInfos;

						//update specific statuses
						RefreshTotalCounter(f0, ref cashUnits);
						f0UnitState = f0;
						maintRequired = ((byte[])f0.Elements[19].Value);
						if (eventUnitStateAvailable != null) eventUnitStateAvailable.Set();

						//input aperture
						byte[] apSE = (byte[])f0.Elements[9].Value;
						ds.Status.InputSlotState = ((apSE[0] & 0x80) > 0 ? SlotState.Closed : SlotState.Opened);
						ds.Status.OutputSlotState = ((apSE[1] & 0x10) > 0 ? SlotState.Closed : SlotState.Opened);

						//shutter status
						ds.Status.InputShutterState = ds.Status.OutputShutterState = ShutterState.NotSupported;
										
						//supporting SD
						ds.Capabilities.BVCanOperateWithSD = (((byte[])f0.Elements[17].Value)[9] & 0x80) > 0;
						ds.Capabilities.SDInstalled = (((byte[])f0.Elements[17].Value)[9] & 0x01) > 0;

						//need to extract logs
						blExtractLog = (ds.Status.EndStatus[3] == 0x01);

						//if the need to extract log and the reporting command is not reset command, copy the error code
						if (blExtractLog == true && resetCommands.Contains(reporting) == false)
						{
							strLogError = (string.IsNullOrWhiteSpace(deviceState.Status.HWError) ? string.Empty : deviceState.Status.HWError);
						}
					}
					catch { }
				}
			}


			//process any error from input parameter
			if (err != null && err.Error != 0 && usErrorCode == (ushort)0)
			{
				usErrorCode = (ushort)err.Error;
			}


			//end of function
		}


		/// <summary>
		/// Function to extract important information from I3 (Identity Information Report) output. The information that go through this process
		/// will affect value read from WFSGetInfo method - not the WFSExecute method
		/// 
		/// Some important note, the field location in the array has taken into account the data length marker.
		/// Example:
		/// If the parameter byte is 02 10 D3 02 01 03 30 31 72 06 30 31 73 01 30 31 20 06 4E 4F 4E 41 4D 45 30 31 6D 06 30 31 20 20 30 31 06 31 4C ... 
		/// ... 06 55 6E 6C 69 6E 6B 43 6F 6E 66 69 67 06 00 FF 00 26 20 51 55 49 4D 49 53 01 02 32 00 00 07 ... 
		/// the actual value to extract will be from 07 onward, and not from the beginning, where the array content is:
		/// 01 30 31 ... 32 00 00 07 ...
		/// </summary>
		/// <param name="parameters">Data sent from device</param>
        /// <param name="ds">Current device status</param>
        private void ExtractIdentity(Dictionary<string, DParameter> parameters, ref DeviceState ds)
		{
			if (parameters != null)
			{
				if (parameters.ContainsKey("I3") == true)
				{
					CultureInfo ci = new CultureInfo("en-US");
					DParameter i3 = parameters["I3"];
					i3DevInfo = i3;

					//name of the device
					ds.Name = "GSR50";

					//banknote reader
					ds.Status.BanknoteReader = true.ToString();

					//supported currency
					supportedNotes = new List<Currency>();
					ExtractSupportedDenominations(i3, ref supportedNotes);
					ds.SupportedCurrencies = supportedNotes.ToArray();

					//versions
					List<VersionInfo> versions = new List<VersionInfo>();
					string strDate = (string)i3.Elements[1].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BRU Boot",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[2].Value 
						});
					}
					strDate = (string)i3.Elements[7].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BRU Main",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[8].Value
						});
					}
					UpdateCommunicationRequirements((string)i3.Elements[8].Value);
					strDate = (string)i3.Elements[18].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BRU Sub",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[19].Value
						});
					}
					strDate = (string)i3.Elements[24].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BRU Res",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[25].Value
						});
					}
					strDate = (string)i3.Elements[30].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BV Main",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[31].Value +
												i3.Elements[32].Value
						});
					}
					strDate = (string)i3.Elements[34].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BV Sub",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[35].Value +
												i3.Elements[36].Value
						});
					}
					strDate = (string)i3.Elements[38].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BV Ext1",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[39].Value +
												i3.Elements[40].Value
						});
					}
					strDate = (string)i3.Elements[42].Value;
					if (Convert.ToDouble(strDate) != 0)
					{
						versions.Add(new VersionInfo()
						{
							Name = "BV Ext2",
							Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strDate.Substring(2, 2), strDate.Substring(4, 2), strDate.Substring(0, 2)), ci),
							Version = (string)i3.Elements[43].Value +
												i3.Elements[44].Value
						});
					}
					if (ds.Versions != null && ds.Versions.Length > 0)
					{
						List<VersionInfo> newVers = ds.Versions.ToList();
						foreach (VersionInfo vi in versions)
						{
							newVers.RemoveAll(v => v.Name.Equals(vi.Name) && v.Date == vi.Date && v.Version.Equals(vi.Version));
							newVers.Insert(0, vi);
						}
						ds.Versions = newVers.ToArray();
					}
					else ds.Versions = versions.ToArray();

					//cash units
					//bs,bc,ec
					List<CashUnitPosition> cuPos = new List<CashUnitPosition>();
					byte mCount = (byte)i3.Elements[54].Value;
					if (mCount >= 1)
					{
						cuPos.Add(CashUnitPosition.Stacker1F);
						cuPos.Add(CashUnitPosition.Stacker1R);
					}
					if (mCount >= 2 && mCount != 4)
					{
						cuPos.Add(CashUnitPosition.Stacker2F);
						cuPos.Add(CashUnitPosition.Stacker2R);
					}
					if (mCount >= 3 && mCount != 4)
					{
						cuPos.Add(CashUnitPosition.Stacker3F);
						cuPos.Add(CashUnitPosition.Stacker3R);
					}
					//cs
					mCount = (byte)i3.Elements[55].Value;
					if (mCount >= 1) cuPos.Add(CashUnitPosition.Cassette1);
					if (mCount >= 2) cuPos.Add(CashUnitPosition.Cassette2);
					if (mCount >= 3) cuPos.Add(CashUnitPosition.Cassette3);
					//ecs1~3
					mCount = (byte)i3.Elements[56].Value;
					if (mCount >= 1) cuPos.Add(CashUnitPosition.CashBox1);
					if (mCount >= 2) cuPos.Add(CashUnitPosition.CashBox2);
					if (mCount >= 3) cuPos.Add(CashUnitPosition.CashBox3);
					//ecs4~5
					mCount = (byte)i3.Elements[57].Value;
					if (mCount >= 1) cuPos.Add(CashUnitPosition.ExceptBox1);
					if (mCount >= 2) cuPos.Add(CashUnitPosition.ExceptBox2);					
					//assign
					presentUnits = cuPos.ToArray();

					//module IDs
					ExtractModuleIDs(parameters);

					//supporting thickness info
					blSupportingThicknessInfo = ((((byte)i3.Elements[67].Value) & 0x02) > 0);
					blSupportingAutorecovery = ((((byte)i3.Elements[67].Value) & 0x04) > 0);
					REPORT_LEVEL = (blSupportingThicknessInfo == true ? (byte)0x20 : (byte)0x80);
					blSupportingEnhancedRAWImage = (((((byte)i3.Elements[62].Value) & 0x10) > 0) ? true : false);

					//supporting UV
					ds.Capabilities.UVSupported = ((((byte)i3.Elements[68].Value) & 0x01) > 0);

					//support cash box
					ds.Capabilities.CashBox = (cashUnits != null && presentUnits.Where(c => c.ToString().StartsWith("CashBox")).Count() > 0);
				}
			}


			//end of function
		}


		/// <summary>
		/// In GSR50, if the wired encryption key is an odd number, then all communication should be encrypted
		/// </summary>
		/// <param name="value"></param>
		private void UpdateCommunicationRequirements(string value)
		{
			byte[] empty = new byte[16];
			if (encryptionKeyFixed != null && encryptionKeyFixed.SequenceEqual(empty) == false)
				return;

			if (encryptionKeySession != null && encryptionKeySession.SequenceEqual(empty) == false)
				return;

			string num = new string(value.Where(char.IsDigit).ToArray());
			if (string.IsNullOrEmpty(num)) 
				return;
			else if (int.Parse(num) % 2 != 1)
				return;

			//need encryption, set the key
			encryptionKeyFixed = empty;
			encryptionKeySession = Guid.NewGuid().ToByteArray();
			dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);			
		}


		/// <summary>
		/// This is just to extract the firmware download date. The version is extracted from Identity report command
		/// </summary>
		/// <param name="param"></param>
		/// <param name="ds"></param>
		private void ExtractFWDownloadHistory(DParameter param, ref DeviceState ds)
		{
			JE[] je = Utilities.BytesToStructureArray<JE>(param.ToBytes(), 4, 5);
			List<VersionInfo> listVer = (ds.Versions == null ? new List<VersionInfo>() : ds.Versions.ToList());
			CultureInfo ci = new CultureInfo("en-US");

			ExtractVersions(je[0], "BRU Boot", ci, ref listVer);
			ExtractVersions(je[1], "BRU Main", ci, ref listVer);
			ExtractVersions(je[2], "BV Main", ci, ref listVer);
			ExtractVersions(je[3], "BV Sub", ci, ref listVer);
			ExtractVersions(je[4], "BV Ext1", ci, ref listVer);

			ds.Versions = listVer.OrderBy(v => v.Name).ThenByDescending(v => v.Date).ToArray();
		}


		private void ExtractVersions(JE je, string caption, CultureInfo ci, ref List<VersionInfo> versions)
		{
			versions.RemoveAll(v => v.Name.Equals(caption));
			foreach (DOWNLOAD_HISTORY dh in je.HistoryEntry)
			{
				if (BitConverter.ToUInt32(dh.LinuxDate, 0) > 0)
				{
					try
					{
						DateTime date = new DateTime(Utilities.ReverseNumber(BitConverter.ToUInt32(dh.LinuxDate, 0)) * TimeSpan.TicksPerSecond);
						date = date.AddYears(1969);
						DateTime dt = date.AddDays(-1);
						string ver = Encoding.ASCII.GetString(dh.VersionInfo).Replace("\0", string.Empty);
						versions.Add(new VersionInfo()
						{
							Name = caption,
							Date = dt,
							Version = ver.Substring(6, 6)
						});
					}
					catch { }
				}
			}
		}


		private string[] ExtractRevisionHistory(byte[] rev)
		{
			List<string> revs = new List<string>();
			try
			{
				if (rev != null && rev.Length > 0)
				{
					string st = Encoding.ASCII.GetString(rev).Replace("\0", string.Empty);
					for (int i = 0; i < st.Length; i += 2)
					{
						revs.Add(st.Substring(i, 2));
					}
				}
			}
			catch { }
			return revs.ToArray();
		}


		private void ExtractModuleIDs(Dictionary<string, DParameter> parameters)
		{
			if (parameters != null)
			{
				if (parameters.ContainsKey("I3") == true)
				{
					I3ModuleID[] ids = Utilities.BytesToStructureArray<I3ModuleID>((byte[])parameters["I3"].Elements[61].Value, 0, 22);
					listMouduleIDs = new Dictionary<CashUnitPosition, ModuleIDs>();
					foreach (CashUnitPosition c in presentUnits)
					{
						switch (c)
						{
							case CashUnitPosition.Stacker1F:
							case CashUnitPosition.Stacker1R:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[1].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[1].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.Stacker2F:
							case CashUnitPosition.Stacker2R:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[2].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[2].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.Stacker3F:
							case CashUnitPosition.Stacker3R:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[3].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[3].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.Cassette1:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[4].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[4].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.Cassette2:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[5].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[5].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.Cassette3:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[19].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[19].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.CashBox1:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[6].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[6].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.CashBox2:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[7].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[7].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.CashBox3:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[19].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[19].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.ExceptBox1:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[8].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[8].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;

							case CashUnitPosition.ExceptBox2:
								listMouduleIDs.Add(c, new ModuleIDs()
								{
									UnitID = string.Empty,
									ModuleID = Encoding.ASCII.GetString(ids[9].ModuleID).Replace("\0", string.Empty).Trim(),
									SerialNumber = Encoding.ASCII.GetString(ids[9].SerialNumber).Replace("\0", string.Empty).Trim()
								});
								break;
						}
					}
					deviceState.Identifier = Encoding.ASCII.GetString(ids[0].ModuleID).Replace("\0", string.Empty).Trim();
				}
			}
		}


		private void ExtractAcceptorDispenserStatus(DParameter f0, List<CashUnit> cus, ref DeviceState ds)
		{
			if (f0 != null && f0.Name.Equals("F0"))
			{
				try
				{
					byte[] ioPort = (((byte[])f0.Elements[10].Value) != null && ((byte[])f0.Elements[10].Value).Length >= 4 ? (byte[])f0.Elements[10].Value : new byte[4]);
					if (((byte[])f0.Elements[9].Value) != null && (BitConverter.ToUInt64((byte[])f0.Elements[9].Value, 0) & 0xC0FFC0F5E0FCE078) > 0)
					{
						//set device to c user stop mode if any of the status values from the group are any number other than zero
						ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCCUSTOP.ToString();
						ds.Status.Dispenser = WFS_DISPENSER.WFS_CDM_DISPCUSTOP.ToString();
						ds.Status.Status = WFS.WFS_DEVICE_STATE.WFS_STAT_DEVHWERROR.ToString();
					}
					else if (((ioPort[2] & 0x80) == 0) || ((ioPort[2] & 0x40) == 0))
					{
						//set device to c user stop mode if unit's lid is opened, or when stacker/cassette is not fully inserted 
						ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCCUSTOP.ToString();
						ds.Status.Dispenser = WFS_DISPENSER.WFS_CDM_DISPCUSTOP.ToString();
						ds.Status.Status = WFS.WFS_DEVICE_STATE.WFS_STAT_DEVUSERERROR.ToString();
					}
					else if ((ioPort[3] & 0x01) == 0)
					{
						//set device to c user stop mode if power supply is removed 
						ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCCUSTOP.ToString();
						ds.Status.Dispenser = WFS_DISPENSER.WFS_CDM_DISPCUSTOP.ToString();
						ds.Status.Status = WFS.WFS_DEVICE_STATE.WFS_STAT_DEVPOWEROFF.ToString();
					}
					else
					{
						//normal status, evaluate each cash unit status and storage status
						ds.Status.Status = WFS.WFS_DEVICE_STATE.WFS_STAT_DEVONLINE.ToString();
						if (cus != null)
						{
							if (cus.Where(c => c.Capacity != CashUnitCapacityStatus.Full && c.Status == CashUnitStatus.OK).Count() == 0)
								ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCCUSTOP.ToString();
							else if (cus.Where(c => c.Capacity == CashUnitCapacityStatus.Full || c.Capacity == CashUnitCapacityStatus.High).Count() > 0 || cus.Where(c => c.Status != CashUnitStatus.OK).Count() > 0)
								ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCCUSTATE.ToString();
							else
								ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCOK.ToString();
						}

						//if there are any stacker in bad state
						if (cus != null)
						{
							List<CashUnit> rejects = cus.Where(c => c.Position.ToString().StartsWith(CashUnitPosition.CashBox.ToString()) == true || c.Position == CashUnitPosition.ExceptBox1 || c.Position == CashUnitPosition.ExceptBox2).ToList();
							List<CashUnit> stackers = cus.Where(c => rejects.Contains(c) == false).ToList();	//cus except rejects
							if (rejects.Where(r => r.Capacity == CashUnitCapacityStatus.Full || r.Status != CashUnitStatus.OK).Count() > 0 || stackers.Where(c => c.Capacity != CashUnitCapacityStatus.Empty && c.Status == CashUnitStatus.OK).Count() == 0)	//not good/full, or stacker counts
								ds.Status.Dispenser  = WFS_DISPENSER.WFS_CDM_DISPCUSTOP.ToString();
							else if (rejects.Where(r => r.Capacity == CashUnitCapacityStatus.High).Count() > 0 || stackers.Where(c => c.Capacity == CashUnitCapacityStatus.Empty || c.Capacity == CashUnitCapacityStatus.Low || c.Status != CashUnitStatus.OK).Count() > 0)		//high, or stacker less
								ds.Status.Dispenser = WFS_DISPENSER.WFS_CDM_DISPCUSTATE.ToString();
							else
								ds.Status.Dispenser = WFS_DISPENSER.WFS_CDM_DISPOK.ToString();
						}
					}
					//end of status evaluation
				}
				catch { }
			}

			//end of function
		}
		#endregion
	}
}
