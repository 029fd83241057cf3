// Stand-in for CCTALKV2, the ccTalk coin acceptor and hopper library: only the types that 001's CcTalk names.
namespace CCTALKV2
{
    public class Response
    {
        public enum DeviceActions { Response, Event }

        public DeviceActions DeviceAction { get; set; }
        public Coin AceptorCoin { get; set; } = new Coin();
        public StatusNodes.NODES NODE { get; set; }
        public byte CountDispense { get; set; }
    }

    public class Coin
    {
        public decimal Value { get; set; }
        public decimal ValueDecimal => Value;
    }

    public class StatusNodes
    {
        public enum NODES { None, Hopper1, Hopper2, Hopper3 }
    }
}
