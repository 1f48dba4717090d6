// Stand-in for the TestExternalSd helper that finds a removable SD card. It reports the device's
// removable-card folder (Device --sdcard DIR); without one, there is no card.
namespace TestExternalSd.StorageClasses
{
    public static class ExternalSdCardInfo
    {
        public static string Path => Android.App.ActivityThread.SdCardDirectory;

        public static bool ExternalSdCardExists => !string.IsNullOrEmpty(Path) && System.IO.Directory.Exists(Path);
    }
}
