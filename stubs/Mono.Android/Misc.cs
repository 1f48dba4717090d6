// Stand-in for the smaller Android namespaces the app names: OS, Net, Text, input methods,
// permissions, the support library, and the framework's own resource ids.
using System;
using System.IO;
using Android.App;
using Android.Content;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string Nfc = "android.permission.NFC";
        }
    }

    /// <summary>The framework's resource ids (android.R).</summary>
    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleSpinnerDropDownItem = 17367049;
            public const int SimpleListItemMultipleChoice = 17367059;
        }
        public static class Color
        {
            public const int Transparent = 17170445;
            public const int HoloBlueDark = 17170451;
        }
        public static class Id
        {
            public const int List = 16908298;
        }
    }
}

namespace Android.OS
{
    public interface IBinder { }

    public static class Environment
    {
        /// <summary>The device's storage folder (Device --storage DIR).</summary>
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(ActivityThread.StorageDirectory);
        public static string DirectoryDownloads = "Download";
    }

}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _uri;
        Uri(string uri) { _uri = uri; }
        public static Uri Parse(string uri) => new Uri(uri);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.Path);
        public string Path => System.Uri.TryCreate(_uri, UriKind.Absolute, out var u) ? (u.IsFile ? u.LocalPath : u.AbsolutePath) : _uri;
        public override string ToString() => _uri;
    }
}

namespace Android.Net.Wifi { internal static class NamespaceHolder { } }

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, ClassDatetime = 4,
        NumberFlagDecimal = 8192, NumberFlagSigned = 4096, TextFlagMultiLine = 131072, TextVariationPassword = 128
    }
}

namespace Android.Text.Style { internal static class NamespaceHolder { } }
namespace Android.Text.Method { internal static class NamespaceHolder { } }

namespace Android.Views.InputMethods
{
    public enum ShowFlags { Implicit = 1, Forced = 2 }
    [Flags] public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public class InputMethodManager : Java.Lang.Object
    {
        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) { }
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;
    }

    public class CompletionInfo : Java.Lang.Object { }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }
    public static class Log
    {
        /// <summary>
        /// Writes to standard error and returns 0, unlike Android's Log.d, which writes to logcat
        /// and returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string msg) { Console.Error.WriteLine(tag + ": " + msg); return 0; }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>Every permission is granted on the device.</summary>
        public static int CheckSelfPermission(Context context, string permission) => (int)Android.Content.PM.Permission.Granted;
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// No permission prompt is shown here, unlike Android, which asks the user first; the
        /// activity's result callback is only posted to run later.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
            => ActivityThread.Post(() => activity.CallPermissionsResult(requestCode, permissions));
    }
}

namespace Android.Support.Design.Widget { internal static class NamespaceHolder { } }
namespace Android.Support.V7.App { internal static class NamespaceHolder { } }

namespace Android.Provider
{
    /// <summary>The phone's system settings: developer options are off.</summary>
    public static class Settings
    {
        public const string ActionApplicationDevelopmentSettings = "android.settings.APPLICATION_DEVELOPMENT_SETTINGS";
        public const string ActionDeviceInfoSettings = "android.settings.DEVICE_INFO_SETTINGS";
        public static class Secure
        {
            public const string DevelopmentSettingsEnabled = "development_settings_enabled";
            /// <summary>
            /// The resolver and name are ignored and the default always comes back, unlike Android,
            /// which reads the stored setting and gives the default only when it is missing.
            /// </summary>
            public static int GetInt(Android.Content.ContentResolver resolver, string name, int def) => def;
        }
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }
}
