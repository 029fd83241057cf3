using System;
using System.IO;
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

        [Fact]
        public void AG60OverDLevelSettingThatIsSavedIsReadBack()
        {
            Settings settings = new Settings();
            settings.Init(SupportedModel.G60_DL);
            settings.ReadSettings();
            try
            {
                Assert.True(settings.SaveSetting(new SettingEntry { Name = "MaxNotesIn", Value = (byte)50 }));

                Settings read = new Settings();
                read.Init(SupportedModel.G60_DL);
                Assert.True(read.ReadSettings());
                Assert.Equal((byte)50, read.CurrentSettings.Single(s => s.Name == "MaxNotesIn").Value);
            }
            finally
            {
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\G60Settings.xml"));
            }
        }

        [Fact]
        public void AG960OverDLevelSeventhStoringPriorityThatIsSavedIsReadBack()
        {
            Settings settings = new Settings();
            settings.Init(SupportedModel.G960_DL);
            settings.ReadSettings();
            try
            {
                Assert.True(settings.SaveSetting(new SettingEntry { Name = "PriorityofStoring6", Value = global::BelvaNia.ModelEnums.G960DL.StoringPosition.Cassette1 }));

                Settings read = new Settings();
                read.Init(SupportedModel.G960_DL);
                Assert.True(read.ReadSettings());
                Assert.Equal(global::BelvaNia.ModelEnums.G960DL.StoringPosition.Cassette1, read.CurrentSettings.Single(s => s.Name == "PriorityofStoring6").Value);
            }
            finally
            {
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\G960Settings.xml"));
            }
        }
    }
}
