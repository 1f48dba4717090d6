/*
 * Home screen that wires the record, map, settings, sync and jobs buttons. Record and map are
 * opened with StartActivityForResult, and OnActivityResult turns what they return into a
 * DataEntryController launch. _bRecordFromMap remembers that the map started a record, across the
 * extra trip through the form chooser. The GPS line follows Location.preferences only between
 * OnResume and OnPause. Sync does its SFTP work on a worker thread and reports the counts in a
 * toast.
 */
using System;
using System.IO;
using System.Threading.Tasks;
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
        /// <summary>
        /// Request codes that tell OnActivityResult which screen returned, the form chooser or the
        /// map.
        /// </summary>
        const int RECORD = 1;
        const int MAP = 2;
        TextToSpeechImplementation _speech = new TextToSpeechImplementation();
        /// <summary>
        /// Set when the map's Record came back without a form, so the chooser's later RECORD result
        /// is still treated as a record started from the map; the plain Record button clears it.
        /// </summary>
        bool _bRecordFromMap;
        TextView _txtCurrentJob;
        TextView _txtGpsState;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.MainController);
            _txtCurrentJob = FindViewById<TextView>(Resource.Id.txtCurrentJob);
            _txtGpsState = FindViewById<TextView>(Resource.Id.txtGpsState);
            LocationServiceHandler.StartLocationService();
            FindViewById<Button>(Resource.Id.btnMap).Click += delegate { OpenMap(); };
            FindViewById<Button>(Resource.Id.btnRecord).Click += delegate
            {
                _bRecordFromMap = false;
                StartActivityForResult(typeof(FormSelectionController), RECORD);
            };
            FindViewById<Button>(Resource.Id.btnSettings).Click += delegate
            {
                Intent settings = new Intent(this, typeof(DataEntryController));
                settings.PutExtra("IsSetting", 1);
                settings.PutExtra("FormName", "settingsa");
                StartActivity(settings);
            };
            FindViewById<Button>(Resource.Id.btnSync).Click += BtnSync_Click;
            FindViewById<Button>(Resource.Id.btnJobs).Click += delegate
            {
                StartActivity(typeof(JobManagerController));
            };

            // With IsMap the map opens as soon as the home screen starts.
            if (Intent.GetBooleanExtra("IsMap", false))
            {
                OpenMap();
            }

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
            // The listener only fires on later changes, so ShowGpsState also runs here to show the
            // fix already stored; OnPause unregisters it, so updates reach the screen only while
            // it is showing.
            prefs.RegisterOnSharedPreferenceChangeListener(this);
            string sJob = GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
            _txtCurrentJob.Text = "Job: " + (sJob == "" ? "none" : sJob);
            ShowGpsState(prefs);
            // A laser or RD8K named by MISCPORT: a shot asks for the form (mode 1). Each return here
            // takes the link back, so the next shot asks again.
            if (SelteTia.SelteTia.GetConfigSetting("MISCPORT") != "")
            {
                Bluetooth_Connector.InitialiseBluetooh(this, 1);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
        }

        void OpenMap()
        {
            Intent map = new Intent(this, typeof(MapControllerV2));
            map.PutExtra("MapType", 0);
            StartActivityForResult(map, MAP);
        }

        /// <summary>
        /// A chosen form opens the form screen; the map's Record asks for the form first, and its
        /// pen edit opens the selected feature's form with its line from the job file.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // A cancelled screen, or one that returns no data, leaves the home screen as it is.
            if (resultCode != Result.Ok || data == null)
            {
                return;
            }
            Intent form = new Intent(this, typeof(DataEntryController));
            // Pen edit is checked before FormName and regardless of requestCode, so a map edit
            // always reopens the existing feature, with the data read for its Foid from the
            // current job.
            if (data.GetBooleanExtra("bPenEdit", false))
            {
                string sJob = GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
                form.PutExtra("FormName", data.GetStringExtra("Class"));
                form.PutExtra("bPenEdit", true);
                form.PutExtra("Foid", data.GetStringExtra("Foid"));
                form.PutExtra("ExistingData", SelteTia.SelteTia.ReturnExisitingData(data.GetStringExtra("Foid"), sJob));
                StartActivity(form);
                return;
            }
            string sFormName = data.GetStringExtra("FormName") ?? "";
            // A map result without a form name is the map's Record, so the form chooser opens next
            // and the flag marks the record as coming from the map.
            if (requestCode == MAP && sFormName == "")
            {
                _bRecordFromMap = true;
                StartActivityForResult(typeof(FormSelectionController), RECORD);
                return;
            }
            if (sFormName == "")
            {
                return;
            }
            form.PutExtra("FormName", sFormName);
            // True for a form returned directly by the map, or one chosen after the map's Record;
            // e.g. map Record, then the chooser returns "X" with RECORD, _bRecordFromMap is true,
            // so RecordNewMap is true.
            form.PutExtra("RecordNewMap", requestCode == MAP || _bRecordFromMap);
            StartActivity(form);
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            // Only GPSTime triggers a refresh, giving one repaint per fix instead of one for every
            // key that GpsService writes.
            if (key == "GPSTime")
            {
                ShowGpsState(sharedPreferences);
            }
        }

        /// <summary>
        /// Sends the Outbox to the office, with the job file of each finished job, then fetches the
        /// company's forms and the user's jobs, which become jobs on the phone. The
        /// SFTP calls block, so they run off the UI thread; SFTPContoller shows its own connect errors.
        /// </summary>
        async void BtnSync_Click(object sender, EventArgs e)
        {
            SFTPContoller sftp = new SFTPContoller();
            string sCompany = "K-" + SelteTia.SelteTia.GetConfigSetting("COMPANY");
            string sUser = SelteTia.SelteTia.GetConfigSetting("USERNAME");
            // The counts are filled in by the worker lambda and read on the UI thread after the
            // await.
            int iSentJobs = 0, iSentPhotos = 0, iForms = 0, iJobs = 0;
            try
            {
                bool bSynced = await Task.Run(() =>
                {
                    // False skips the toast; no other step returns false.
                    if (!sftp.Connect(sCompany))
                    {
                        return false;
                    }
                    try
                    {
                        // A finished job's marker in the Outbox takes the job file with it.
                        foreach (string sMarker in Directory.GetFiles(SelteTia.SelteTia.GetOutBoxFolder(), "*.MRK"))
                        {
                            // Example: Outbox/J12.MRK names job J12, so MobileData/J12/J12.JFL is
                            // copied to Outbox/J12.JFL, overwriting an older copy so the latest
                            // file is sent.
                            string sJob = Path.GetFileNameWithoutExtension(sMarker);
                            string sJobFile = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL";
                            if (File.Exists(sJobFile))
                            {
                                File.Copy(sJobFile, Path.ChangeExtension(sMarker, ".JFL"), true);
                            }
                        }
                        // The copies are made first so they go out with this send; the fetched job
                        // files are moved only after RetrieveJobs has put them in the cache.
                        sftp.SendJobs(out iSentJobs, out iSentPhotos);
                        sftp.RetrieveFormsFolder(out iForms);
                        sftp.RetrieveJobs(sUser, out iJobs);
                        // Each fetched job file becomes a job, where every screen reads it.
                        foreach (string sFetched in Directory.GetFiles(SelteTia.SelteTia.GetCacheFolder(false), "*.JFL"))
                        {
                            // Example: cache J7.JFL moves to MobileData/J7/J7.JFL; the overwrite
                            // replaces the phone's job file of the same name.
                            string sJobFolder = SelteTia.SelteTia.GetMobileDataFolder() + "/" + Path.GetFileNameWithoutExtension(sFetched);
                            Directory.CreateDirectory(sJobFolder);
                            File.Move(sFetched, sJobFolder + "/" + Path.GetFileName(sFetched), true);
                        }
                    }
                    finally
                    {
                        // The connection is closed even when a step throws; the exception then
                        // leaves Task.Run and is rethrown by the await into the catch below.
                        sftp.Disconect();
                    }
                    return true;
                });
                if (bSynced)
                {
                    Toast.MakeText(this, string.Format("Sent {0} jobs and {1} photos, received {2} forms and {3} jobs", iSentJobs, iSentPhotos, iForms, iJobs), ToastLength.Long).Show();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("Sync failed", ex, this);
            }
        }

        void ShowGpsState(ISharedPreferences prefs)
        {
            // GPSTime stays empty until GpsService stores its first fix.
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
