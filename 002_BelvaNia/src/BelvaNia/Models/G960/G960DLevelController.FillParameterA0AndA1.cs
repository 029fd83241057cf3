using DLib;
using System;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region Config

        /// <summary>
        /// Заполняет список доступных команд (A0)
        /// </summary>
        private void FillParameterA0(bool blRequestAvailableDenominations, ref DParameter a0)
        {
            a0.Elements.Clear();

            if (blRequestAvailableDenominations)    //Значение определяется DLevel.Setup
                a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JA")); //Request Available Denominations


            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "J0")); //Initial Coin Acceptance
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JH")); //Request Protocol version
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JB")); //RRP request permission
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JC")); //Enter escrow mode
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JD")); //Exit escrow mode
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JK")); //Flight check
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L6")); //Flight time
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L7")); //Clock status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L8")); //Line Power State
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L9")); //Battery Control
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LA")); //Discrimination Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LB")); //Coin Test Box Read
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LC")); //System Hardware Errors
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LD")); //Window Contamination Error
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LE")); //Hopper Sensor Chip readout
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LI")); //Temperature Controller Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LJ")); //Video Memory
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LK")); //Video slot value request
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LO")); //Escrow Position
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "M6")); //Status Request
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "M7")); //Retry Status Request
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "M8")); //Retry Status Request
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "M9")); //Accounting info
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MA")); //Value Transaction Log
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MB")); //Attitude Log
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MC")); //Retrieve Escrow Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MD")); //Alternative Payout algorithms
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "ME")); //Payout Low Votage
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MI")); //Payout Denomination Switch Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MJ")); //Payout Device Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MK")); //Payout Cashbox Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "MO")); //Petty Payout Status


        }

        /// <summary>
        /// Заполняет список доступных команд (A0)
        /// </summary>
        private void FillParameterA0(ref DParameter a0)
        {
            a0.Elements.Clear();

            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "J0")); //Initial Coin Acceptance
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "JK")); //Flight check
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L6")); //Flight time
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L7")); //Clock status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L8")); //Line Power State
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "L9")); //Battery Control
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LE")); //Hopper Sensor Chip readout
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LI")); //Temperature Controller Status
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LJ")); //Video Memory
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LK")); //Video slot value request
            a0.Elements.Add((uint)a0.Elements.Count + 1, new Element((uint)a0.Elements.Count + 1, string.Empty, DataType.Nbit, 2, null, "LO")); //Escrow Position            
        }

        /// <summary>
        /// Заполняет значения в команде настройки A1
        /// </summary>
        private void FillParameterA1(ref DParameter a1)
        {
            a1.Elements[1].Value = unitSettings.MaxUnrecognized;  //К-во нераспознанных
            a1.Elements[2].Value = unitSettings.MaxDenominations; //Max Count denominations
            a1.Elements[3].Value = Convert.ToByte(unitSettings.ForbidRetry);   //запретить retry
            a1.Elements[4].Value = Convert.ToByte(unitSettings.NoShutterControl); //Запретить выбрасывать монетки при ошибках  
            a1.Elements[5].Value = (byte)unitSettings.Roll3Use; //Ограничить к-во рулонов
            a1.Elements[6].Value = unitSettings.SafeThickness; //Толщина      
        }

        #endregion
    }
}
