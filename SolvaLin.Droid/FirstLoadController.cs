/*
 * Runs the first-run registration screen. On creation it copies bundled .txt, .JSN and .TRN assets
 * into folders supplied by SelteTia, wires the form, and fills in defaults, including a random
 * six-character device ID. The user either picks a company from the spinner or chooses
 * "OtherExistingAccount" and types a name. The login button checks the terms box and the required
 * fields, then SetSettingData stores the settings, writes emailto.txt, sets the "IsRegisterd"
 * preference and starts MainController. Asset install runs before any field is set, so the
 * map-file choice uses whatever PROJECTION the config already holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Net;
using SelteTia;

namespace SolvaLin.Droid
{
    [Activity]
    public class FirstLoadController : Activity
    {
        /// <summary>
        /// Hidden at start and only shown once "OtherExistingAccount" is chosen in the spinner.
        /// </summary>
        private EditText txtCompanyName;
        private EditText txtUsername;
        private EditText txtDeviceID;
        private EditText txtEmailTo;
        /// <summary>
        /// Its Visibility also acts as the mode flag: Gone means the company name is typed rather
        /// than picked.
        /// </summary>
        private Spinner companySpinner;
        private Button btnLogin;
        private CheckBox cbTermaAndC;
        private TextView txtTaC;
        private TextView txtReadMe;
        private AssetManager assets;
        /// <summary>
        /// Text of the last selected spinner item, set by CoordSpinner_ItemSelected; null until a
        /// selection event has been raised.
        /// </summary>
        string _sSpinnerSelection;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView (Resource.Layout.FirstLoadcontroller);

            // Create your application here
            assets = this.Assets;
            // Runs before any view is looked up, so an exception while reading assets stops the
            // activity before the form is wired.
            this.InstallAssetFiles(assets);

            txtCompanyName = FindViewById<EditText>(Resource.Id.txtCompName);
            txtCompanyName.Visibility = ViewStates.Gone;
            txtUsername = FindViewById<EditText>(Resource.Id.txtUsername);
            txtDeviceID = FindViewById<EditText>(Resource.Id.txtDeviceID);
            txtEmailTo = FindViewById<EditText>(Resource.Id.txtEmailTo);
            companySpinner = FindViewById<Spinner>(Resource.Id.companySpinner);

            companySpinner.Visibility = ViewStates.Visible;
            btnLogin = FindViewById<Button>(Resource.Id.btnLogin);
            cbTermaAndC = FindViewById<CheckBox>(Resource.Id.cbTermsAndC);
            txtTaC = FindViewById<TextView>(Resource.Id.txtTandC);
            txtReadMe = FindViewById<TextView>(Resource.Id.txtReadMe);
           
            //add event handeler to spinner
            this.companySpinner.ItemSelected +=
        new EventHandler<AdapterView.ItemSelectedEventArgs>(this.CoordSpinner_ItemSelected);

            this.btnLogin.Click += this.BtnLogin_Click;
            this.txtReadMe.Click += this.TxtReadMe_Click;
            this.txtTaC.Click += this.TxtTaC_Click;
            // Called after the handlers are attached, so a selection event raised for the preset
            // default position reaches CoordSpinner_ItemSelected.
            this.SetDefaults();
        }

        /// <summary>
        /// Closes every activity in this task and then ends the process with code 0, so Back never
        /// leads to an earlier screen.
        /// </summary>
        public override void OnBackPressed()
        {
            FinishAffinity();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Checks run in a fixed order: terms box first, then email, device and user name, then the
        /// typed company name only in manual mode. Fields are compared with "" only, so text made
        /// only of spaces passes. The spinner placeholder is checked later, inside SetSettingData.
        /// </summary>
        private void BtnLogin_Click(object sender, EventArgs e)
        {
            if (cbTermaAndC.Checked)
            {
                if (txtEmailTo.Text == "" || txtDeviceID.Text == "" || txtUsername.Text == "")
                {
                    DisplayVilidationMessage("All fields must be filled out before advancing");
                    return;
                }
               if (companySpinner.Visibility == ViewStates.Gone)
                {
                    if (txtCompanyName.Text == "")
                    {
                        DisplayVilidationMessage("All fields must be filled out before advancing");
                        return;
                    }
                    this.SetSettingData();
                }
                else
                {
                    this.SetSettingData();
                }
            }
            else
            {
                DisplayVilidationMessage("Please accept our terms and conditions");
            }
        }

        /// <summary>
        /// Tapping the terms label flips the checkbox. The second test only runs when the first did
        /// not return, so each tap changes the state exactly once.
        /// </summary>
        private void TxtTaC_Click(object sender, EventArgs e)
        {
            if (!cbTermaAndC.Checked)
            {
                cbTermaAndC.Checked = true;
                return;
            }

            if (cbTermaAndC.Checked)
            {
                cbTermaAndC.Checked = false;
                return;
            }

        }

        /// <summary>
        /// Opens the terms page in whichever app handles a view intent for that address; the
        /// checkbox is not changed.
        /// </summary>
        private void TxtReadMe_Click(object sender, EventArgs e)
        {
            Android.Net.Uri uri = null;
            uri = Android.Net.Uri.Parse("http://m.vendor.example/android/tandc.html");
            Intent intent = new Intent(Intent.ActionView, uri);
            StartActivity(intent);
        }

        /// <summary>
        /// Manual mode stores the typed company with its trailing spaces removed and projection
        /// UKOSTN. Spinner mode maps "Trial-UK" to UKOSTN and "Trial-Ireland" to ITM. The
        /// placeholder returns before anything is saved. A null or unmatched selection sets neither
        /// key and carries on.
        /// </summary>
        private void SetSettingData()
        {
            if (companySpinner.Visibility == ViewStates.Gone)
            {
                SelteTia.SelteTia.SetConfigSetting("COMPANY", txtCompanyName.Text.TrimEnd());
                SelteTia.SelteTia.SetConfigSetting("PROJECTION", "UKOSTN"); //Default
            }
            else
            {
                if (_sSpinnerSelection == "Please select a company")
                {
                    DisplayVilidationMessage("Please select a company name");
                    return;
                }else{
                    switch (_sSpinnerSelection) { 
                        case "Trial-UK":
                            SelteTia.SelteTia.SetConfigSetting("COMPANY", "Trial-UK");
                            SelteTia.SelteTia.SetConfigSetting("PROJECTION", "UKOSTN");
                            break;
                        case "Trial-Ireland":
                            SelteTia.SelteTia.SetConfigSetting("COMPANY", "Trial-Ireland"); 
                            SelteTia.SelteTia.SetConfigSetting("PROJECTION", "ITM");
                            break;
                    }
                }
            }
            // Only trailing whitespace is trimmed; leading spaces are kept.
            SelteTia.SelteTia.SetConfigSetting("USERNAME", txtUsername.Text.TrimEnd());
            SelteTia.SelteTia.SetConfigSetting("DEVICE", txtDeviceID.Text.TrimEnd());
            // The email text is written as typed, without trimming, into the cache folder for the
            // current job cache setting. Any earlier emailto.txt is replaced.
            System.IO.File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/emailto.txt", txtEmailTo.Text);

            // Mode 0 is a private preferences file. Commit writes synchronously, so the
            // "IsRegisterd" flag is saved before MainController starts.
            var prefs = GetSharedPreferences("Register.preferences", 0);
            var prefEditiors = prefs.Edit();
            prefEditiors.PutBoolean("IsRegisterd", true);
            prefEditiors.Commit();
            this.StartActivity(typeof(MainController));
            // Finishing here keeps this screen out of the back stack behind MainController.
            Finish();
        }

        /// <summary>
        /// Only top-level asset names ending in .txt, .JSN or .TRN are handled, and the match is
        /// case-sensitive. The name is split on '.' and split[1] is used as the extension. For
        /// example, "MapManagerITM.txt" gives ["MapManagerITM","txt"], but "a.b.txt" gives split[1]
        /// "b", which matches no case, so nothing is written.
        /// </summary>
        private void InstallAssetFiles(AssetManager assets)
        {
            string[] allfiles = Android.App.Application.Context.Assets.List("");
            byte[] content = null;
            for(int i = 0; i < allfiles.Count(); i++)
            {
                if(allfiles[i].EndsWith(".txt") || allfiles[i].EndsWith(".JSN") || allfiles[i].EndsWith(".TRN"))
                {
                    using(StreamReader sr = new StreamReader(assets.Open(allfiles[i])))
                    {
                        string[] split = allfiles[i].Split(new Char[]{'.'});
                        
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            // The whole asset is read into bytes, and those bytes are written to
                            // disk unchanged.
                            sr.BaseStream.CopyTo(ms);
                            content = ms.ToArray();
                        }
                        string fileContent = System.Text.Encoding.UTF8.GetString(content);
                        var proj = SelteTia.SelteTia.GetConfigSetting("PROJECTION");
                        switch (split[1])
                        {
                            case "txt":
                                {
                                    string sFileName;
                                    // Both map assets go to the same MapManager.txt target. Each
                                    // is written only when PROJECTION matches it and no file
                                    // exists yet, so the first one installed is kept on later
                                    // runs.
                                    if (split[0] == "MapManagerITM")
                                    {
                                        if (SelteTia.SelteTia.GetConfigSetting("PROJECTION") == "ITM") //Ensure dont overwrite any mapfile and only write where applicable
                                        {
                                            sFileName = SelteTia.SelteTia.GetKMTFolder() + "/" + "MapManager" + "." + split[1];
                                            if (!System.IO.File.Exists(sFileName))
                                            {
                                                System.IO.File.WriteAllBytes(sFileName, content);
                                            }
                                        }
                                    }
                                    else if (split[0] == "MapManager")
                                    {
                                        if (SelteTia.SelteTia.GetConfigSetting("PROJECTION") == "UKOSTN") //Ensure dont overwrite any mapfile and only write where applicable
                                        {
                                            sFileName = SelteTia.SelteTia.GetKMTFolder() + "/" + split[0] + "." + split[1];
                                            if (!System.IO.File.Exists(sFileName))
                                            {
                                                System.IO.File.WriteAllBytes(sFileName, content);
                                            }
                                        }
                                    }
                                    else if(split[0] == "K-Config")
                                    {
                                        sFileName = SelteTia.SelteTia.GetKMTFolder() + "/" + split[0] + "." + split[1];
                                        System.IO.File.WriteAllBytes(sFileName, content);
                                    } 
                                    else
                                    {
                                        // Any other .txt file is copied once and then left alone.
                                        sFileName = SelteTia.SelteTia.GetKMTFolder() + "/" + split[0] + "." + split[1];
                                        if(!System.IO.File.Exists(sFileName))
                                        {
                                            System.IO.File.WriteAllBytes(sFileName, content);
                                        }
                                    }                               
                                }
                                break;
                            case "JSN":
                                {
                                    // Form definitions go to the forms folder and are never
                                    // overwritten once present.
                                    string sFileName = SelteTia.SelteTia.GetFormsFolder() + "/" + split[0] + "." + split[1];
                                    if(!System.IO.File.Exists(sFileName))
                                    {
                                        System.IO.File.WriteAllBytes(sFileName, content);
                                    }
                                }
                                break;
                            case "TRN":
                                {
                                    // .TRN files go to the resources folder, also copied only when
                                    // missing.
                                    string sFileName = SelteTia.SelteTia.GetResourcesFolder() + "/" + split[0] + "." + split[1];
                                    if(!System.IO.File.Exists(sFileName))
                                    {
                                        System.IO.File.WriteAllBytes(sFileName,content);
                                    }
                                }
                                break;
                                        
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The message is shown as the dialog title, with a single button that just closes it.
        /// Wrapping Show in RunOnUiThread lets this be called from a background thread; on the UI
        /// thread it runs at once.
        /// </summary>
        private void DisplayVilidationMessage(string sMessage)
        {
            var alert = new AlertDialog.Builder(this);
            alert.SetPositiveButton("Okay", (senderAlert, args) =>
            {
                return;
            });
            //run the alert in UI thread to display in the screen
            alert.SetTitle(sMessage);
            RunOnUiThread(() =>
            {
                alert.Show();
            });
        }

        private void CoordSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            Spinner spinner = (Spinner)sender;
            companySpinner.SetSelection(e.Position);
            // The item is turned into a string through Format, so a null item gives an empty
            // string.
            _sSpinnerSelection = string.Format("{0}", spinner.GetItemAtPosition(e.Position));
            // Switching to typed entry is one-way: nothing here makes the spinner visible again or
            // hides the text box.
            if(_sSpinnerSelection == "OtherExistingAccount")
            {
                companySpinner.Visibility = ViewStates.Gone;
                txtCompanyName.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Item order matters: SetSelection(3) below relies on the placeholder being the fourth
        /// entry, and SetSettingData compares against these exact strings.
        /// </summary>
        private void SetDefaults()
        {
            //Populating the spinner for single 
            var items = new string[]
           {
                "Trial-UK", "Trial-Ireland", "OtherExistingAccount", "Please select a company"
           };
            var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerDropDownItem, items);
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            companySpinner.Adapter = adapter;
            companySpinner.SetSelection(3);//Default please select, "Hardcoded number because of spinner formatting however this noted"
            //End Populating the spinner for single 

           //Clear all the field for fresh input
            this.txtCompanyName.Text = "";
            this.txtUsername.Text = "";
            // The device ID is pre-filled with six random characters from SelteTia, so that field
            // is never empty unless the user clears it.
            this.txtDeviceID.Text = SelteTia.SelteTia.RandomString(6);
            this.txtEmailTo.Text = "";
            // This clears the checkbox's label text, not its checked state.
            this.cbTermaAndC.Text = "";
        }
           
    }
}
