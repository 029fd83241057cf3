/*
 * Copies unit settings into fixed element slots of the AC and AD parameter blocks, storing each as
 * one byte.
 */
using DLib;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
namespace BelvaNia.Models.G960
{
	internal partial class G960DLevelController : DeviceControllerDLevelBase
	{
		private void FillParameterAC(ref DParameter aC)
		{
			Element element = aC.Elements[1u];
			// Convert.ToByte throws on values outside 0 to 255.
			element.Value = Convert.ToByte(this.unitSettings.CategorizeOnSN);
			Element element2 = aC.Elements[33u];
			element2.Value = Convert.ToByte(this.unitSettings.CategorizeDamagedAsUnrecognized);
		}
		private void FillParameterADForBK(ref DParameter aD)
		{
			Element element = aD.Elements[25u];
			// In an unchecked context, this cast keeps only the low eight bits, so 257 would be
			// stored as 1.
			element.Value = (byte)this.unitSettings.CounterfeitDestinationBK;
			Element element2 = aD.Elements[29u];
			element2.Value = (byte)this.unitSettings.NotClearDestinationBK;
		}
	}
}
