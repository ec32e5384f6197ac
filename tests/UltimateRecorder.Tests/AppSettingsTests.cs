/*
 * Checks AppSettings against a store emptied first: a missing key gives the default passed in, a
 * second save replaces the first, DeleteKeys removes keys by prefix, and Reset restores defaults
 * but leaves RecorderLastFileName as it was.
 */
using SecurityToolkit;
using Xunit;

namespace UltimateRecorder.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void SaveOverwritesDeleteKeysRemovesOnlyThePrefixAndResetKeepsTheLastFileName()
        {
            PhoneApp.ClearStore();
            Assert.Equal("d", AppSettings.GetSetting(AppSettings.Settings.MaxFileNum, "d"));
            AppSettings.SaveSetting(AppSettings.Settings.MaxFileNum, "60");
            AppSettings.SaveSetting(AppSettings.Settings.MaxFileNum, "70");
            Assert.Equal("70", AppSettings.GetSetting(AppSettings.Settings.MaxFileNum, "d"));

            AppSettings.SaveSetting("note_a", "1#x\r");
            AppSettings.SaveSetting("note_b", "2#y\r");
            AppSettings.SaveSetting("notes", "kept");
            // The prefix note_ matches note_a and note_b but not notes, which has no underscore,
            // so notes keeps its value.
            AppSettings.DeleteKeys("note_");
            // A key that was removed and is read with no default is expected to give an empty
            // string.
            Assert.Equal("", AppSettings.GetSetting("note_a"));
            Assert.Equal("", AppSettings.GetSetting("note_b"));
            Assert.Equal("kept", AppSettings.GetSetting("notes"));

            AppSettings.SaveSetting(AppSettings.Settings.RecorderLastFileName, "saved/x");
            AppSettings.Reset();
            // Reset brings MaxFileNum back to 100 even though 70 was saved before it.
            Assert.Equal("100", AppSettings.GetSetting(AppSettings.Settings.MaxFileNum));
            Assert.Equal("1", AppSettings.GetSetting(AppSettings.Settings.ClickFeedback));
            Assert.Equal("saved/x", AppSettings.GetSetting(AppSettings.Settings.RecorderLastFileName));
        }
    }
}
