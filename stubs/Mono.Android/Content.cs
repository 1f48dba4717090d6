// Stand-in for Android.Content: contexts, intents, bundles and shared preferences kept as files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0, Append = 32768 }
    [Flags] public enum ActivityFlags { NewTask = 0x10000000, ClearTop = 0x04000000, SingleTop = 0x20000000, NoHistory = 0x40000000, ClearTask = 0x8000 }

    public abstract partial class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";
        public const string SensorService = "sensor";
        public const string VibratorService = "vibrator";
        public const string ClipboardService = "clipboard";
        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        public virtual Res.AssetManager Assets { get; } = new Res.AssetManager();
        public virtual Res.Resources Resources { get; } = new Res.Resources();
        public virtual Context ApplicationContext => Application.Context;
        public virtual string PackageName => "com.daldarix.solvalin";

        /// <summary>
        /// The mode is ignored here. As on Android, each name always gives the same shared
        /// instance.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                case LocationService: return Android.Locations.LocationManager.Instance;
                case SensorService: return new Android.Hardware.SensorManager();
                case ClipboardService: return ClipboardManager.Instance;
                // Only four names give a service here. Any other name, VibratorService among them,
                // gives null, whereas Android returns a Vibrator for it.
                default: return null;
            }
        }

        public virtual void StartActivity(Intent intent) => ActivityThread.Launch(intent, this as Activity, -1);
        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));
        public virtual ComponentName StartService(Intent service)
        {
            ActivityThread.StartService(service);
            return new ComponentName(PackageName, service.ComponentType.FullName);
        }
        public virtual bool StopService(Intent service) => ActivityThread.StopService(service);
    }

    public class ContextWrapper : Context { }

    public class ContentResolver : Java.Lang.Object { }

    /// <summary>The phone's clipboard; the device prints what is copied.</summary>
    public class ClipboardManager : Java.Lang.Object
    {
        internal static ClipboardManager Instance { get; } = new ClipboardManager();
        public ClipData PrimaryClip { get; set; }
    }

    public class ClipData : Java.Lang.Object
    {
        ClipData(string label, string text) { Label = label; Text = text; }
        public string Label { get; }
        public string Text { get; }
        /// <summary>
        /// This stub prints the text as soon as the clip is built, before anything sets it as
        /// PrimaryClip. On Android, building a ClipData does not touch the clipboard.
        /// </summary>
        public static ClipData NewPlainText(string label, string text) { Android.App.ActivityThread.Print("Clipboard: " + text); return new ClipData(label, text); }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string package, string cls) { PackageName = package; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        Bundle _extras;
        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { ComponentType = type; }
        public Intent(Context context, Java.Lang.Class cls) { ComponentType = cls.Type; }
        public Intent(Intent other) { Action = other.Action; Data = other.Data; ComponentType = other.ComponentType; Package = other.Package; Flags = other.Flags; if (other._extras != null) _extras = new Bundle(other._extras); }

        /// <summary>The app class this intent starts, or null for another app's or the system's.</summary>
        public Type ComponentType { get; set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Package { get; private set; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras => _extras;

        Bundle E => _extras ??= new Bundle();
        Intent Put(string key, object value) { E.Values[key] = value; return this; }
        public Intent PutExtra(string key, string value) => Put(key, value);
        public Intent PutExtra(string key, bool value) => Put(key, value);
        public Intent PutExtra(string key, int value) => Put(key, value);
        public Intent PutExtra(string key, long value) => Put(key, value);
        public Intent PutExtra(string key, float value) => Put(key, value);
        public Intent PutExtra(string key, double value) => Put(key, value);
        public Intent PutExtra(string key, string[] value) => Put(key, value);
        public Intent PutExtra(string key, Java.Lang.Object value) => Put(key, value);
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetPackage(string package) { Package = package; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        /// <summary>The phone has an app for every intent; the device prints what it is sent.</summary>
        public ComponentName ResolveActivity(Android.Content.PM.PackageManager pm) => new ComponentName(Package ?? "android", ComponentType?.FullName ?? Action);

        public string GetStringExtra(string key) => _extras?.GetString(key);
        public bool GetBooleanExtra(string key, bool def) => _extras == null ? def : _extras.GetBoolean(key, def);
        public int GetIntExtra(string key, int def) => _extras == null ? def : _extras.GetInt(key, def);
        public double GetDoubleExtra(string key, double def) => _extras == null ? def : _extras.GetDouble(key, def);
        public Java.Lang.Object GetParcelableExtra(string key) => _extras?.Get(key) as Java.Lang.Object;
        public bool HasExtra(string key) => _extras != null && _extras.ContainsKey(key);

        public string Describe()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add(Action);
            if (Data != null) parts.Add(Data.ToString());
            if (Package != null) parts.Add("package " + Package);
            if (ComponentType != null) parts.Add(ComponentType.Name);
            if (_extras != null) parts.AddRange(_extras.Values.Select(kv => kv.Key + "=" + Format(kv.Value)));
            return string.Join(" ", parts);
        }

        internal static string Format(object v) => v is string[] a ? "[" + string.Join(",", a) + "]" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Action = action; }
        public string Action { get; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface IDialogInterface { void Dismiss(); void Cancel(); }
    public interface IDialogInterfaceOnDismissListener { void OnDismiss(IDialogInterface dialog); }
    public interface IDialogInterfaceOnCancelListener { void OnCancel(IDialogInterface dialog); }

    public class DialogMultiChoiceClickEventArgs : EventArgs
    {
        public DialogMultiChoiceClickEventArgs(int which, bool isChecked) { Which = which; IsChecked = isChecked; }
        public int Which { get; }
        public bool IsChecked { get; }
    }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        float GetFloat(string key, float defValue);
        bool GetBoolean(string key, bool defValue);
        bool Contains(string key);
        IDictionary<string, object> All { get; }
        ISharedPreferencesEditor Edit();
        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    /// <summary>One preferences file in the device's data folder, shared by every reader of that name.</summary>
    public class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> Open = new Dictionary<string, SharedPreferences>();
        readonly string _file;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> _listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

        internal static void Reset() { lock (Open) Open.Clear(); }

        public static SharedPreferences Get(string name)
        {
            lock (Open)
            {
                if (!Open.TryGetValue(name, out var p)) Open[name] = p = new SharedPreferences(Path.Combine(ActivityThread.DataDirectory, "shared_prefs", name + ".json"));
                return p;
            }
        }

        SharedPreferences(string file)
        {
            _file = file;
            if (!File.Exists(file)) return;
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)))
            {
                string t = kv.Value[0], v = kv.Value[1];
                _values[kv.Key] = t == "int" ? int.Parse(v) : t == "long" ? long.Parse(v) : t == "float" ? float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)
                    : t == "bool" ? bool.Parse(v) : (object)v;
            }
        }

        /// <summary>
        /// A stored value of another type gives the default here, whereas Android's getters throw
        /// ClassCastException on a type mismatch.
        /// </summary>
        T Get<T>(string key, T def) { lock (_values) return _values.TryGetValue(key, out var v) && v is T t ? t : def; }
        public string GetString(string key, string defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public float GetFloat(string key, float defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public bool Contains(string key) { lock (_values) return _values.ContainsKey(key); }
        public IDictionary<string, object> All { get { lock (_values) return new Dictionary<string, object>(_values); } }
        public ISharedPreferencesEditor Edit() => new Editor(this);
        /// <summary>
        /// Listeners are held by strong references here. Android keeps them only weakly, so there a
        /// listener that the app no longer references can stop getting changes.
        /// </summary>
        public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener l) { lock (_listeners) if (!_listeners.Contains(l)) _listeners.Add(l); }
        public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener l) { lock (_listeners) _listeners.Remove(l); }

        void Apply(Dictionary<string, object> changes, bool clear)
        {
            lock (_values)
            {
                if (clear) _values.Clear();
                foreach (var kv in changes) { if (kv.Value == null) _values.Remove(kv.Key); else _values[kv.Key] = kv.Value; }
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                var store = _values.ToDictionary(kv => kv.Key, kv => new[] { kv.Value is int ? "int" : kv.Value is long ? "long" : kv.Value is float ? "float" : kv.Value is bool ? "bool" : "string",
                    Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) });
                File.WriteAllText(_file, JsonSerializer.Serialize(store));
            }
            List<ISharedPreferencesOnSharedPreferenceChangeListener> ls;
            lock (_listeners) ls = _listeners.ToList();
            // Every key in the edit is reported here, even one whose value did not change or the
            // removal of a missing key, and a Clear on its own reports nothing. Android skips
            // unchanged values, and on recent versions it reports a clear with a null key.
            foreach (var key in changes.Keys)
                foreach (var l in ls)
                    ActivityThread.Post(() => l.OnSharedPreferenceChanged(this, key));
        }

        class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences _p;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();
            bool _clear;
            public Editor(SharedPreferences p) { _p = p; }
            ISharedPreferencesEditor Put(string k, object v) { _changes[k] = v; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
            public ISharedPreferencesEditor Clear() { _clear = true; return this; }
            /// <summary>
            /// Commit always returns true. If the write fails, File.WriteAllText throws instead,
            /// whereas Android's commit returns false.
            /// </summary>
            public bool Commit() { _p.Apply(_changes, _clear); return true; }
            /// <summary>
            /// Apply writes the file before it returns. Android's apply commits to memory and
            /// writes the file in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Bundle() { }
        public Bundle(Bundle other) { foreach (var kv in other.Values) Values[kv.Key] = kv.Value; }

        T Get<T>(string key, T def) => Values.TryGetValue(key, out var v) && v is T t ? t : def;
        public string GetString(string key) => Get<string>(key, null);
        public string GetString(string key, string def) => Get(key, def);
        public bool GetBoolean(string key, bool def = false) => Get(key, def);
        public int GetInt(string key, int def = 0) => Get(key, def);
        public long GetLong(string key, long def = 0) => Get(key, def);
        public float GetFloat(string key, float def = 0) => Get(key, def);
        public double GetDouble(string key, double def = 0) => Get(key, def);
        public string[] GetStringArray(string key) => Get<string[]>(key, null);
        public bool ContainsKey(string key) => Values.ContainsKey(key);
        public void PutString(string key, string value) => Values[key] = value;
        public void PutBoolean(string key, bool value) => Values[key] = value;
        public void PutInt(string key, int value) => Values[key] = value;
        public object Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
        public int Size() => Values.Count;
    }

}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4, ReverseLandscape = 8, ReversePortrait = 9 }
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, KeyboardHidden = 32, ScreenLayout = 256 }
}

namespace Android.Content.Res
{
    /// <summary>The app's Assets folder, copied beside its assembly.</summary>
    public class AssetManager : Java.Lang.Object
    {
        string Root => Path.Combine(ActivityThread.AppDirectory, "Assets");
        public string[] List(string path)
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// A missing asset throws .NET's FileNotFoundException from File.OpenRead, not the
        /// Java.IO.FileNotFoundException that Xamarin gives on Android.
        /// </summary>
        public Stream Open(string name) => File.OpenRead(Path.Combine(Root, name));
    }

    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public Configuration Configuration { get; } = new Configuration();
        public string GetString(int id) => Android.Views.LayoutInflater.ResourceString(ActivityThread.ResourceName("String", id));
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// These screen values are fixed: 1080 by 1920 pixels at density 2, so DensityDpi is 2 ×
        /// 160 = 320. A device reports its own values.
        /// </summary>
        public float Density { get; set; } = 2f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public int DensityDpi => (int)(Density * 160);
    }
    public interface IAttributeSet { }
}
