/*
 * Writes the transaction number and unit settings into fixed elements of the A5 parameter, then
 * has helpers fill damage levels and acceptable denominations from elements 48 and 79.
 */
using DLib;

namespace BelvaNia.Models.G960
{
	internal partial class G960DLevelController : DeviceControllerDLevelBase
	{
		private void FillParameterA5ForDD(ref DLib.DParameter a5)
		{
			a5.Elements[1].Value = this.usTransactionNumber;
			a5.Elements[2].Value = (byte)this.unitSettings.ValidationMode;
			a5.Elements[8].Value = (byte)129;
			a5.Elements[14].Value = (byte)this.unitSettings.AcceptFunctionDD;
			a5.Elements[15].Value = (byte)this.unitSettings.MaxUnrecognized;
			// The cast to ushort keeps only the low 16 bits, so a MaxNotesIn of 70000 becomes 4464
			// before ReverseNumber.
			a5.Elements[16].Value = Utilities.ReverseNumber((ushort)this.unitSettings.MaxNotesIn);
			// ValidationMode is written again here, matching element 2.
			a5.Elements[25].Value = (byte)this.unitSettings.ValidationMode;
			a5.Elements[26].Value = (byte)this.unitSettings.ShutterInsertCloseMode;
			a5.Elements[27].Value = (byte)this.unitSettings.ShutterTimerAfterInsertion;
			a5.Elements[28].Value = (byte)this.unitSettings.InsertionTimer;
			a5.Elements[33].Value = (byte)this.unitSettings.CountSpeedMode;
			a5.Elements[34].Value = (byte)this.unitSettings.ValidationLevelDeposit;
			this.FillDamageLevels(48U, ref a5);
			this.FillAcceptableDenominations(79U, ref a5);
		}
	}
}
