/*
 * Fills a DParameter's numbered elements before sending, writing in place through the ref
 * argument: the transaction number, fixed constant bytes, values copied from unitSettings, six
 * storing positions, damage levels through FillDamageLevels, and a serial-number comparison mask.
 * Elements that neither this method nor FillDamageLevels writes keep their earlier values.
 */
using System;
using System.Linq;
using DLib;
using System.Data.SqlTypes;
using System.Net.Sockets;
using System.Net.Security;
using System.ServiceProcess;
using System.Windows;
using System.Messaging;
using System.Net.NetworkInformation;
using BelvaNia.ModelEnums.GSR50;
using System.Windows.Interop;
using System.Diagnostics.CodeAnalysis;
using BelvaNia.Models.GSR50;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;

namespace BelvaNia.Models.GSR50
{
    #region DLevelController

    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Подготовить праметры к отправке №129
        /// </summary>
        private void FillParameterA5ForCL(ref DParameter a5)
        {
            //Номер
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)3;
            a5.Elements[3].Value = (byte)0;
            a5.Elements[4].Value = (byte)0; //Возможность открытия устройства
            a5.Elements[5].Value = (byte)0; //Для пакетов!!!Количество записей
            a5.Elements[6].Value = (ushort)0; //Печатать информацию на чеке
            a5.Elements[7].Value = (byte)unitSettings.InsertionTimer; //Таймер для ожидания выполнения предыдущих коммандн
            a5.Elements[8].Value = (byte)0; //Для пакетов!!!Проблема с срабатыванием
            a5.Elements[9].Value = (byte)0; //Для пакетов!!!Не имеет значения
            a5.Elements[10].Value = (byte)unitSettings.TransportDestinationOnExclusiveCassetteFull; // Icassette transfer destination
            // Storing priorities 0 through 5 go to elements 31 through 36 in the same order, each
            // translated by GetStoringPosition.
            a5.Elements[31].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            a5.Elements[32].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            a5.Elements[33].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            a5.Elements[34].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            a5.Elements[35].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            a5.Elements[36].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            a5.Elements[41].Value = (byte)unitSettings.ChequePictureFormat;

            // FillDamageLevels gets 66 and the same parameter by ref, so its writes land in a5
            // itself.
            FillDamageLevels(66, ref a5);

            // Inverts the chosen CompareNoteSerialNumbers bits and keeps only the bits inside the
            // sum of all CompareSerialNumbers values; with members 1 and 2 (sum 3) and a setting
            // of 1, the byte would be ~1 & 3 = 2.
            a5.Elements[89].Value = (byte)(~((byte)unitSettings.CompareNoteSerialNumbers) &
                                             Enum.GetValues(typeof(CompareSerialNumbers))
                                                .Cast<byte>().Sum(b => b));

            a5.Elements[91].Value = (byte)0;
        }
    }

        #endregion
}
