// Stand-in for DLib.CR100DLevelDriver: the ccTalk driver of the CR100 coin recycler, playing the device.
namespace DLib
{
    public class CR100DLevelDriver : CcTalkDriver
    {
        /// <summary>Waits until the device talks again after a reset</summary>
        public void WaitForCommAfterReset()
        {
        }
    }
}
