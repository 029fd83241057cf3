// Stand-in for Fujitsu_F53, the F53 bill dispenser library: only the types that 001's F53 names.
namespace Fujitsu_F53
{
    public class Response
    {
        public DispensedCount Dispensed { get; set; } = new DispensedCount();
    }

    public class DispensedCount
    {
        public byte Casset01Dispensed { get; set; }
        public byte Casset02Dispensed { get; set; }
        public byte Casset03Dispensed { get; set; }
        public byte Casset04Dispensed { get; set; }
        public byte Casset05Dispensed { get; set; }
        public byte Casset06Dispensed { get; set; }
    }

    public class DispenserCasset
    {
        public enum Dispenser : byte { None }
    }

    public class DenominationBills
    {
        public enum BILLS { None, Rub200, Rub500, Rub1000, Rub2000, Rub5000, Rub10000, EurBBalank, KtAlternative1, KtM5000 }
    }
}
