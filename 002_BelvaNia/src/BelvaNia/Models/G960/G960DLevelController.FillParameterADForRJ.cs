/*
 * Copies reject destinations and nine storing priorities from unitSettings into fixed element
 * indices of a DParameter, casting destinations to byte and mapping priorities through
 * GetStoringPosition.
 */
using System.Management;
using System.Timers;
using DLib;
using System.ServiceProcess;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
	/// <summary>
	/// Only indices 1–4, 9–17, 25 and 29 are written, so aD must already contain elements at those
	/// indices, and all other elements keep their prior values. Elements 2 and 3 both receive
	/// UnrecognizedDestinationRJ. PriorityofStoring0 through PriorityofStoring8 map in order to
	/// elements 9 through 17; for example, PriorityofStoring3 goes to element 12.
	/// </summary>
	private void FillParameterADForRJ(ref DParameter aD)
	{
	    ((Element)aD.Elements[1u]).Value = (object)(byte)unitSettings.GenuineDestinationRJ;
	    ((Element)aD.Elements[2u]).Value = (object)(byte)unitSettings.UnrecognizedDestinationRJ;
	    ((Element)aD.Elements[3u]).Value = (object)(byte)unitSettings.UnrecognizedDestinationRJ;
	    ((Element)aD.Elements[4u]).Value = (object)(byte)unitSettings.DamageDestinationRJ;
	    ((Element)aD.Elements[9u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring0);
	    ((Element)aD.Elements[10u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring1);
	    ((Element)aD.Elements[11u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring2);
	    ((Element)aD.Elements[12u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring3);
	    ((Element)aD.Elements[13u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring4);
	    ((Element)aD.Elements[14u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring5);
	    ((Element)aD.Elements[15u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring6);
	    ((Element)aD.Elements[16u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring7);
	    ((Element)aD.Elements[17u]).Value = (object)GetStoringPosition(unitSettings.PriorityofStoring8);
	    ((Element)aD.Elements[25u]).Value = (object)(byte)unitSettings.CounterfeitDestinationRJ;
	    ((Element)aD.Elements[29u]).Value = (object)(byte)unitSettings.NotClearDestinationRJ;
	}
    }
}
