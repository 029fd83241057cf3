// Stand-in for DLib.CR100DLevelDriver: the ccTalk driver of the CR100 coin recycler, playing the device.
namespace DLib
{
    public class CR100DLevelDriver : CcTalkDriver
    {
        private readonly CcTalkCoinDevice device = new CcTalkCoinDevice("CR100");

        /// <summary>The coin device behind the driver</summary>
        public CcTalkCoinDevice Device { get { return device; } }

        /// <summary>Waits until the device talks again after a reset</summary>
        public void WaitForCommAfterReset()
        {
        }

        protected override byte[] Answer(byte[] request)
        {
            return device.Answer(request);
        }
    }
}
