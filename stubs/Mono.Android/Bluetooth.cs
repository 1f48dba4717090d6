// Stand-in for Android's Bluetooth (Android.Bluetooth) and what its calls take and give: Java.Util.UUID,
// the Java.IO readers over a socket's stream, Xamarin's Stream.IsDataAvailable, and also
// Android.Media.MediaPlayer, which prints the sound it plays. The phone has one paired device, named
// at its start (Device --paired NAME). The Device's serial command puts bytes on the link to it: on the
// app's connected client socket, or else as a new connection to the app's listening server socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        const int HoldMs = 5000;
        static readonly object Link = new object();
        static BluetoothSocket _client;
        static BluetoothServerSocket _server;
        static UiLooper _holding;
        static Timer _timeout;
        static int _unread;

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();
        public bool IsEnabled => true;

        public ICollection<BluetoothDevice> BondedDevices => ActivityThread.PairedDeviceName == null
            ? new List<BluetoothDevice>() : new List<BluetoothDevice> { new BluetoothDevice(ActivityThread.PairedDeviceName) };

        public BluetoothServerSocket ListenUsingRfcommWithServiceRecord(string name, Java.Util.UUID uuid)
        {
            lock (Link) return _server = new BluetoothServerSocket();
        }

        internal static void Connected(BluetoothSocket socket) { lock (Link) _client = socket; }

        /// <summary>
        /// The paired device sends these bytes: on the connected client socket, or else in a new
        /// connection to the listening server socket, which it closes after them. The UI thread then
        /// counts as busy (Device.Settle waits) until the app has read them all and come back to the
        /// link for more, or HoldMs has passed.
        /// </summary>
        public static bool Receive(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            BluetoothSocket client;
            BluetoothServerSocket server;
            lock (Link)
            {
                client = _client != null && _client.Input.IsOpen ? _client : null;
                server = client == null && _server != null && _server.IsOpen ? _server : null;
                if (ActivityThread.PairedDeviceName == null || (client == null && server == null)) return false;
                _unread += bytes.Length;
                if (_holding == null)
                {
                    _holding = ActivityThread.Looper;
                    _holding.OperationStarted();
                    _timeout = new Timer(_ => Release(), null, HoldMs, Timeout.Infinite);
                }
            }
            if (client != null) client.Input.Put(bytes, false);
            else
            {
                var incoming = new BluetoothSocket();
                incoming.Input.Put(bytes, true);
                server.Connect(incoming);
            }
            return true;
        }

        internal static void Consumed(int count) { lock (Link) _unread -= count; }

        /// <summary>The app asks the link for more: the bytes given before are handled.</summary>
        internal static void ReaderBack()
        {
            lock (Link) if (_unread <= 0) Release();
        }

        static void Release()
        {
            lock (Link)
            {
                if (_holding == null) return;
                _timeout.Dispose();
                _holding.OperationCompleted();
                _holding = null;
                _unread = 0;
            }
        }

        /// <summary>A new phone: the old sockets are closed.</summary>
        internal static void Reset()
        {
            lock (Link)
            {
                _client?.Close();
                _server?.Close();
                _client = null;
                _server = null;
                Release();
            }
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string name) { Name = name; }
        public string Name { get; }
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket();
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        internal readonly SerialStream Input = new SerialStream();
        public Stream InputStream => Input;

        public Task ConnectAsync()
        {
            BluetoothAdapter.Connected(this);
            return Task.CompletedTask;
        }

        public void Close() => Input.Close();
    }

    public class BluetoothServerSocket : Java.Lang.Object
    {
        readonly Queue<BluetoothSocket> _incoming = new Queue<BluetoothSocket>();
        bool _closed;

        internal bool IsOpen { get { lock (_incoming) return !_closed; } }

        /// <summary>Blocks until the paired device connects.</summary>
        public BluetoothSocket Accept()
        {
            BluetoothAdapter.ReaderBack();
            lock (_incoming)
            {
                while (_incoming.Count == 0 && !_closed) Monitor.Wait(_incoming);
                if (_closed) throw new Java.Lang.Exception("bt socket closed, read return: -1");
                return _incoming.Dequeue();
            }
        }

        internal void Connect(BluetoothSocket socket) { lock (_incoming) { _incoming.Enqueue(socket); Monitor.PulseAll(_incoming); } }

        public void Close() { lock (_incoming) { _closed = true; Monitor.PulseAll(_incoming); } }
    }

    /// <summary>A socket's input: a read blocks until bytes arrive, the remote ends or the socket closes.</summary>
    internal class SerialStream : Stream
    {
        readonly Queue<byte> _bytes = new Queue<byte>();
        bool _closed, _ended;

        internal bool IsOpen { get { lock (_bytes) return !_closed; } }

        internal void Put(byte[] bytes, bool end)
        {
            lock (_bytes)
            {
                foreach (byte b in bytes) _bytes.Enqueue(b);
                _ended |= end;
                Monitor.PulseAll(_bytes);
            }
        }

        internal int Available
        {
            get
            {
                BluetoothAdapter.ReaderBack();
                lock (_bytes) return _bytes.Count;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            bool wait;
            lock (_bytes) wait = _bytes.Count == 0 && !_closed && !_ended;
            if (wait) BluetoothAdapter.ReaderBack();
            lock (_bytes)
            {
                while (_bytes.Count == 0 && !_closed && !_ended) Monitor.Wait(_bytes);
                while (n < count && _bytes.Count > 0) buffer[offset + n++] = _bytes.Dequeue();
            }
            BluetoothAdapter.Consumed(n);
            return n;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => Task.FromResult(Read(buffer, offset, count));

        protected override void Dispose(bool disposing)
        {
            lock (_bytes) { _closed = true; Monitor.PulseAll(_bytes); }
            BluetoothAdapter.ReaderBack();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace System.IO
{
    public static class AndroidExtensions
    {
        public static bool IsDataAvailable(this Stream stream) => stream is Android.Bluetooth.SerialStream s && s.Available > 0;
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly string _value;
        UUID(string value) { _value = value; }
        public static UUID FromString(string name) => new UUID(Guid.Parse(name).ToString());
        public override string ToString() => _value;
    }
}

namespace Java.IO
{
    public abstract class Reader : Java.Lang.Object { }

    public class InputStreamReader : Reader
    {
        internal readonly StreamReader Text;
        public InputStreamReader(Stream stream, string charsetName) { Text = new StreamReader(stream, Encoding.GetEncoding(charsetName), false); }
    }

    public class BufferedReader : Reader
    {
        readonly StreamReader _text;
        public BufferedReader(Reader reader) { _text = ((InputStreamReader)reader).Text; }
        public string ReadLine() => _text.ReadLine();
    }
}

namespace Android.Media
{
    /// <summary>Plays a raw resource by printing its name, which completes it at once; Create gives null when there is no such file.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        readonly string _name;
        MediaPlayer(string name) { _name = name; }

        public static MediaPlayer Create(Context context, int resid)
        {
            string name = ActivityThread.ResourceName("Raw", resid);
            return name == null || ActivityThread.ResourceFile("raw", name) == null ? null : new MediaPlayer(name);
        }

        public event EventHandler Completion;

        public void Start() { ActivityThread.Print("Sound: " + _name); Completion?.Invoke(this, EventArgs.Empty); }

        public void Release() { }
    }
}

namespace Android.Preferences { internal static class NamespaceHolder { } }
