/*
 * Connects to a paired laser rangefinder over a Bluetooth RFCOMM socket and polls it once a
 * second. Each `$PLTIT` sentence it reads is parsed into bearing, inclination and slope-distance
 * strings, and the shot is then dispatched by `_iBluetoothMode` or the adding-nodes flag. Those
 * strings are shared state: `ParseBufferData` writes them, and `GetLazerData` turns them into
 * radians for `CalcLaserOffSetPosition` and `LaserData`. `InitialiseBluetooh` must run first,
 * because it sets the context, beep player, socket and timer that `PollLaserEvent` relies on.
 * `CloseConnection` tears these down so the next initialise reconnects. When the configured device
 * is "RD8", connection and mode handling go to `RD8KManager` instead.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Preferences;
using Android.Widget;
using Java.Util;
using System.IO;
using System.Text;
using System.Timers;
using Android.Media;
using SelteTia;
using Android.Content.Res;
using RD8KManager;


namespace SolvaLin.Droid.Class
{
    /// <summary>
    /// All state is static, so there is at most one laser connection and one active context per
    /// process.
    /// </summary>
    public static class Bluetooth_Connector
    {
        /// <summary>
        /// Created in `InitialiseBluetooh`, read by the timer callback, closed and set to null by
        /// `CloseConnection`.
        /// </summary>
        static BluetoothSocket _bluetoothSocket = null;
        /// <summary>
        /// Raw text of the last non-empty read, stored even when it holds no `$PLTIT` sentence;
        /// `GetFullLaserData` returns it.
        /// </summary>
        static string _sLazerData = "";
        /// <summary>
        /// Chooses what `PollLaserEvent` does with a parsed shot: 1 shows it and opens form
        /// selection, 2 feeds `LaserData`, 3 returns a record result and finishes the activity. Any
        /// other value only beeps and parses.
        /// </summary>
        public static int _iBluetoothMode = 0;
        public static event EventHandler<AddNodeArgs> AddNodeEvent;

        /// <summary>
        /// Public copies of the last parsed distance and bearing; `ClearLaserData` leaves these two
        /// untouched.
        /// </summary>
        public static string _sNemaDistance = "";
        public static string _sNemaBearing = "";
        /// <summary>
        /// Shot values as strings; an empty `_sDistance` means no shot is held. The distance is the
        /// slope distance formatted to two decimals.
        /// </summary>
        static string _sDistance = "";
        static string _sBearing = "";
        static string _sInc = "";
        static string _sBluetoothDevice = "";
        /// <summary>
        /// Set only after a successful connect; `CloseConnection` does nothing while it is false.
        /// </summary>
        static bool _bIsEnabled = false;
        /// <summary>
        /// In mode 1, stops a second form selection from opening for later shots. It is cleared by
        /// each initialise and by each mode-2 shot.
        /// </summary>
        static bool _bIsBusy = false;
        /// <summary>
        /// Set by a mode-3 shot; the next mode-1 initialise consumes it and starts busy, so no form
        /// selection opens.
        /// </summary>
        static bool _bFromMap = false;
        /// <summary>
        /// When true, every parsed shot becomes a node and the mode is ignored.
        /// </summary>
        static bool _BAddingNodes;

        /// <summary>
        /// Also acts as the connected marker: a connection is only attempted while this is null,
        /// and a failed lookup or `CloseConnection` resets it.
        /// </summary>
        static BluetoothAdapter _bluetoothAdapter;
        static BluetoothDevice _bluetoothDevice;
        /// <summary>
        /// `Elapsed` is raised on a thread-pool thread, which is why UI work in the callback goes
        /// through `RunOnUiThread`.
        /// </summary>
        static System.Timers.Timer _myTimer;
        /// <summary>
        /// Cast to `Activity` for UI-thread calls, starting activities and finishing, so callers
        /// must pass an `Activity`.
        /// </summary>
        static Context _Context;
        static MediaPlayer _mediaPlayer;

        /// <summary>
        /// `async void`, so callers cannot await it and the connection completes after it returns.
        /// An empty `MISCPORT` setting disables the laser entirely.
        /// </summary>
        public static async void InitialiseBluetooh(Context context, int iMode)
        {
            _sBluetoothDevice = SelteTia.SelteTia.GetConfigSetting("MISCPORT");

            if(_sBluetoothDevice == "")
            {
                return;
            }

            // Support for the Raptor RD8KM
            if (_sBluetoothDevice == "RD8" && iMode != 2 && !RD8KManager.RD8KManager.Busy)
            {
               // For "RD8" the connection is delegated, except in mode 2, which falls through and
               // is matched against paired names like any other device.
               RD8KManager.RD8KManager.ConnectToBTDevice(context);
               return;
            }

            // While `RD8KManager` is busy, whatever device is configured, it only gets the new
            // context and mode; none of this class's state changes.
            if(RD8KManager.RD8KManager.Busy == true)
            {
                RD8KManager.RD8KManager.SetContext(context);
                RD8KManager.RD8KManager.SetNavMode(iMode);
                return;
            }

            // These resets happen on every call, including when a connection already exists.
            _Context = context;
            _iBluetoothMode = iMode;
            _bIsBusy = false;
            // The beep player is rebuilt for each new context, because it is tied to that context;
            // the previous one is released.
            _mediaPlayer?.Release();
            _mediaPlayer = MediaPlayer.Create(_Context, Resource.Raw.beep);

            // Mode 2 starts a fresh set of shots, so the next shot becomes the first in
            // `LaserData`.
            if (iMode == 2)
                LaserData.ResetShots();

            // Returning to mode 1 after a mode-3 map record starts busy, so the next shot shows
            // only the toast.
            if (iMode == 1 && _bFromMap)
            {
                _bIsBusy = true;
                _bFromMap = false;
            }

            try
            {
                // With a live connection, a repeat call only updates context, mode and beep
                // player.
                if (_bluetoothAdapter == null)
                {
                    _bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

                    if(_bluetoothAdapter == null)
                    {
                        Toast.MakeText(_Context, "Bluetooth is not available", ToastLength.Long).Show();
                        return;
                    }

                    ICollection <BluetoothDevice> pairedDevices = _bluetoothAdapter.BondedDevices;

                    // Matches on a substring of the paired name. If several paired devices match,
                    // the last one wins. If none does, the adapter is dropped so the next call
                    // looks again.
                    _bluetoothDevice = null;
                    foreach (BluetoothDevice device in pairedDevices)
                    {
                        if (device.Name.Contains(_sBluetoothDevice))
                        {
                            _bluetoothDevice = device;
                        }
                    }

                    if (_bluetoothDevice == null)
                    {
                        _bluetoothAdapter = null;
                        Toast.MakeText(_Context, "Failed to connect to laser", ToastLength.Short).Show();
                        return;
                    }

                    // Opens an RFCOMM socket for the standard serial-port service UUID.
                    _bluetoothSocket = _bluetoothDevice.CreateRfcommSocketToServiceRecord(UUID.FromString("00001101-0000-1000-8000-00805F9B34FB"));

                    try
                    {
                        await _bluetoothSocket.ConnectAsync();

                        // A new timer is made per successful connection; `CloseConnection` stops
                        // and disposes it.
                        _myTimer = new System.Timers.Timer();
                        _myTimer.Elapsed += new ElapsedEventHandler(PollLaserEvent);
                        _myTimer.Interval = 1000;
                        _myTimer.Start();

                        _bIsEnabled = true;
                    }
                    catch(Exception ex)
                    {
                        ((Activity)_Context).RunOnUiThread(() => {
                            Toast.MakeText(_Context, "Failed to connect to laser", ToastLength.Short).Show();
                        });

                        System.Console.Write(ex.Message);
                        // `CloseConnection` skips everything while `_bIsEnabled` is false, so it
                        // is raised briefly to force teardown of the socket and adapter reference.
                        _bIsEnabled = true;
                        CloseConnection();
                        _bIsEnabled = false;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.Write(e.Message);
            }
        }

        /// <summary>
        /// True once a `$PLTIT` shot has been parsed since the last `ClearLaserData`.
        /// </summary>
        public static bool IsValidData()
        {
            if (_sDistance != "")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Changes how later shots are dispatched without touching the connection.
        /// </summary>
        public static void SetMode(int iMode)
        {
            _iBluetoothMode = iMode;
        }

        /// <summary>
        /// Returns "" when no shot is held or the distance is zero. Otherwise it projects from
        /// `ptGPS` using the radian angles from `GetLazerData` and returns the point as WKT.
        /// </summary>
        public static string CalcLaserOffSetPosition(PT3D ptGPS)
        {
            double dHa = 0.0;
            double dVa = 0.0;
            double dSd = 0.0;

            double toOrthoHeight;
            double toEasting;
            double toNorthing;

            if (!GetLazerData(ref dHa, ref dVa, ref dSd))
                return "";

            if (dSd == 0)
                return "";

            // Calc Offset point
            KMTMaths.BrgDistCalc3D(ptGPS.x, ptGPS.y, ptGPS.z, dHa, dVa, dSd,
                                   out toEasting, out toNorthing, out toOrthoHeight);

            PT3D ptOffSet = new PT3D(toEasting, toNorthing, toOrthoHeight);

            return ptOffSet.AsWKT();
        }

        /// <summary>
        /// Bearing goes to radians as sent. Inclination becomes 90 minus it, so inc 30 gives 60
        /// degrees (about 1.047 rad) and a level shot gives pi/2. `LaserData` undoes this step.
        /// </summary>
        public static bool GetLazerData(ref double dHa, ref double dVa, ref double dSd)
        {
            if (_sDistance == "")
                return false;

            dHa = KMTMaths.asRads(SelteTia.SelteTia.ToDouble(_sBearing));
            dVa = KMTMaths.asRads(90 - SelteTia.SelteTia.ToDouble(_sInc));
            dSd = SelteTia.SelteTia.ToDouble(_sDistance);
            return true;
        }

        /// <summary>
        /// Clears the raw text and parsed strings, so `IsValidData` and `GetLazerData` report no
        /// shot until the next parse.
        /// </summary>
        public static void ClearLaserData()
        {
            _sLazerData = "";
            _sInc = "";
            _sDistance = "";
            _sBearing = "";
        }

        public static bool IsEnabled()
        {
            return _bIsEnabled;
        }

        public static void SetAddingNodes(bool bAddingNodes)
        {
            _BAddingNodes = bAddingNodes;
        }

        /// <summary>
        /// Each tick reads whatever bytes are waiting, so a sentence split across ticks arrives as
        /// two reads. Exceptions are logged and swallowed, and the timer keeps firing.
        /// </summary>
        public static async void PollLaserEvent(object source, ElapsedEventArgs e)
        {
            byte[] aBuffer = new byte[256];

            try
            {
                if (_bluetoothSocket.InputStream.IsDataAvailable())
                {
                    // At most 256 bytes per tick; anything beyond that is left for the next tick.
                    int iRead = await _bluetoothSocket.InputStream.ReadAsync(aBuffer, 0, aBuffer.Length);
                    _sLazerData = Encoding.Default.GetString(aBuffer, 0, iRead);

                    if (_sLazerData != "")
                    {
                        // Beeps for any non-empty read, before knowing whether it parses.
                        _mediaPlayer.Start();
                        // A read that holds no whole sentence is no shot.
                        if (!ParseBufferData(_sLazerData))
                            return;
                        if (_BAddingNodes)
                        {
                            CalculateNewNode();
                        }
                        else if (_iBluetoothMode == 1)     // We want the values to display
                        {
                            ((Activity)_Context).RunOnUiThread(() => {
                                Toast.MakeText(_Context, "Bearing: " + _sBearing + " Distance: " + _sDistance, ToastLength.Short).Show();
                            });

                            if(!_bIsBusy)
                            {
                                // Request code 1; `AutoLoadForm` false is passed to the form
                                // selection screen.
                                Intent intent = new Intent(_Context, typeof(FormSelectionController));
                                intent.PutExtra("AutoLoadForm", false);
                                ((Activity)_Context).StartActivityForResult(intent, 1);
                                _bIsBusy = true;
                            }
                        }
                        else if(_iBluetoothMode == 2)
                        {
                            _bIsBusy = false;
                            LaserData.HandleNewformBasedLaserEvent(_Context);
                        }
                        else if (_iBluetoothMode == 3)
                        {
                            ((Activity)_Context).RunOnUiThread(() => {
                                Toast.MakeText(_Context, "Bearing: " + _sBearing + " Distance: " + _sDistance, ToastLength.Short).Show();
                            });

                            // Initiated from map
                            _bFromMap = true;

                            // Result extras for the activity that started this one: record one
                            // point (`PenOrRecord` 1). The shot also goes to `LaserData` below.
                            Intent intent = new Intent();
                            intent.PutExtra("bRecord", true);
                            intent.PutExtra("PenOrRecord", 1);   // this is a special case to just record one point
                            ((Activity)_Context).SetResult(Result.Ok, intent);
                            ((Activity)_Context).Finish();
                            LaserData.HandleNewformBasedLaserEvent(_Context);
                        }

                    }
                }
            }
            catch (Exception exception)
            {
                System.Console.WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// The base point is the `Easting`/`Northing` stored in "Location.preferences", with height
        /// 0. No node is raised when there is no usable shot.
        /// </summary>
        private static void CalculateNewNode()
        {
            ISharedPreferences sPreferences = _Context.GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            double dEasting = SelteTia.SelteTia.ToDouble(sPreferences.GetString("Easting", ""));
            double dNorthing = SelteTia.SelteTia.ToDouble(sPreferences.GetString("Northing", ""));

            string wkt = CalcLaserOffSetPosition(new PT3D(dEasting, dNorthing, 0));
            if (wkt == "")
                return;
            
            ((Activity)_Context).RunOnUiThread(() => {
                Toast.MakeText(_Context, "Node Added", ToastLength.Short).Show();
            });

            // The context is passed as sender; the point is rebuilt from the WKT string.
            AddNodeEvent(_Context, new AddNodeArgs(SelteTia.SelteTia.WKTtoPT(wkt)));
        }

        public static string GetFullLaserData()
        {
            return _sLazerData;
        }

        /// <summary>
        /// Only Trimble $PLTIT sentences are understood. Anything else leaves the previous shot
        /// values unchanged and returns false.
        /// </summary>
        private static bool ParseBufferData(string sLazerData)
        {
            double dVa;
            double dSd;

            if (sLazerData.Contains("$PLTIT"))    // Trimble RFinder
            {
                // Fields are taken by position after splitting on commas: 2 horizontal distance, 4
                // bearing, 6 inclination. Fewer than 10 fields is rejected.
                string[] aValues = sLazerData.Split(',');
                if (aValues.Length < 10)
                    return false;

                _sBearing = aValues[4];
                _sInc = aValues[6];
                double dTmp = SelteTia.SelteTia.ToDouble(aValues[2]);        // Horizontal distance
                dVa = KMTMaths.asRads(SelteTia.SelteTia.ToDouble(_sInc));
                // Slope distance is horizontal over cos(inc): horizontal 10 at inc 60 gives 10 /
                // 0.5 = 20.00.
                dSd = dTmp / Math.Cos(dVa);
                _sDistance = dSd.ToString("0.00");

                _sNemaDistance = _sDistance;
                _sNemaBearing = _sBearing;

                // Each accepted raw sentence is also handed to `WriteNEMAFile`.
                SelteTia.SelteTia.WriteNEMAFile(sLazerData);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each step has its own try, so one failure does not skip the rest. Clearing the socket
        /// and adapter makes the next initialise rescan paired devices and reconnect.
        /// </summary>
        public static void CloseConnection()
        {
            if (_bIsEnabled)
            {
                if(_bluetoothSocket.InputStream != null)
                {
                    try
                    {
                        _bluetoothSocket.InputStream.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }

                if (_myTimer != null)
                {
                    try
                    {
                        _myTimer.Stop();
                        _myTimer.Close();
                        _myTimer.Dispose();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }

                if (_bluetoothSocket != null)
                {
                    try
                    {
                        _bluetoothSocket.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    _bluetoothSocket = null;
                }

                if (_bluetoothAdapter != null)
                {
                    try
                    {
                        // With the adapter null, `InitialiseBluetooh` runs its full lookup and
                        // connect again.
                        _bluetoothAdapter = null;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }

                _bIsEnabled = false;
            }            
        }       
    }

    public class MyLaserEventArgs : EventArgs
    {
        public double dHa;
        public double dVa;
        public double dSd;

        public MyLaserEventArgs(double dHa, double dVa, double dSd)
        {
            this.dHa = dHa;
            this.dVa = dVa;
            this.dSd = dSd;
        }
    }

    /// <summary>
    /// Raised by `LaserData`: width, height, fixed horizontal distance, and the height captured at
    /// the third shot.
    /// </summary>
    public class MyLaserCalculatedDataArgs : EventArgs
    {
        public double dWidth;
        public double dHeight;
        public double dHd;
        public double dHTB;

        public MyLaserCalculatedDataArgs(double dWidth, double dHeight, double dHd, double dHTB)
        {
            this.dWidth = dWidth;
            this.dHeight = dHeight;
            this.dHd = dHd;
            this.dHTB = dHTB;
        }
    }

    /// <summary>
    /// Carries the offset point built by `CalculateNewNode` to `AddNodeEvent` subscribers.
    /// </summary>
    public class AddNodeArgs : EventArgs
    {
        public PT3D _node;

        public AddNodeArgs(PT3D node)
        {
            _node = node;
        }
    }

    /// <summary>
    /// Accumulates shots since `ResetShots`. The first shot fixes a horizontal distance and base
    /// bearing; later shots widen the min/max inclination and bearing offset. Width and height are
    /// tangent projections onto a plane at that fixed distance.
    /// </summary>
    public static class LaserData
    {
        public static event EventHandler<MyLaserCalculatedDataArgs> MyLaserCalculatedDataEvent;

        /// <summary>
        /// Counts shots since the last reset; zero means the next shot is treated as the first.
        /// </summary>
        static int _iNumShots = 0;
        // Hold running min and max for all axis and decect door boundaries - say +/- 1m of major axis
        static double _dMinVa = 0.0;
        static double _dMaxVa = 0.0;
        /// <summary>
        /// Horizontal distance of the first shot, used as the plane distance for every later shot.
        /// </summary>
        static double _dFixedHd = 0.0;
        /// <summary>
        /// Bearing offsets from `_dFixedHa` in radians; they start at 0 because the first shot's
        /// offset is 0.
        /// </summary>
        static double _dMinHa = 0.0;
        static double _dMaxHa = 0.0;
        static double _dFixedHa = 0.0;
        /// <summary>
        /// Height recorded at the third shot; kept until `ResetShots`.
        /// </summary>
        static double _dBTD = 0.0;

        public static void HandleNewformBasedLaserEvent(Context context)
        {
            double dHa = 0.0;
            double dVa = 0.0;      // This is our inc
            double dSd = 0.0;

            double dFinalHeight = 0.0;
            double dFinalWidth = 0;

            if (!Bluetooth_Connector.GetLazerData(ref dHa, ref dVa, ref dSd))
                return;

            // RFinder returns slope Distance and Incline, we want to make the Inc relative to Orhonormal
            dVa = Math.PI / 2 - dVa;    // Radians

            // At this point `dVa` is the inclination in radians again: inc 30 became pi/3 in
            // `GetLazerData`, and pi/2 minus pi/3 gives pi/6.
            if (_iNumShots == 0)    // First shot
            {
                // A zero-distance first shot leaves the count at 0, so the next shot is tried as
                // the first.
                if (dSd == 0.0)     // bad read from the laser no change in values
                    return;

                // Slope 20 at inc 60 degrees gives a fixed horizontal distance of 20 x 0.5 = 10.
                _dFixedHd = dSd * Math.Cos(dVa);
                _dMinVa = dVa;
                _dMaxVa = dVa;
                _dFixedHa = dHa;      // Take 1st bearing as base bearing
                _dMinHa = 0.0;
                _dMaxHa = 0.0;
                _iNumShots++;
            }
            else
            {
                // The first shot reports width and height 0, since both finals stay at their
                // initial values.
                _iNumShots++;

                // Wraps the offset into -pi..pi. Base 350 degrees (6.109) and new 10 degrees
                // (0.175) differ by -5.934, which is below -pi, so it becomes 0.349 (+20 degrees).
                double dBrgOffset = dHa - _dFixedHa;
                if (dBrgOffset > Math.PI)
                    dBrgOffset = dBrgOffset - 2 * Math.PI;
                if (dBrgOffset < -Math.PI)
                    dBrgOffset = 2 * Math.PI + dBrgOffset;

                if (dVa < _dMinVa)
                    _dMinVa = dVa;
                if (dVa > _dMaxVa)
                    _dMaxVa = dVa;
                if (dBrgOffset < _dMinHa)
                    _dMinHa = dBrgOffset;
                if (dBrgOffset > _dMaxHa)
                    _dMaxHa = dBrgOffset;

                // Hd 10, min inc -10 degrees (tan -0.176) and max 20 degrees (tan 0.364) give
                // -1.76 and 3.64, so height is 5.40.
                double dMinY = Math.Tan(_dMinVa) * _dFixedHd;
                double dMaxY = Math.Tan(_dMaxVa) * _dFixedHd;
                dFinalHeight = dMaxY - dMinY;

                double dMinX = Math.Tan(_dMinHa) * _dFixedHd;
                double dMaxX = Math.Tan(_dMaxHa) * _dFixedHd;
                dFinalWidth = dMaxX - dMinX;
            }

            // The third shot's height is reported as the fourth value in this and every later
            // event until `ResetShots`.
            if (_iNumShots == 3)
                _dBTD = dFinalHeight;

            // Raised on the UI thread, so the context must be an `Activity`. Nothing is raised
            // when there are no subscribers.
            if (MyLaserCalculatedDataEvent != null)
            {
                ((Activity)context).RunOnUiThread(() => {
                    MyLaserCalculatedDataEvent(null, new MyLaserCalculatedDataArgs(dFinalWidth, dFinalHeight, _dFixedHd, _dBTD));
                });
            }
        }

        /// <summary>
        /// The min/max values need no reset, because the next first shot overwrites them.
        /// </summary>
        public static void ResetShots()
        {
            _iNumShots = 0;
            _dBTD = 0.0;
        }

    }
}
