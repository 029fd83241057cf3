using System.Linq;
using BelvaNia;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    public class SettingsTests
    {
        [Fact]
        public void AG60OverDLevelWithoutASettingsFileReadsItsDefaults()
        {
            Settings settings = new Settings();
            settings.Init(SupportedModel.G60_DL);

            Assert.True(settings.ReadSettings());
            SettingEntry[] current = settings.CurrentSettings;
            Assert.Equal(ValidationMode.Test, current.Single(s => s.Name == "ValidationMode").Value);
            Assert.Equal((byte)20, current.Single(s => s.Name == "LimitLogDay").Value);
        }
    }
}
