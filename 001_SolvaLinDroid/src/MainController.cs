using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using SolvaLin.Droid.Class;

namespace SolvaLin.Droid
{
    /// <summary>
    /// The home screen after login: it shows the current job and the GPS state, and speaks the
    /// greeting that the login screen hands it.
    /// </summary>
    [Activity(Label = "SolvaLin")]
    public class MainController : Activity, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        TextToSpeechImplementation _speech = new TextToSpeechImplementation();
        TextView _txtCurrentJob;
        TextView _txtGpsState;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.MainController);
            _txtCurrentJob = FindViewById<TextView>(Resource.Id.txtCurrentJob);
            _txtGpsState = FindViewById<TextView>(Resource.Id.txtGpsState);
            FindViewById<Button>(Resource.Id.btnRecord).Click += delegate
            {
                StartActivityForResult(typeof(FormSelectionController), 1);
            };

            string sSpeechVer = Intent.GetStringExtra("SpeechVer");
            if (!string.IsNullOrEmpty(sSpeechVer))
            {
                _speech.Speak(sSpeechVer, this);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            ISharedPreferences prefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            prefs.RegisterOnSharedPreferenceChangeListener(this);
            string sJob = GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
            _txtCurrentJob.Text = "Job: " + (sJob == "" ? "none" : sJob);
            ShowGpsState(prefs);
        }

        protected override void OnPause()
        {
            base.OnPause();
            GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            if (key == "GPSTime")
            {
                ShowGpsState(sharedPreferences);
            }
        }

        void ShowGpsState(ISharedPreferences prefs)
        {
            if (prefs.GetString("GPSTime", "") == "")
            {
                _txtGpsState.Text = "GPS: no fix";
                return;
            }
            _txtGpsState.Text = string.Format("GPS {0}: Lat {1} Lon {2} Alt {3} Acc {4}m E {5} N {6}",
                prefs.GetString("GPSTime", ""), prefs.GetString("Latitude", ""), prefs.GetString("Longitude", ""),
                prefs.GetString("Altitude", ""), prefs.GetString("Accuracy", ""), prefs.GetString("Easting", ""), prefs.GetString("Northing", ""));
        }
    }
}
