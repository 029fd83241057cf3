/*
 * Holds each device's settings, each one created with its defaults so a new instance is ready to
 * use.
 */
namespace OBMENEX.DeviceManager.Models
{
    public class Configuration
    {
        public CcTalkConfiguration CcTalk { get; set; } = new CcTalkConfiguration();

        public F53Configuration F53 { get; set; } = new F53Configuration();

        public Gsr50Configuration Gsr50 { get; set; } = new Gsr50Configuration();
    }
}
