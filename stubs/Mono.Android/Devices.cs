// Stand-in for the phone's hardware services: NFC, the location provider and text to speech.
// The Device program feeds them (nfc TEXT, gps LAT LON ALT ACC); speech is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Nfc
{
    public class NfcAdapter : Java.Lang.Object
    {
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        static readonly NfcAdapter Adapter = new NfcAdapter();
        static Activity _dispatch;
        static PendingIntent _pending;

        public static NfcAdapter GetDefaultAdapter(Context context) => Adapter;
        public bool IsEnabled => true;
        internal static void Reset() { _dispatch = null; _pending = null; }

        /// <summary>
        /// The filters and tech lists are ignored, so any tag reaches the dispatching activity.
        /// Android delivers only tags that match them.
        /// </summary>
        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists) { _dispatch = activity; _pending = intent; }
        public void DisableForegroundDispatch(Activity activity) { if (_dispatch == activity) _dispatch = null; }

        /// <summary>A tag comes near the phone: the activity that asked for foreground dispatch gets it as a new intent.</summary>
        public static bool Discover(Tech.Tag tag)
        {
            var a = _dispatch;
            if (a == null || !ActivityThread.BackStack.Contains(a)) return false;
            var intent = new Intent(_pending?.Intent ?? new Intent(NfcAdapter.ActionTagDiscovered));
            intent.Action = ActionTagDiscovered;
            intent.PutExtra(ExtraTag, tag);
            a.DeliverNewIntent(intent);
            return true;
        }
    }

    /// <summary>An NDEF message, kept as its bytes on the tag.</summary>
    public class NdefMessage : Java.Lang.Object
    {
        readonly byte[] _bytes;
        public NdefMessage(byte[] bytes) { _bytes = bytes; }
        public byte[] ToByteArray() => _bytes;

        /// <summary>One short NDEF "well known" text record (type T, UTF-8, language "en").</summary>
        public static NdefMessage TextRecord(string text)
        {
            byte[] lang = Encoding.ASCII.GetBytes("en"), body = Encoding.UTF8.GetBytes(text);
            var payload = new List<byte> { (byte)lang.Length };
            payload.AddRange(lang); payload.AddRange(body);
            var record = new List<byte> { 0xD1, 1, (byte)payload.Count, (byte)'T' };
            record.AddRange(payload);
            return new NdefMessage(record.ToArray());
        }
    }
}

namespace Android.Nfc.Tech
{
    public class Tag : Java.Lang.Object
    {
        public Tag(NdefMessage message) { Message = message; }
        internal NdefMessage Message { get; }
    }

    public class Ndef : Java.Lang.Object
    {
        readonly Tag _tag;
        bool _connected;
        Ndef(Tag tag) { _tag = tag; }
        public static Ndef Get(Tag tag) => tag?.Message == null ? null : new Ndef(tag);
        public void Connect() => _connected = true;
        public void Close() => _connected = false;
        public NdefMessage NdefMessage => _connected ? _tag.Message : throw new Java.Lang.Exception("not connected");
    }
}

namespace Android.Locations
{
    public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }
        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public float Accuracy { get; set; }
        public float Bearing { get; set; }
        public float Speed { get; set; }
        public long Time { get; set; }
        /// <summary>
        /// These are always true here, even when a fix set no altitude or accuracy. Android reports
        /// whether the value was set.
        /// </summary>
        public bool HasAltitude => true;
        public bool HasAccuracy => true;
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    /// <summary>The location provider; the device's gps command gives it fixes.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        public static LocationManager Instance { get; private set; } = new LocationManager();
        readonly List<ILocationListener> _listeners = new List<ILocationListener>();
        internal static void Reset() => Instance = new LocationManager();

        /// <summary>
        /// The provider, minTime and minDistance are ignored, so every fix goes to every listener.
        /// Android filters updates by provider and interval.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener) { lock (_listeners) if (!_listeners.Contains(listener)) _listeners.Add(listener); }
        public void RemoveUpdates(ILocationListener listener) { lock (_listeners) _listeners.Remove(listener); }

        public void Fix(Location location)
        {
            List<ILocationListener> ls;
            lock (_listeners) ls = _listeners.ToList();
            foreach (var l in ls) ActivityThread.Post(() => l.OnLocationChanged(location));
        }
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult { Success = 0, Error = -1 }
    public enum QueueMode { Flush = 0, Add = 1 }
    public enum LanguageAvailableResult { Available = 0, CountryAvailable = 1, MissingData = -1, NotSupported = -2 }

    /// <summary>The speech engine: it starts asynchronously, then prints what it would say.</summary>
    public class TextToSpeech : Java.Lang.Object
    {
        public interface IOnInitListener { void OnInit(OperationResult status); }

        public TextToSpeech(Context context, IOnInitListener listener)
        {
            ActivityThread.Post(() => listener.OnInit(OperationResult.Success));
        }

        /// <summary>
        /// Every locale reports Available here, while Android reports MissingData or NotSupported
        /// for languages the engine lacks.
        /// </summary>
        public LanguageAvailableResult SetLanguage(Java.Util.Locale locale) => LanguageAvailableResult.Available;

        public OperationResult Speak(string text, QueueMode queueMode, Bundle parameters, string utteranceId)
        {
            ActivityThread.Print("Speech: " + text);
            return OperationResult.Success;
        }

        public void Shutdown() { }
    }
}
