// Stand-in for DLib.V2EagleDLevelDriver: the ccTalk driver of the V2 Eagle coin recycler, playing the device.
namespace DLib
{
    public class V2EagleDLevelDriver : CcTalkDriver
    {
        private byte[] encryptionKeyFixed;

        private byte[] encryptionKeySession;

        public void SetEncryptionKeys(byte[] fixedKey, byte[] sessionKey)
        {
            encryptionKeyFixed = fixedKey;
            encryptionKeySession = sessionKey;
        }
    }
}
