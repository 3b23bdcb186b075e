/*
 * Round-trips the process-wide PersistentSettings instance through an XML file in a fresh
 * temporary folder. It loads defaults from a file that does not yet exist, saves changed values,
 * alters them in memory and reloads to see the saved ones return, then writes truncated XML and
 * reloads to get defaults again. FilePath is static, so the finally block restores it, reloads the
 * real settings and deletes the temporary folder.
 */
using System.IO;
using Xunit;

namespace SpinnakerNET.GUI.Tests
{
    public class PersistentSettingsTests
    {
        [Fact]
        public void SettingsSurviveSaveAndLoadAndCorruptFileGivesDefaults()
        {
            PersistentSettings settings = PersistentSettings.Instance;
            string originalPath = PersistentSettings.FilePath;
            // A random folder name means no settings file exists yet, so the first load yields
            // defaults such as "Century Gothic".
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            PersistentSettings.FilePath = Path.Combine(folder, "Settings.xml");
            try
            {
                settings.LoadPersistentSettings();
                Assert.Equal("Century Gothic", settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontFamily);

                settings.CameraSelectionControlPersistentSettings.ShowOryxInfo = false;
                settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX = -12;
                settings.ImageDrawingWindowPersistentSettings.LoupeZoomRatio = 0.5;
                settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontColor = "#FF00FF00";
                settings.SavePersistentSettings();
                // Changed after saving so the reload must overwrite them from the file.
                settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX = 3;
                settings.CameraSelectionControlPersistentSettings.ShowOryxInfo = true;

                settings.LoadPersistentSettings();

                Assert.False(settings.CameraSelectionControlPersistentSettings.ShowOryxInfo);
                Assert.Equal(-12, settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX);
                Assert.Equal(0.5, settings.ImageDrawingWindowPersistentSettings.LoupeZoomRatio);
                Assert.Equal("#FF00FF00", settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontColor);

                // The elements are never closed, so parsing fails and the load falls back to
                // defaults: ShowOryxInfo true, CrosshairOffsetX 0, HeatmapUpperROI 100.
                File.WriteAllText(PersistentSettings.FilePath, "<PersistentSettings><ImageDrawingWindow>");
                settings.LoadPersistentSettings();

                Assert.True(settings.CameraSelectionControlPersistentSettings.ShowOryxInfo);
                Assert.Equal(0, settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX);
                Assert.Equal(100u, settings.ImageDrawingWindowPersistentSettings.HeatmapUpperROI);
            }
            finally
            {
                PersistentSettings.FilePath = originalPath;
                // Reloading from the original path puts the shared instance back in step with the
                // real file for later tests; the recursive delete removes the settings file with
                // the folder.
                settings.LoadPersistentSettings();
                Directory.Delete(folder, true);
            }
        }
    }
}
