// Stand-in for ZXing.Net.Mobile's MobileBarcodeScanner (the camera barcode scanner, not served):
// only the members the app calls. The camera is the device's: Scan() gives the code that the
// device's `scan TEXT` command shows it, as a ZXing.Net Result.
using System.Threading;
using System.Threading.Tasks;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        static string _seen;
        static TaskCompletionSource<Result> _pending;
        static SynchronizationContext _context;

        public static void Initialize(Android.App.Application app)
        {
        }

        public void AutoFocus()
        {
        }

        /// <summary>The code the camera sees now, or else the next one it is shown.</summary>
        public Task<Result> Scan()
        {
            if (_seen != null)
            {
                var result = Found(_seen);
                _seen = null;
                return Task.FromResult(result);
            }
            _pending = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The caller (an async void method on the UI thread) waits on the user, not on work: it is
            // not outstanding work for the UI thread until the camera sees a code.
            _context = SynchronizationContext.Current;
            _context?.OperationCompleted();
            return _pending.Task;
        }

        /// <summary>The device's camera is shown a code: a waiting Scan() gets it, or else the next one.</summary>
        public static void Sees(string text)
        {
            if (_pending == null) { _seen = text; return; }
            var pending = _pending;
            _pending = null;
            _context?.OperationStarted();
            pending.SetResult(Found(text));
        }

        /// <summary>A new device: the camera has seen nothing.</summary>
        public static void Reset()
        {
            _seen = null;
            _pending = null;
            _context = null;
        }

        static Result Found(string text) => new Result(text, null, null, BarcodeFormat.QR_CODE);
    }
}
