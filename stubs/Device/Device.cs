// The phone's part for the app: it starts the app's launcher activity on the Android stand-in,
// prints the screen, and carries out a user's taps and typing, one command per line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Device
{
    public class Device
    {
        public const int AsyncTimeoutMs = 10000;
        readonly string _storage, _data;
        readonly List<string> _printed = new List<string>();

        public Device(string storage, string data = null, string sdcard = null, string pairedDevice = null)
        {
            _storage = Path.GetFullPath(storage);
            _data = Path.GetFullPath(data ?? Path.Combine(_storage, ".device-data"));
            ActivityThread.SdCardDirectory = sdcard;
            ActivityThread.PairedDeviceName = pairedDevice;
        }

        public static Assembly AppAssembly => Assembly.Load("SolvaLinDroid");

        /// <summary>Everything printed since the device started: toasts, speech, outside intents, crashes.</summary>
        public IReadOnlyList<string> Printed => _printed;

        public Activity Current => ActivityThread.Current;

        /// <summary>Boots the phone: registers the app's Java packages and launches its MainLauncher activity.</summary>
        public string Start()
        {
            var app = AppAssembly;
            // The phone is set up for the UK, as the app's dates and speech are.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            ActivityThread.Init(app, _storage, _data);
            ZXing.Mobile.MobileBarcodeScanner.Reset();
            app.GetType("Java.Interop.__TypeRegistrations").GetMethod("RegisterPackages", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
            Type launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            ActivityThread.Guard(() => ActivityThread.App.StartActivity(new Intent(ActivityThread.App, launcher)));
            Settle();
            return Screen();
        }

        /// <summary>Carries out one command and gives the screen that follows.</summary>
        public string Run(string line)
        {
            string[] w = Split(line);
            if (w.Length == 0) return Screen();
            string error = null;
            // As on a phone, the command waits behind what the app posted to the UI thread before it.
            Settle();
            ActivityThread.Guard(() => error = Execute(w[0].ToLowerInvariant(), w.Skip(1).ToArray()));
            Settle();
            return (error != null ? "! " + error + "\n" : "") + Screen();
        }

        string Execute(string cmd, string[] a)
        {
            Dialog dialog = ActivityThread.Shown().LastOrDefault();
            if (dialog != null && (cmd == "tap" || cmd == "hold" || cmd == "type" || cmd == "touch")
                && (dialog.View == null || !dialog.View.Descendants().Contains(FindView(a[0]))))
                return "a dialog is open: press one of its buttons first";
            switch (cmd)
            {
                case "tap":
                case "hold":
                    {
                        var v = FindView(a[0]);
                        if (v == null) return "no view " + a[0];
                        if (a.Length > 1 && v is AdapterView av)
                        {
                            int n = int.Parse(a[1]);
                            // A real tap on a spinner opens its drop-down list. Here the item is
                            // set directly, and the selection listener runs later when Settle
                            // calls NotifySelection.
                            if (av is Spinner sp && cmd == "tap") sp.SetSelection(n);
                            else if (cmd == "tap")
                            {
                                if (av is ListView lv && lv.ChoiceMode == ChoiceMode.Multiple) lv.SetItemChecked(n, !lv.IsItemChecked(n));
                                av.PerformItemClick(null, n, n);
                            }
                            else av.PerformItemLongClick(n);
                        }
                        else if (a.Length > 1 && v is ViewGroup g)
                        {
                            var child = g.GetChildAt(int.Parse(a[1]));
                            if (cmd == "tap") child.PerformClick(); else child.PerformLongClick();
                        }
                        else if (!v.Enabled) return a[0] + " is disabled";
                        else if (cmd == "tap") v.PerformClick();
                        else v.PerformLongClick();
                        return null;
                    }
                case "type":
                    {
                        var v = FindView(a[0]);
                        string text = string.Join(" ", a.Skip(1));
                        if (v is DatePicker dp) { var d = DateTime.Parse(text); dp.UpdateDate(d.Year, d.Month - 1, d.Day); }
                        else if (v is TimePicker tp) { var t = TimeSpan.Parse(text); tp.Hour = t.Hours; tp.Minute = t.Minutes; }
                        else if (v is TextView tv) tv.Text = text;
                        else return "no edit box " + a[0];
                        return null;
                    }
                case "touch":
                    {
                        var v = FindView(a[0]);
                        if (v == null) return "no view " + a[0];
                        var action = (MotionEventActions)Enum.Parse(typeof(MotionEventActions), a[1], true);
                        v.DispatchTouch(new MotionEvent(action, F(a[2]), F(a[3])));
                        return null;
                    }
                case "press":
                    return dialog != null && dialog.Press(string.Join(" ", a)) ? null : "no button " + string.Join(" ", a);
                case "choose":
                    return dialog != null && dialog.Choose(string.Join(" ", a)) ? null : "no item " + string.Join(" ", a);
                case "back":
                    if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return null; }
                    Current?.OnBackPressed();
                    return null;
                case "start":
                    {
                        Type t = AppAssembly.GetTypes().FirstOrDefault(x => x.Name == a[0] && ActivityThread.IsAppActivity(x));
                        if (t == null) return "no activity " + a[0];
                        var intent = new Intent(ActivityThread.App, t);
                        foreach (var kv in a.Skip(1))
                        {
                            int i = kv.IndexOf('=');
                            if (i < 1) return "extras are KEY=VALUE: " + kv;
                            string key = kv.Substring(0, i), value = kv.Substring(i + 1);
                            if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"")) intent.PutExtra(key, value.Substring(1, value.Length - 2));
                            else if (bool.TryParse(value, out bool b)) intent.PutExtra(key, b);
                            else if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) intent.PutExtra(key, n);
                            else intent.PutExtra(key, value);
                        }
                        (Current ?? (Context)ActivityThread.App).StartActivity(intent);
                        return null;
                    }
                case "shot":
                    {
                        var iv = FindView(a[0]) as ImageView;
                        if (iv?.Bitmap == null) return "no bitmap shown in " + a[0];
                        using (var f = File.Create(a[1])) iv.Bitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, f);
                        return null;
                    }
                case "gps":
                    {
                        var fix = new Android.Locations.Location(Android.Locations.LocationManager.GpsProvider)
                        {
                            Latitude = D(a[0]), Longitude = D(a[1]), Altitude = D(a[2]), Accuracy = F(a[3]),
                            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        };
                        Android.Locations.LocationManager.Instance.Fix(fix);
                        return null;
                    }
                case "nfc":
                    {
                        var tag = new Android.Nfc.Tech.Tag(Android.Nfc.NdefMessage.TextRecord(string.Join(" ", a)));
                        return Android.Nfc.NfcAdapter.Discover(tag) ? null : "no screen is reading NFC tags";
                    }
                case "scan":
                    ZXing.Mobile.MobileBarcodeScanner.Sees(string.Join(" ", a));
                    return null;
                case "serial":
                    return Android.Bluetooth.BluetoothAdapter.Receive(string.Join(" ", a) + "\r\n") ? null : "no app is connected to the paired Bluetooth device";
                default:
                    return "unknown command " + cmd;
            }
        }

        static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static string[] Split(string line)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '\'' ) { quoted = !quoted; continue; }
                if (c == ' ' && !quoted) { if (sb.Length > 0) parts.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            if (sb.Length > 0) parts.Add(sb.ToString());
            return parts.ToArray();
        }

        /// <summary>Runs the UI thread until it is idle, as the phone would between two touches.</summary>
        public void Settle(int timeoutMs = AsyncTimeoutMs)
        {
            // A real looper has no round limit. Here settling stops after 20 rounds even if
            // spinners still report selections, and the rest wait for the next Settle.
            for (int i = 0; i < 20; i++)
            {
                ActivityThread.Looper.Pump(timeoutMs);
                bool more = false;
                foreach (var sp in Views().OfType<Spinner>().ToList())
                    ActivityThread.Guard(() => more |= sp.NotifySelection());
                if (!more) break;
            }
        }

        IEnumerable<View> Views()
        {
            foreach (var d in ActivityThread.Shown().AsEnumerable().Reverse())
                if (d.View != null) foreach (var v in d.View.Descendants()) yield return v;
            if (Current?.ContentView != null) foreach (var v in Current.ContentView.Descendants()) yield return v;
        }

        /// <summary>A view by its Resource.Id name; "dialog" is the open dialog's edit box.</summary>
        public View FindView(string name)
        {
            if (name == "dialog") return ActivityThread.Shown().LastOrDefault()?.View?.Descendants().FirstOrDefault(v => v is EditText || v is DatePicker || v is TimePicker);
            int id = ActivityThread.ResourceId("Id", name);
            if (id == 0) id = LayoutInflater.FrameworkId(name);
            return id == 0 ? null : Views().FirstOrDefault(v => v.Id == id);
        }

        public string Screen()
        {
            var sb = new StringBuilder();
            var top = Current;
            sb.AppendLine("== " + (top == null ? "(no activity)" : top.GetType().Name) + " ==");
            if (top?.ContentView != null)
                foreach (var v in top.ContentView.Descendants()) Describe(sb, v);
            foreach (var d in ActivityThread.Shown())
            {
                sb.Append("[dialog] ").Append(d.Title);
                if (!string.IsNullOrEmpty(d.Message)) sb.Append(": ").Append(d.Message.Replace("\n", " / "));
                sb.AppendLine();
                if (d.View != null) foreach (var v in d.View.Descendants()) Describe(sb, v, true);
                if (d.Items != null) sb.AppendLine("  items: " + string.Join(" | ", d.Items.Select((t, i) => (i == d.CheckedItem ? "*" : "") + (d.CheckedItems == null ? "" : d.CheckedItems[i] ? "[x] " : "[ ] ") + t)));
                if (d.Buttons.Count > 0) sb.AppendLine("  buttons: " + string.Join(" ", d.Buttons.Select(b => "[" + b.Text + "]")));
            }
            foreach (var line in ActivityThread.TakeOutput()) { _printed.Add(line); sb.AppendLine(line); }
            return sb.ToString();
        }

        static void Describe(StringBuilder sb, View v, bool always = false)
        {
            string name = v.Id > 0 ? ActivityThread.ResourceName("Id", v.Id) ?? LayoutInflater.FrameworkIdName(v.Id) : null;
            if (name == null && !(always && v is TextView)) return;
            sb.Append("  ").Append(name ?? "dialog").Append(' ').Append(v.GetType().Name);
            if (v.Visibility != ViewStates.Visible) sb.Append(" (").Append(v.Visibility.ToString().ToLowerInvariant()).Append(')');
            if (!v.Enabled) sb.Append(" (disabled)");
            if (v is CompoundButton cb) sb.Append(cb.Checked ? " [x]" : " [ ]");
            if (v is TextView tv && !string.IsNullOrEmpty(tv.Text)) sb.Append(" \"").Append(tv.Text.Replace("\n", " / ")).Append('"');
            if (v is ImageView iv)
            {
                if (iv.Bitmap != null) sb.Append(" bitmap ").Append(iv.Bitmap.Width).Append('x').Append(iv.Bitmap.Height);
                else if (iv.ImageResource != 0) sb.Append(" drawable/").Append(ActivityThread.ResourceName("Drawable", iv.ImageResource));
            }
            if (v is AdapterView av && av.Count > 0)
            {
                int sel = v is Spinner sp ? sp.SelectedItemPosition : -1;
                sb.Append(" [").Append(string.Join(" | ", Enumerable.Range(0, av.Count).Select(i => (i == sel ? "*" : "") + (v is ListView lv && lv.IsItemChecked(i) ? "[x] " : "") + av.GetItemAtPosition(i)))).Append(']');
            }
            // A layout that the app fills with views of no id (the map's table) shows each child's texts, like a list's items.
            if (v is ViewGroup g && !(v is AdapterView) && g.ChildCount > 0 && g.Descendants().Skip(1).All(d => d.Id <= 0))
                sb.Append(" [").Append(string.Join(" | ", Enumerable.Range(0, g.ChildCount).Select(i => string.Join(" ", g.GetChildAt(i).Descendants().OfType<TextView>().Select(t => t.Text))))).Append(']');
            if (v is DatePicker date) sb.Append(' ').Append(new DateTime(date.Year, date.Month + 1, date.DayOfMonth).ToString("yyyy-MM-dd"));
            if (v is TimePicker time) sb.Append(' ').Append(time.Hour.ToString("00")).Append(':').Append(time.Minute.ToString("00"));
            sb.AppendLine();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string storage = null, data = null, sdcard = null, paired = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--storage": storage = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--sdcard": sdcard = args[i + 1]; break;
                    case "--paired": paired = args[i + 1]; break;
                }
            }
            if (storage == null)
            {
                Console.Error.WriteLine("usage: Device --storage DIR [--data DIR] [--sdcard DIR] [--paired NAME]");
                return 2;
            }
            var device = new Device(storage, data, sdcard, paired);
            Console.Write(device.Start());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.Write(device.Run(line));
            }
            return 0;
        }
    }
}
