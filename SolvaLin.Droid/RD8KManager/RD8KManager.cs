using System;
using Android.Bluetooth;
using Android.Content;
using Android.Widget;
using CatalystFacade.Droid;
using Java.IO;
using Java.Util;
using SolvaLin;
using SolvaLin.Droid;
using SelteTia;
using Trimble.Ssi.GnssSpecialized.Droid;
using Trimble.Ssi.Gnss;

namespace RD8KManager
{
    public static class RD8KManager
    {
        public static BluetoothAdapter mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
        private static BluetoothServerSocket mmServerSocket;
        public static string outputString;
        private static UUID MY_UUID_SECURE = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        public static Context _context = null;
        public static bool Busy = false;
        public static int _NavMode = 1; // default to take to form select screen

        /// <summary>
        /// A null adapter is re-read from the default and then checked in the same way.
        /// </summary>
        public static bool CheckAdapter()
        {
            if (mBluetoothAdapter == null)
            {
                mBluetoothAdapter = BluetoothAdapter.DefaultAdapter;
                return mBluetoothAdapter != null && CheckAdapter();
            }
            else
            {
                if (mBluetoothAdapter.IsEnabled)
                    return true;

                Toast.MakeText(_context, "Bluetooth adapter is not enabled.", ToastLength.Long).Show();
                return false;
            }
        }

        public static void ConnectToBTDevice(Context context)
        {
            try
            {
                
                _context = context;
                if (!CheckAdapter())
                    return;
                // A new server socket replaces the previous one, which is closed first; the accept
                // loop reads whichever socket the field holds when it next calls Accept.
                mmServerSocket?.Close();
                mmServerSocket = mBluetoothAdapter.ListenUsingRfcommWithServiceRecord("MYYAPP", MY_UUID_SECURE);
                // Busy is set while the accept loop runs, so only one loop is started.
                if (!Busy)
                {
                    GetDataFromDevice();
                }
                

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Toast.MakeText(_context, "Bluetooth is not available", ToastLength.Long).Show();
            }
        }

        static void GetDataFromDevice()
        {
            BluetoothSocket socket = null;

            try
            {
                if (!Busy)
                {
                    Busy = true;
                    // The loop ends only on an error; Busy is then cleared so the next call listens again.
                    System.Threading.Tasks.Task.Run(() => RunSocketTask(socket)).ContinueWith(t => Busy = false);
                }
            }
            catch (Exception ee)
            {
                string strError = ee.Message;
                Toast.MakeText(_context, "Bluetooth is not available", ToastLength.Long).Show();

            }
        }

        public static void SetContext(Context context)
        {
            _context = context;
        }

        public static void SetNavMode(int iNavMode)
        {
            _NavMode = iNavMode; 
        }
        /// <summary>
        /// Runs on a worker thread until an error ends it, such as the server socket closing; each
        /// pass blocks in Accept until a device connects, so one connection is served at a time.
        /// </summary>
        static void RunSocketTask(BluetoothSocket socket)
        {
            while(true)
            {
                socket = mmServerSocket.Accept();
                
                // Only the first line of each connection is read; the socket is closed once it is
                // handled, so any later lines sent on it are not consumed.
                BufferedReader iss = new BufferedReader(new InputStreamReader(socket.InputStream, "ASCII"));

                string result = iss.ReadLine();
                System.Console.WriteLine(result);

                // The received line is logged before the form check, so data is kept even when the
                // form is missing.
                SelteTia.SelteTia.WriteNEMAFile(result);


                if (System.IO.File.Exists(SelteTia.SelteTia.GetFormsFolder() + "/RD8K.JSN"))
                {
                    NavigationHandler();

                }
                else
                {
                    // This loop runs off the UI thread, so the toast goes through the caller's activity.
                    ((Android.App.Activity)_context).RunOnUiThread(() => Toast.MakeText(_context, "RD8K form doesn't exist", ToastLength.Long).Show());
                }
                socket.Close();
            }
        }

        private static void NavigationHandler()
        {
            // Mode 1 opens form selection with the RD8K form preloaded; mode 3 returns a recording
            // result to the calling screen and closes it. Other values do nothing.
            if(_NavMode == 1)
            {
                Intent newIntent = new Intent(_context, typeof(FormSelectionController));
                newIntent.PutExtra("AutoLoadForm", true);
                newIntent.PutExtra("FormName", "RD8K");

                ((Android.App.Activity)_context).StartActivityForResult(newIntent, 1);
            }
            else if (_NavMode == 3)
            {

                Intent result = new Intent();
                result.PutExtra("bRecord", true);
                result.PutExtra("FormName", "RD8K");
                result.PutExtra("PenOrRecord", (int)SelteTia.RECORD_METHOD.STATION_OFFSET);

                ((Android.App.Activity)_context).SetResult(Android.App.Result.Ok, result);
                ((Android.App.Activity)_context).Finish();
            }

        }
        /// <summary>
        /// Closes the socket argument and the server socket, which ends the accept loop, and drops
        /// the references.
        /// </summary>
        public static void CloseConnection(BluetoothSocket socket)
        {
            socket?.Close();

            if (mBluetoothAdapter != null)
            {
                try
                {
                    mBluetoothAdapter = null;
                }
                catch (Exception)
                {
                }
            }

            if (mmServerSocket != null)
            {
                try
                {
                    mmServerSocket.Close();
                    mmServerSocket = null;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
