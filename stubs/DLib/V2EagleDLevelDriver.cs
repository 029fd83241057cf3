// Stand-in for DLib.V2EagleDLevelDriver: the ccTalk driver of the V2 Eagle coin recycler, playing the device.
namespace DLib
{
    public class V2EagleDLevelDriver : CcTalkDriver
    {
        private readonly CcTalkCoinDevice device = new CcTalkCoinDevice("V2EAGLE");

        private byte[] encryptionKeyFixed;

        private byte[] encryptionKeySession;

        /// <summary>The coin device behind the driver</summary>
        public CcTalkCoinDevice Device { get { return device; } }

        public void SetEncryptionKeys(byte[] fixedKey, byte[] sessionKey)
        {
            encryptionKeyFixed = fixedKey;
            encryptionKeySession = sessionKey;
        }

        /// <summary>Connects through the first of the ports found for the device's interface</summary>
        public void Connect(string[] portNames)
        {
            Connect(portNames != null && portNames.Length > 0 ? portNames[0] : null);
        }

        protected override byte[] Answer(byte[] request)
        {
            return device.Answer(request);
        }
    }
}
