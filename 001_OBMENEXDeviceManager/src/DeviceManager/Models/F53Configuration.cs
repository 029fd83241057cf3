/*
 * Default note cassettes: three ruble units with indices 1 to 3 and values 20, 50 and 100, plus
 * the polymer setting, which defaults to true.
 */
using OBMENEX.Enums;

namespace OBMENEX.DeviceManager.Models
{
    public class F53Configuration
    {
        public DispenserUnit[] Cassettes { get; set; } = new DispenserUnit[]
        {
            new DispenserUnit()
            {
                // F53 reads dispensed counts only for indices 1 to 6, so a cassette with any other
                // index always reports zero.
                Index = 01,
                Value = 20,
                Currency = Currency.Rubl
            },

            new DispenserUnit()
            {
                Index = 02,
                Value = 50,
                Currency = Currency.Rubl
            },

            new DispenserUnit()
            {
                Index = 03,
                Value = 100,
                Currency = Currency.Rubl
            },
        };

        public bool PolymerEnabled { get; set; } = true;
    }
}
