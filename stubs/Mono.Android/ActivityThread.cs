// Stand-in for the Android runtime's main thread: the activity back stack, the one UI thread's
// message queue, services, open dialogs and what the device prints. The Device program drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;

namespace Android.App
{
    /// <summary>The UI thread's queue: posts, RunOnUiThread and await continuations run here in order.</summary>
    public class UiLooper : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> _queue = new Queue<(SendOrPostCallback, object)>();
        int _outstanding;
        public Thread Thread { get; } = Thread.CurrentThread;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_queue) { _queue.Enqueue((d, state)); Monitor.PulseAll(_queue); }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread) { d(state); return; }
            var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override void OperationStarted() => Interlocked.Increment(ref _outstanding);
        public override void OperationCompleted() { Interlocked.Decrement(ref _outstanding); lock (_queue) Monitor.PulseAll(_queue); }
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs queued work until the queue is empty and no async work is outstanding or a dialog asks the user, or the time is up.</summary>
        public void Pump(int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                (SendOrPostCallback, object) item;
                lock (_queue)
                {
                    while (_queue.Count == 0)
                    {
                        // A dialog on screen with buttons or items is the app waiting on the user, as an awaited dialog's answer is.
                        if (Volatile.Read(ref _outstanding) <= 0 || ActivityThread.Shown().Any(d => d.Buttons.Count > 0 || d.Items != null)) return;
                        var left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero) return;
                        Monitor.Wait(_queue, left);
                    }
                    item = _queue.Dequeue();
                }
                ActivityThread.Guard(() => item.Item1(item.Item2));
            }
        }
    }

    public static class ActivityThread
    {
        public static string StorageDirectory { get; set; }
        public static string DataDirectory { get; set; }
        public static string SdCardDirectory { get; set; }
        public static string PairedDeviceName { get; set; }
        public static Assembly AppAssembly { get; private set; }
        public static string AppDirectory { get; private set; }
        public static Type ResourceClass { get; private set; }
        public static UiLooper Looper { get; private set; }
        public static Application App { get; private set; }
        public static readonly List<Activity> BackStack = new List<Activity>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        static readonly List<string> _output = new List<string>();

        public static Activity Current => BackStack.LastOrDefault();

        /// <summary>
        /// The dialogs on screen: those of the activity on top. One of a screen below stays hidden with
        /// it; one of an activity object that was never started (used only as a context) shows on top.
        /// </summary>
        public static List<Dialog> Shown() => Dialogs.Where(d => d.Owner == null || d.Owner == Current
            || !BackStack.Contains(d.Owner) && !d.Owner.IsFinishing).ToList();

        /// <summary>Sets up a new device for the app assembly, on the calling thread as UI thread.</summary>
        public static void Init(Assembly app, string storage, string data)
        {
            AppAssembly = app;
            AppDirectory = Path.GetDirectoryName(app.Location);
            var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
            ResourceClass = designer == null ? null : app.GetType(designer.FullName);
            StorageDirectory = storage;
            DataDirectory = data;
            Directory.CreateDirectory(storage);
            Directory.CreateDirectory(Path.Combine(storage, Android.OS.Environment.DirectoryDownloads)); // as a phone's storage has
            Directory.CreateDirectory(data);
            BackStack.Clear(); Dialogs.Clear(); Services.Clear();
            lock (_output) _output.Clear();
            SharedPreferences.Reset();
            Android.Locations.LocationManager.Reset();
            Android.Nfc.NfcAdapter.Reset();
            Android.Bluetooth.BluetoothAdapter.Reset();
            Android.Runtime.AndroidEnvironment.Reset();
            Java.Interop.TypeManager.Reset();
            Looper = new UiLooper();
            SynchronizationContext.SetSynchronizationContext(Looper);
            App = new Application();
        }

        /// <summary>Something the device shows or does that is no view: toasts, speech, outside intents.</summary>
        public static void Print(string line) { lock (_output) _output.Add(line); }

        public static List<string> TakeOutput()
        {
            lock (_output) { var l = _output.ToList(); _output.Clear(); return l; }
        }

        public static void Post(Action a) => Looper.Post(_ => a(), null);

        /// <summary>Runs at once on the UI thread, or is posted to it from another thread.</summary>
        public static void OnUiThread(Action a)
        {
            if (Thread.CurrentThread == Looper.Thread) a();
            else Post(a);
        }

        /// <summary>An exception that escapes the app's code is raised as Android does, then printed.</summary>
        public static void Guard(Action a)
        {
            try { a(); }
            catch (System.Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Android.Runtime.AndroidEnvironment.RaiseUnhandled(e);
                Print("FATAL EXCEPTION: " + e.GetType().FullName + ": " + e.Message);
                Console.Error.WriteLine(e);
            }
        }

        public static bool IsAppActivity(Type t) => t != null && typeof(Activity).IsAssignableFrom(t);

        internal static void Launch(Intent intent, Activity caller, int requestCode)
        {
            Type t = intent.ComponentType;
            if (intent.Action == Android.Provider.MediaStore.ActionImageCapture && caller != null)
            {
                Camera.TakePicture(intent, caller, requestCode);
                return;
            }
            if (!IsAppActivity(t))
            {
                if (t != null && typeof(Service).IsAssignableFrom(t)) { StartService(intent); return; }
                Print("Intent: " + intent.Describe());
                return;
            }
            Post(() =>
            {
                var previous = Current;
                var a = (Activity)Activator.CreateInstance(t);
                a.Intent = intent;
                a.Caller = requestCode >= 0 ? caller : null;
                a.RequestCode = requestCode;
                BackStack.Add(a);
                previous?.CallPause();
                a.CallCreate();
                if (a.IsFinishing) return;
                a.CallStart();
                a.CallResume();
                if (Current == a) a.OnWindowFocusChanged(true);
                previous?.CallStop();
            });
        }

        /// <summary>The phone's camera app: it writes a JPEG of what it sees to the path asked for.</summary>
        static class Camera
        {
            public static void TakePicture(Intent intent, Activity caller, int requestCode)
            {
                string path = (intent.GetParcelableExtra(Android.Provider.MediaStore.ExtraOutput) as Android.Net.Uri)?.Path;
                Post(() =>
                {
                    var result = Result.Canceled;
                    if (path != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var bmp = new SkiaSharp.SKBitmap(640, 480))
                        using (var c = new SkiaSharp.SKCanvas(bmp))
                        using (var sky = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(120, 170, 230) })
                        using (var ground = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(90, 140, 70) })
                        {
                            c.DrawRect(0, 0, 640, 300, sky);
                            c.DrawRect(0, 300, 640, 180, ground);
                            c.Flush();
                            using (var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90))
                            using (var f = File.Create(path)) data.SaveTo(f);
                        }
                        Print("Camera: photo saved to " + path);
                        result = Result.Ok;
                    }
                    if (BackStack.Contains(caller)) caller.CallActivityResult(requestCode, result, null);
                });
            }
        }

        internal static void Finished(Activity a)
        {
            bool wasTop = Current == a;
            if (a.ResultCode != Result.Canceled || a.ResultData?.Extras != null)
                Print("Result of " + a.GetType().Name + ": " + a.ResultCode + (a.ResultData?.Extras == null ? "" : " " + a.ResultData.Describe()));
            BackStack.Remove(a);
            Post(() =>
            {
                a.CallDestroy();
                // A dialog shown while the activity was finishing goes with its window.
                Dialogs.RemoveAll(d => d.Owner == a);
                var caller = a.Caller;
                if (caller != null && BackStack.Contains(caller))
                    caller.CallActivityResult(a.RequestCode, a.ResultCode, a.ResultData);
                var top = Current;
                if (wasTop && top != null && !top.Resumed)
                {
                    top.CallRestart();
                    top.CallStart();
                    top.CallResume();
                    top.OnWindowFocusChanged(true);
                }
                if (BackStack.Count == 0) Print("(the app has closed)");
            });
        }

        public static Service StartService(Intent intent)
        {
            Type t = intent.ComponentType;
            if (!Services.TryGetValue(t, out var s))
            {
                s = (Service)Activator.CreateInstance(t);
                Services[t] = s;
                s.OnCreate();
            }
            s.OnStartCommand(intent, 0, 1);
            return s;
        }

        public static bool StopService(Intent intent)
        {
            if (!Services.Remove(intent.ComponentType, out var s)) return false;
            s.OnDestroy();
            return true;
        }

        /// <summary>Finds a resource's name from its id in one of the app's Resource classes (Id, Layout, ...).</summary>
        public static string ResourceName(string kind, int id)
        {
            var f = ResourceKind(kind)?.GetFields().FirstOrDefault(x => x.FieldType == typeof(int) && (int)x.GetValue(null) == id);
            return f?.Name;
        }

        public static int ResourceId(string kind, string name)
        {
            var f = ResourceKind(kind)?.GetField(name);
            return f == null ? 0 : (int)f.GetValue(null);
        }

        static Type ResourceKind(string kind) => ResourceClass?.GetNestedType(kind);

        /// <summary>A file under the app's Resources folder, such as layout/loader.xml, found without regard to case.</summary>
        public static string ResourceFile(string folder, string name)
        {
            string dir = Path.Combine(AppDirectory, "Resources", folder);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
