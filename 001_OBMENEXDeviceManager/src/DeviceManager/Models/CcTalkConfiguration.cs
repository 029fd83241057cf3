/*
 * Default coin hoppers for CcTalk: three ruble units whose values 1, 5 and 10 match the hopper
 * container ids and whose indices match the nodes CcTalk resolves.
 */
using OBMENEX.Enums;

namespace OBMENEX.DeviceManager.Models
{
    public class CcTalkConfiguration
    {
        public DispenserUnit[] Hoppers { get; set; } = new DispenserUnit[]
        {
            new DispenserUnit()
            {
                // Indices 4, 5 and 7 are the only ones CcTalk.GetNodeByIndex maps to hopper nodes;
                // DocType is left at its default.
                Index = 4,
                Value = 1,
                Currency = Currency.Rubl
            },
            new DispenserUnit()
            {
                Index = 5,
                Value = 5,
                Currency = Currency.Rubl
            },
            new DispenserUnit()
            {
                Index = 7,
                Value = 10,
                Currency = Currency.Rubl
            }
        };
    }
}
