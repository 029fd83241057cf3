/*
 * Default recyclers: four ruble units of value 50, 100, 200 and 500.
 */
using OBMENEX.Enums;

namespace OBMENEX.DeviceManager.Models
{
    public class Gsr50Configuration
    {
        public DispenserUnit[] Recyclers { get; set; } = new DispenserUnit[]
        {
            new DispenserUnit()
            {
                // Index is not set, so every recycler keeps Index 0 and the units differ only by
                // value and currency.
                Value = 50,
                Currency = Currency.Rubl
            },

            new DispenserUnit()
            {
                Value = 100,
                Currency = Currency.Rubl
            },

            new DispenserUnit()
            {
                Value = 200,
                Currency = Currency.Rubl
            },

            new DispenserUnit()
            {
                Value = 500,
                Currency = Currency.Rubl
            }
        };
    }
}
