using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Starts the GPS service for LoadingController and MainController, unless an external GNSS
    /// driver is chosen or GPS is turned off.
    /// </summary>
    public static class LocationServiceHandler
    {
        public static void StartLocationService()
        {
            if (SelteTia.SelteTia.GetConfigSetting("GPSDRIVER") == "TrimbleSDK" || SelteTia.SelteTia.GetConfigSetting("GPSACTIVE") == "No")
            {
                return;
            }
            Context context = Application.Context;
            context.StartService(new Intent(context, typeof(GpsService)));
        }
    }

    /// <summary>
    /// Listens to the device's GPS provider and keeps the latest fix, with its grid position, in
    /// Location.preferences, where the screens read it. GPSTime is the key they listen for.
    /// </summary>
    [Service]
    public class GpsService : Service, ILocationListener
    {
        LocationManager _locationManager;

        public override void OnCreate()
        {
            base.OnCreate();
            _locationManager = (LocationManager)GetSystemService(LocationService);
            _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 1000, 0, this);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public override void OnDestroy()
        {
            _locationManager.RemoveUpdates(this);
            base.OnDestroy();
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public void OnLocationChanged(Location location)
        {
            ISharedPreferencesEditor editor = GetSharedPreferences("Location.preferences", FileCreationMode.Private).Edit();
            editor.PutString("Latitude", location.Latitude.ToString("0.0000000"));
            editor.PutString("Longitude", location.Longitude.ToString("0.0000000"));
            editor.PutString("Altitude", location.Altitude.ToString("0.000"));
            editor.PutString("Accuracy", location.Accuracy.ToString("0.0"));
            // The grid position in the PROJECTION setting's coordinate system.
            double dEasting, dNorthing, dLevel;
            SelteTia.UKCoordSys cs = new SelteTia.UKCoordSys();
            cs.SetCoordSystem(SelteTia.SelteTia.GetConfigSetting("PROJECTION"), SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");
            cs.LatLngAltToENZ(location.Latitude, location.Longitude, location.Altitude, out dEasting, out dNorthing, out dLevel);
            editor.PutString("Easting", dEasting.ToString("0.000"));
            editor.PutString("Northing", dNorthing.ToString("0.000"));
            editor.PutString("Level", dLevel.ToString("0.000"));
            editor.PutString("EngineType", "GPS");
            // PositionCount is the number of missed fixes; the screens treat 10 or less as a live fix.
            editor.PutInt("PositionCount", 0);
            editor.PutString("GPSTime", DateTimeOffset.FromUnixTimeMilliseconds(location.Time).LocalDateTime.ToString("HH:mm:ss"));
            editor.Commit();
        }

        public void OnProviderDisabled(string provider) { }

        public void OnProviderEnabled(string provider) { }

        public void OnStatusChanged(string provider, Availability status, Bundle extras) { }
    }
}
