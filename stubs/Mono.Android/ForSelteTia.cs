// Stand-in for Android's PackageManager and ApplicationInfo (Android.Content.PM) and the members of
// Context that give them: the app's label is its ApplicationName string resource, and every other app
// counts as installed, so its launch intent names its package and the device prints it.
namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual PM.ApplicationInfo ApplicationInfo { get; } = new PM.ApplicationInfo();
        public virtual PM.PackageManager PackageManager { get; } = new PM.PackageManager();
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public Intent GetLaunchIntentForPackage(string packageName) => new Intent(Intent.ActionMain).SetPackage(packageName);
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string LoadLabel(PackageManager pm) => Android.Views.LayoutInflater.ResourceString("ApplicationName");
    }
}
