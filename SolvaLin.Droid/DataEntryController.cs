using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Provider;
using Object = Java.Lang.Object;
using Path = System.IO.Path;
using System.Linq;
using SolvaLin.Droid.Class;
using System.Timers;
using Android.Media;
using System.Threading.Tasks;
using ZXing;
using ZXing.Mobile;
using SelteTia;
using Android.Runtime;
using Android.InputMethodServices;

namespace SolvaLin.Droid
{
    [Activity(Label = "")]
    public class DataEntryController : Activity, ISharedPreferencesOnSharedPreferenceChangeListener, View.IOnTouchListener, IDialogInterfaceOnDismissListener
    {
        List<FormEntryDef> _expandableTableItems = new List<FormEntryDef>();       
        ExpandableListView _expandableListView;
        ExpandableDataAdapter _expandableAdapter;

        private const int DEFAULT = 0;
        private const int SETTINGS = 1;
        private const int NEW_JOB = 2;
        
        List <string> _fieldDefinitions;
        string _sCellDataReturned;
        string _sGuid;
        int _iViewCount;
        int _iSelectedIndex;
        string _sFormName;
        string _sJobName;
        string _sExistingData;
        string _sCurrentJob;
        bool _bIsRecordNewMap;
        bool _bGoToChild;
        int _iFormType;
        int _iUpdateCell;
        bool _bEndOfForm;
        bool _bGeomValidate;
        bool bSpikeIntergration;
        bool _bAutoAdvanceOn;
        bool _bAutoAdvanceNow;
        bool _bUsingParentGeom;
        bool _bOtherSelected;
        bool _bIsOther;
        bool _bForcePenEntry;
        bool _bEntryComplete;

        int _iRuningSideA = 1;
        int _iRunningSideB = 1;

        string _sSegmentationData = "";

        Android.App.ProgressDialog _progressDialog;

        //Average GEOM vars
        int _iAverageCount;
        double _iAverageTol;
        List<PT3D> averagePoints;
        int _iAverageInc;
        View _customPopView;
        AlertDialog averageAlert;
        string _sNewJsonLine = "";
        string _sFeatureStyling = "";
        string _sFeaturePreview = "";
        string _sFeatureType = "";
        string _sNewGeom = "";

        string _sFilter = "";
        int _iStartChainage;
        string _sRunningSideStyle = "";

        bool _bTrimming;

        string[] _ChildForms;
        string _sChildForm = "";
        string _defectTempGeom = "";

        ISharedPreferences _jobPref;
        string _sFormPath = "";
        string _sILUField = "";
        string _sAveragePoint = "";
        bool _bAverageFinish = true;

        List<string> ManitoryFields = new List<string>();
        
        ImageButton saveButton;

        bool _bNASelected;

        int _iPhotoNumber = 1;

        bool _addTally;

        bool _bEditGeom;

        bool _overrideReadOnly;

        List<string> sExtraCommentFields = new List<string>();


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            /*
             * Orientation is same as starting page, could be a preference setting
            */     

            RequestedOrientation = SelteTia.SelteTia.GetScreenOrientation(this);

            ISharedPreferences chainagePrefs = GetSharedPreferences("Chainage.preferences", FileCreationMode.Private);
            _iStartChainage = SelteTia.SelteTia.ToInt(chainagePrefs.GetString("StartChainaige", "0"));

            _iFormType = Intent.Extras.GetInt("IsSetting", DEFAULT);
            _ChildForms = Intent.Extras.GetStringArray("ChildForms");

            if (_ChildForms != null)
            {
                _bGoToChild = true;
            }
            CheckForAverage();
        }

        void CheckForAverage()
        {
            bool bPenEdit;
            bool bListEdit;

            bool bPopup = true;

            bPenEdit = Intent.Extras.GetBoolean("bPenEdit", false);
            bListEdit = Intent.Extras.GetBoolean("bListEdit", false);

            _bEditGeom = bPenEdit;

            bool digitiser = Intent.Extras.GetBoolean("bDigitiser", false);

            if (_iFormType == DEFAULT)
            {
                bool bLinearFeature = CheckIfLinearFeature();

                _iAverageCount = SelteTia.SelteTia.ToInt(SelteTia.SelteTia.GetConfigSetting("CAPTURECOUNT"));
                _iAverageTol = SelteTia.SelteTia.ToDouble(SelteTia.SelteTia.GetConfigSetting("CAPTURETOL"));
                

                //if editing and not in edit mode or vica versa
                if( (bPenEdit && bListEdit == false)| (bPenEdit == false && bListEdit))
                {
                    bPopup = false;
                }else if(bPenEdit && digitiser)
                {
                    bPopup = true;
                }

                if (bPopup)
                {
                    if (_iAverageCount > 1 && bLinearFeature == false)
                    {
                        _customPopView = LayoutInflater.Inflate(Resource.Layout.AverageCapture, null);
                        AlertDialog.Builder alert = new AlertDialog.Builder(this);
                        alert.SetOnDismissListener(this);
                        alert.SetView(_customPopView);

                        averageAlert = alert.Create();

                        RunOnUiThread(() =>
                        {
                            averageAlert.Show();
                        });

                        Button cancelButton = _customPopView.FindViewById<Button>(Resource.Id.CancelAvgButton);
                        //OK
                        cancelButton.Click += delegate {
                            averageAlert.Cancel();
                            alert.Dispose();                            
                            Finish();
                            LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;
                            GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
                        };
                        _customPopView.FindViewById<TextView>(Resource.Id.TextView_Instructions).Text = "Averaging. Remain Stationary";
                        _customPopView.FindViewById<TextView>(Resource.Id.TextView_AvgMessage).Text = _iAverageInc.ToString() + " / " + _iAverageCount.ToString() +
                                                                   System.Environment.NewLine + "Tolerance: " + SelteTia.SelteTia.NiceDistance(_iAverageTol) +
                                                                   System.Environment.NewLine + "Current accuracy:  No Fix" +
                                                                   System.Environment.NewLine + "Current Spread: 0";

                        averagePoints = new List<PT3D>();

                        GetSharedPreferences("Location.preferences", FileCreationMode.Private).RegisterOnSharedPreferenceChangeListener(this);
                    }

                    else
                    {
                        InitaliseStartUp(bPenEdit, bListEdit);
                    }
                    
                }
                else
                {
                    InitaliseStartUp(bPenEdit, bListEdit);
                }
            }  
            else
            {
                InitaliseStartUp(bPenEdit, bListEdit);
            }
        }

        public void OnDismiss(IDialogInterface arg0)
        {
            if (averageAlert != null)
            {
                averageAlert.Cancel();
                _customPopView.Dispose();
                GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);

                if (_bAverageFinish)
                {
                    Finish();
                }
            }

            RunOnUiThread(() =>
            {
                if(saveButton != null)
                {
                    saveButton.Enabled = true;
                }             

            });
        }

        bool CheckIfLinearFeature()
        {
            _sFormName = Intent.GetStringExtra("FormName") ?? "Data not available";

            if (_sFormName.Contains(".JSN"))
            {
                _sFormPath = SelteTia.SelteTia.GetFormsFolder() + "/" + _sFormName;
            }
            else
            {
                _sFormPath = SelteTia.SelteTia.GetFormsFolder() + "/" + _sFormName + ".JSN";
            }


            try
            {
                string jsonLine;

                using (System.IO.StreamReader file =
                    new System.IO.StreamReader(_sFormPath))
                while ((jsonLine = file.ReadLine()) != null)
                {

                    _sFeatureType = SelteTia.SelteTia.ExtractJSONfield("FeatureType", jsonLine);

                    if (_sFeatureType != "")
                    {

                        if (_sFeatureType == "Linear" || _sFeatureType == "Area")
                        {
                            _sFeatureType = "";
                            return true;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                //User not adding line node yet null, catch returns false
                return false;
            }



            return false;
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            if (key == "GPSTime")
            {
                double accuracy = SelteTia.SelteTia.ToDouble(sharedPreferences.GetString("Accuracy", "0"));
                double spread = 0;

                if (accuracy < _iAverageTol)
                {
                    double e = SelteTia.SelteTia.ToDouble(sharedPreferences.GetString("Easting", "0"));
                    double n = SelteTia.SelteTia.ToDouble(sharedPreferences.GetString("Northing", "0"));
                    double z = SelteTia.SelteTia.ToDouble(sharedPreferences.GetString("Level", "0"));

                    averagePoints.Add(new PT3D(e, n, z));
                    _iAverageInc++;
                    double tspread = CalcdPtListSpread(averagePoints);
                    spread = tspread;
                    //Acurrate but to much movement
                    if (tspread > accuracy)
                    {
                        _customPopView.FindViewById<TextView>(Resource.Id.TextView_AvgMessage).Text = _iAverageInc.ToString() + "/" + _iAverageCount.ToString() +
                                                                   System.Environment.NewLine + "Tolerance: " + SelteTia.SelteTia.NiceDistance(_iAverageTol) +
                                                                   System.Environment.NewLine + "Current accuracy: " + SelteTia.SelteTia.NiceDistance(accuracy) +
                                                                   System.Environment.NewLine + "Current Spread: Moved";

                        averagePoints.Clear();
                        _iAverageInc = 0;                        
                    }
                    else
                    {
                        _customPopView.FindViewById<TextView>(Resource.Id.TextView_AvgMessage).Text = _iAverageInc.ToString() + "/" + _iAverageCount.ToString() +
                                                                   System.Environment.NewLine + "Tolerance: " + SelteTia.SelteTia.NiceDistance(_iAverageTol) +
                                                                   System.Environment.NewLine + "Current accuracy: " + SelteTia.SelteTia.NiceDistance(accuracy) +
                                                                   System.Environment.NewLine + "Current Spread: " + SelteTia.SelteTia.NiceDistance(tspread);
                        
                    }
                }
                else
                {
                    //big accuracy number
                    _customPopView.FindViewById<TextView>(Resource.Id.TextView_AvgMessage).Text = _iAverageInc.ToString() + "/" + _iAverageCount.ToString() +
                                                                   System.Environment.NewLine + "Tolerance: " + SelteTia.SelteTia.NiceDistance(_iAverageTol) +
                                                                   System.Environment.NewLine + "Current accuracy: " + SelteTia.SelteTia.NiceDistance(accuracy) +
                                                                   System.Environment.NewLine + "Current Spread: " + SelteTia.SelteTia.NiceDistance(spread);

                }

                if (_iAverageCount == averagePoints.Count())
                {
                    GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
                    _sAveragePoint = CalculateAveragePoint(averagePoints);
                    InitaliseStartUp(false, false);
                    _bAverageFinish = false;
                    averageAlert.Cancel();
                    _customPopView.Dispose();
                }
            }
        }

        double CalcdPtListSpread(List<PT3D> dpts)
        {
            if (dpts.Count < 2)
            {
                return 0;
            }
            KMTMaths.dRECT3d bBoux;
            bBoux = SelteTia.KMTMaths.GetNodeListRectangle(dpts);

            double d1 = Math.Abs(bBoux.pUR.x - bBoux.pLL.x);
            double d2 = Math.Abs(bBoux.pUR.y - bBoux.pLL.y);

            if (d1 > d2)
            {
                return d1;
            }
            else
            {
                return d2;
            }
        }

        string CalculateAveragePoint(List<PT3D> points)
        {

            double totalE = 0;
            double totalN = 0;
            double totalZ = 0;

            foreach (PT3D dpt in points)
            {
                totalE = totalE + dpt.x;
                totalN = totalN + dpt.y;
                totalZ = totalZ + dpt.z;
            }

            totalE = totalE / points.Count;
            totalN = totalN / points.Count;
            totalZ = totalZ / points.Count;

            PT3D p3 = new PT3D(totalE, totalN, totalZ);

            return p3.AsWKT();

        }

        void InitaliseStartUp(bool bIsPenEdit, bool bIsListEdit)
        {

            SetContentView(Resource.Layout.DataEntry);
            ImageButton pasteButton = FindViewById<ImageButton>(Resource.Id.PasteFormButton);

            pasteButton.Click += delegate
            {
                ShowPastePrompt();
            };

            _sSegmentationData = Intent.Extras.GetString("segmentationJson", "");

            switch (_iFormType)
            {

                case NEW_JOB:
                    pasteButton.Visibility = ViewStates.Invisible;
                    break;
                case DEFAULT:
                    Bluetooth_Connector.InitialiseBluetooh(this, 2);
                    LaserData.MyLaserCalculatedDataEvent += LaserData_MyLaserCalculatedDataEvent;
                    break;
                case SETTINGS:
                    CheclForCompanySettings();
                    pasteButton.Visibility = ViewStates.Invisible;
                    break;

            }

            if (_iFormType == DEFAULT)
            {
                if (SelteTia.SelteTia.GetConfigSetting("AUTOADVANCE") == "True")
                {

                    _bAutoAdvanceOn = true;
                }
            }
            if (SelteTia.SelteTia.GetConfigSetting("FORCEPEN") == "Yes")
            {
                _bForcePenEntry = true;

            }
            if (_iFormType == NEW_JOB)
            {
                _sFormName = "JobCard";

            }
            else
            {

                _sFormName = Intent.GetStringExtra("FormName") ?? "Data not available";

            }

            _sExistingData = Intent.GetStringExtra("ExistingData") ?? "";



            if (SelteTia.SelteTia.GetConfigSetting("USEGUID") == "True" && _iFormType != SETTINGS)
            {
                _sGuid = System.Guid.NewGuid().ToString();
            }
            else
            {
                _sGuid = SelteTia.SelteTia.RandomString(3) + "-" + SelteTia.SelteTia.RandomNumber() + "-" + SelteTia.SelteTia.RandomString(3);
            }

            _jobPref = GetSharedPreferences("Job.preferences", FileCreationMode.Private);
            _sCurrentJob = _jobPref.GetString("CurrentJob", "");

            _bIsRecordNewMap = Intent.Extras.GetBoolean("RecordNewMap", false);

            _sFormPath = SelteTia.SelteTia.GetFormsFolder() + "/" + _sFormName + ".JSN";

            PopulateData();
            switch (_iFormType)
            {
                case DEFAULT:
                case SETTINGS:
                case NEW_JOB:
                    _expandableListView = FindViewById<ExpandableListView>(Android.Resource.Id.List);
                    _expandableAdapter = new ExpandableDataAdapter(this, _expandableTableItems);
                    _expandableListView.SetAdapter(_expandableAdapter);
                    _expandableListView.SetOnTouchListener(this);

                    _expandableListView.ItemLongClick += delegate (object sender, AdapterView.ItemLongClickEventArgs e)
                    {
                        AlertDialog.Builder alert = new AlertDialog.Builder(this);
                        alert.SetPositiveButton("Auto Advance", delegate (object c, DialogClickEventArgs d)
                        {
                            IncrementToNextField(e.Position);
                        });
                        alert.SetNegativeButton("Copy", delegate (object c, DialogClickEventArgs d)
                        {
                            CopyToClipBoard(e.Position);
                        });
                        alert.SetTitle("Copy To clipcoard or use auto advance?");
                        RunOnUiThread(() =>
                        {
                            alert.Show();

                        });
                    };

                    _expandableListView.GroupClick += delegate (object sender, ExpandableListView.GroupClickEventArgs e)
                    {
                        OnGroupClick(e.GroupPosition);
                    };

                    _expandableListView.ChildClick += delegate (object sender, ExpandableListView.ChildClickEventArgs e)
                    {

                        int child = KMTGroupChildToFlatPosition(e.GroupPosition, e.ChildPosition, _expandableTableItems);

                        ExpandableListDataType(child);
                    };

                    break;

            }// end switch
            

            ButtonInputHandler();

            //Find and delete KmtComment files
            DeleteKmtCommentFiles();

            CheckForEmptyCoordOnLoad(bIsPenEdit, bIsListEdit);

            CheckForReadOnlyOverride();
        }

        private void CheckForReadOnlyOverride()
        {
            if (SelteTia.SelteTia.GetConfigSetting("COMPANY").ToLower() == "renberia")
            {
                if (GetGridValue("BMS_INSPECTION_TYPE_ID").ToLower() == "defect only" || GetGridValue("BMS_INSPECTION_TYPE_ID").ToLower() == "ad-hoc")
                {
                    _overrideReadOnly = true;
                }
            }
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            int midscreen = Resources.DisplayMetrics.WidthPixels;

            if (e.Action == MotionEventActions.Down)
            {
                if ((int)e.GetX() > midscreen / 2)
                {
                    _addTally = true;
                }
                else
                {
                    _addTally = false;
                }
                return false;
            }
            else
            {
                return false; ;
            }

        }

        void CheckForEmptyCoordOnLoad(bool bIsPenEdit, bool bIsListEdit)
        {
            if (bIsPenEdit | bIsListEdit)
            {
                SelteTia.PT3D Geom = SelteTia.SelteTia.WKTtoPT(_sNewGeom);

                if (Geom == null)
                {
                    return;
                }
                if (Geom.x == 0 && Geom.y == 0)
                {
                    
                    ISharedPreferences ProperSharedPefs;
                    ProperSharedPefs = GetSharedPreferences("Location.preferences",
                                        Android.Content.FileCreationMode.Private);

                    string mCurrentEasting = ProperSharedPefs.GetString("Easting", "");
                    string mCurrentNorthing = ProperSharedPefs.GetString("Northing", "");
                    string mCurrentLevel = ProperSharedPefs.GetString("Level", "");


                    PT3D pt = new PT3D(SelteTia.SelteTia.ToDouble(mCurrentEasting), SelteTia.SelteTia.ToDouble(mCurrentNorthing), SelteTia.SelteTia.ToDouble(mCurrentLevel));

                    _sNewGeom = pt.AsWKT();


                    SetGridValue("GEOM", _sNewGeom);
                }
           
            }
        }

        void CheclForCompanySettings()
        {
            string sCompFile = SelteTia.SelteTia.GetGlobalSync() + "/K-CompanyConfig.txt";

            if (File.Exists(sCompFile))
            {
                string jsonString = File.ReadAllText(sCompFile);
                List<string> sFields = SelteTia.SelteTia.ExtractJSONFieldNames(jsonString);

                foreach (string s in sFields)
                {
                    string val = SelteTia.SelteTia.ExtractJSONfield(s, jsonString);
                    SelteTia.SelteTia.SetConfigSetting(s, val);
                }
            }
        }

        void ShowPastePrompt()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Do you want to paste from the previous feature?");

            alert.SetPositiveButton("Ok", (senderAlert, args) =>
            {
                PasteLastFormData();
            });
            alert.SetNegativeButton("Cancel", (senderAlert, args) =>
            {

            });

            RunOnUiThread(() =>
            {
                alert.Show();
            });

        }

        void LaserData_MyLaserCalculatedDataEvent(object sender, MyLaserCalculatedDataArgs e)
        {
            string sHeight = FindFieldWithDefault("!HEIGHT");
            string sWidth = FindFieldWithDefault("!WIDTH");

            string sHd = FindFieldWithDefault("!LASERHD");
            string sHTB = FindFieldWithDefault("!HTB");

            SetGridValue(sWidth, e.dWidth.ToString("0.00"));
            SetGridValue(sHeight, e.dHeight.ToString("0.00"));
            SetGridValue(sHd, e.dHd.ToString("0.00"));
            SetGridValue(sHTB, e.dHTB.ToString("0.00"));

            RunOnUiThread(() =>
            {
                Toast.MakeText(this, "New Width : " + e.dWidth.ToString("0.00") + " New Height : " + e.dHeight.ToString("0.00"), ToastLength.Short).Show();
            });

            _expandableAdapter.NotifyDataSetChanged();

        }

        void PasteLastFormData()
        {
            string sCachePath = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + _sFormName + "PreviousJson.txt";
            string[] default_exclude = new string[] { "Photo", "Length", "Chainage" };

            if (File.Exists(sCachePath))
            {
                string jsonString = File.ReadAllText(sCachePath);
                _sFeatureStyling = SelteTia.SelteTia.ExtractJSONfield("_STYLE", jsonString);

                foreach (FormEntryDef listCell in _expandableTableItems)
                {
                    if (listCell.FieldValue == "" || listCell.FieldValue == "0")
                    {


                        string fieldname = SelteTia.SelteTia.ExtractJSONfield("FieldName", listCell.FieldDefinition);
                        string cdefault = SelteTia.SelteTia.ExtractJSONfield("Default", listCell.FieldDefinition);

                        if (!default_exclude.Any(fieldname.Contains) && !default_exclude.Any(cdefault.Contains))
                        {
                            string recordedJSN = SelteTia.SelteTia.ExtractJSONfield(fieldname, jsonString);

                            if (recordedJSN != "")
                            {
                                listCell.FieldValue = recordedJSN;
                            }
                        }

                    }
                }

                _expandableAdapter.NotifyDataSetChanged();

            }
            else
            {
                Alert("Error", "No data to paste");
            }

        }

        void CopyToClipBoard(int pos)
        {
            ClipboardManager clipboard = (ClipboardManager)GetSystemService(ClipboardService);
            ClipData clip = ClipData.NewPlainText("Data", _expandableTableItems[pos].FieldValue);
            clipboard.PrimaryClip = clip;
        }

        protected void PopulateData()
        {
            List<string> firstList = new List<string>();
            List<string> secondList = new List<string>();
            List<string> thirdList = new List<string>(); //This is the JSN entry so not to recompile
            _fieldDefinitions = new List<string>();
            List<string> forthList = new List<string>();

            string parentGroup = "";

            ISharedPreferences ProperSharedPefs;
            ProperSharedPefs = GetSharedPreferences("Location.preferences",Android.Content.FileCreationMode.Private);

            string mCurrentEasting = ProperSharedPefs.GetString("Easting", "");
            string mCurrentNorthing = ProperSharedPefs.GetString("Northing", "");
            string mCurrentLevel = ProperSharedPefs.GetString("Level", "");

            PT3D point = new PT3D(SelteTia.SelteTia.ToDouble(mCurrentEasting), SelteTia.SelteTia.ToDouble(mCurrentNorthing), SelteTia.SelteTia.ToDouble(mCurrentLevel));

            if (Intent.GetBooleanExtra("NewJob", false))
            {

                _sFormName = "JobCard";

            }

            SetTitle();

            if (File.Exists(_sFormPath))
            {


                string jsonString;
                System.IO.StreamReader file =
                    new System.IO.StreamReader(_sFormPath);
                int iGroupCount = 0;
                while ((jsonString = file.ReadLine()) != null)
                {

                    string fieldName = SelteTia.SelteTia.ExtractJSONfield("FieldDesc", jsonString);
                    string fieldDesc = SelteTia.SelteTia.ExtractJSONfield("FieldDesc", jsonString);

                    if (fieldName == "")
                    {

                        fieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", jsonString);

                        if (fieldName == "" && _sFeatureStyling == "")
                        {
                            _sFeatureStyling = SelteTia.SelteTia.ExtractJSONfield("FeatureStyling", jsonString);

                            if (_sFeatureStyling == "") _sFeatureStyling = "1";

                            string mapAnno = SelteTia.SelteTia.ExtractJSONfield("MapAnno", jsonString);
                            if (mapAnno != "")
                            {

                                _sFeatureStyling = _sFeatureStyling + "," + mapAnno;

                            }

                            _sFeaturePreview = SelteTia.SelteTia.ExtractJSONfield("Preview", jsonString);

                        }

                        if (SelteTia.SelteTia.ExtractJSONfield("Mandatory", jsonString).ToLower() == "true")
                        {

                            ManitoryFields.Add(fieldName);
                        }

                        if (fieldName == "" && _sFeatureType == "")
                        {


                            _sFeatureType = SelteTia.SelteTia.ExtractJSONfield("FeatureType", jsonString);

                            if (_sFeatureType != "")
                            {

                                if (_sFeatureType == "Linear" || _sFeatureType == "Area")
                                {
                                    if (_iFormType == DEFAULT)
                                    {

                                        firstList.Add("_GEOM");

                                        _sNewGeom = CheckGeomValue(point.AsWKT());

                                        if (_sNewGeom.Contains("LINESTRING") || _sNewGeom.Contains("POLYGON"))
                                        {
                                            secondList.Add("Nodes: " + (SelteTia.SelteTia.getCharCount(_sNewGeom, ",") + 1));
                                        }
                                        else
                                        {
                                            secondList.Add(_sNewGeom);
                                        }

                                        forthList.Add(fieldDesc);
                                        thirdList.Add("GEOM");

                                    }
                                }
                                else
                                {
                                    if (_iFormType == DEFAULT)
                                    {

                                        firstList.Add("_GEOM");

                                        _sNewGeom = CheckGeomValue(point.AsWKT());

                                        if (Bluetooth_Connector.IsEnabled())
                                        {

                                            string laserGEOM = CalcLaserOffSetPosition(point);

                                            if (laserGEOM != "")
                                            {
                                                _sNewGeom = laserGEOM;
                                                Bluetooth_Connector.ClearLaserData();
                                            }

                                        }

                                        if (_bForcePenEntry == false)
                                        {
                                            secondList.Add(CheckGeomValue(_sNewGeom));
                                        }
                                        else
                                        {
                                            secondList.Add("Tap to record feature");
                                            _sNewGeom = "";

                                        }
                                        thirdList.Add("GEOM");
                                        forthList.Add(fieldDesc);

                                    }
                                    
                                }

                            }
                        }
                    }
                    if (_sChildForm == "")
                    {
                        _sChildForm = SelteTia.SelteTia.ExtractJSONfield("ChildFeatures", jsonString);

                        if (_sChildForm != "")
                        {
                            _bGoToChild = true;

                            if (_bUsingParentGeom == false)
                            {
                                SetChildGeom(point.AsWKT());
                            }
                        }
                    }

                    if (fieldName != "")
                    {
                        if (SelteTia.SelteTia.ExtractJSONfield("Mandatory", jsonString).ToLower() == "true" && ManitoryFields.Contains(fieldName) == false)
                        {

                            ManitoryFields.Add(fieldName);
                        }

                        firstList.Add(fieldName);
                        forthList.Add(fieldDesc);
                        thirdList.Add(jsonString);
                        _fieldDefinitions.Add(jsonString);

                        string value = GenerateDefaultValue(jsonString, iGroupCount);
                        secondList.Add(value);
                    }

                    iGroupCount++;

                } // end while
                file.Close();

                _fieldDefinitions.Clear();
                if (_iFormType == DEFAULT || _iFormType == SETTINGS || _iFormType == NEW_JOB)
                {
                    int topLevelGroupPosition = -1;

                    for (int i = 0; i < firstList.Count; i++)
                    {

                        if (parentGroup.EndsWith(" Parent"))
                        {

                            parentGroup = parentGroup.Replace(" Parent", " Child");


                        }
                        if (firstList[i].EndsWith(" Section"))
                        {
                            parentGroup = firstList[i].Replace(" Section", " Parent");
                            topLevelGroupPosition++;

                        }

                        if (parentGroup == "")
                        {
                            topLevelGroupPosition++;

                        }

                        _expandableTableItems.Add(new FormEntryDef { Heading = firstList[i], FieldValue = secondList[i], FieldDefinition = thirdList[i], FieldDescription = forthList[i], Section = parentGroup, TopLevelGroupPosition = topLevelGroupPosition });
                    }
                }

                if (_sFormName == "settingsa")
                {

                    _sExistingData = LoadCurrentSettings(); ;
                }


                if (_sExistingData != "")
                {
                    LoadExistingData(ProperSharedPefs);

                }
                if (_sSegmentationData != "")
                {
                    LoadSegmentationData();
                }
                else
                {
                    CompareGpsTimeToNow();
                }

                CheckForSectionValues();

            }

        }

        void CheckForSectionValues()
        {
            foreach (FormEntryDef fd in _expandableTableItems)
            {
                string sField = fd.FieldDefinition;
                string sDefault = SelteTia.SelteTia.ExtractJSONfield("Default", sField);

                if (sDefault == "!NEXT2")
                {

                    int iCompleted = CountCompletedSections(fd.TopLevelGroupPosition);
                    int iTotal = CountTotalSections(fd.TopLevelGroupPosition);

                    fd.FieldValue = CheckCompleted(fd.TopLevelGroupPosition, iCompleted, iTotal);
                }

            }
        }



        string CheckGeomValue(string sStandardlGeom)
        {

            String sParentGEOM;

            ISharedPreferences prefs = GetSharedPreferences("GEOM.preferences", FileCreationMode.Private);
            sParentGEOM = prefs.GetString("GEOM", "");

            string sDuplicateChild = SelteTia.SelteTia.GetConfigSetting("CHILDGEOMDUP");

            if (sParentGEOM != "" && sDuplicateChild == "Yes")
            {

                if (_bTrimming == false)
                {
                    _bUsingParentGeom = true;
                }

                return sParentGEOM;
            }
            else if (_sFeatureType == "Linear" || _sFeatureType == "Area")
            {

                return "Tap to record feature";
            }
            else if (_sAveragePoint != "")
            {
                return _sAveragePoint;
            }

            return sStandardlGeom;

        }

        void SetTitle()
        {
            if (_sFormName == "settingsa")
            {

                ActionBar.Title = "settings";

            }
            else
            {

                ActionBar.Title = _sFormName + "  " + _sGuid;

            }

        }

        public override void OnBackPressed()
        {
        }

        void SetChildGeom(string sGEOM)
        {

            if (SelteTia.SelteTia.GetConfigSetting("CHILDGEOMDUP") == "Yes")
            {
                SetChildGeomValue(sGEOM, _sChildForm);
            }
        }

        string CalcLaserOffSetPosition(PT3D ptGPS)
        {
            double lat = 0;
            double lng = 0;
            double dheight = 0;

            double dHd = 0;
            double dbrg = 0;
            double bh = 0;

            if (Bluetooth_Connector.GetLazerData(ref lat, ref lng, ref dheight) == false)
            {

                return "";
            }

            if (dheight == 0)
            {
                return "";
            }

            SelteTia.KMTMaths.BrgDistCalc3D(ptGPS.x, ptGPS.y, ptGPS.z, lat, lng, dheight, out dbrg, out dHd, out bh);

            PT3D pt = new PT3D(dbrg, dHd, bh);
            return pt.AsWKT();
        }

        void SetChildGeomValue(string sValue, string sFormName)
        {

            ISharedPreferences prefs = GetSharedPreferences("GEOM.preferences", FileCreationMode.Private);
            ISharedPreferencesEditor editor = prefs.Edit();

            if (sValue == "")
            {
                System.Console.WriteLine("HERE");
            }
            editor.PutString("GEOM", sValue);
            editor.PutString("ChildForm", sFormName);
            editor.Commit();
        }

        protected void OnGroupClick(int groupPosition)
        {

            if (_expandableTableItems[groupPosition].Section == "")
            {
                ExpandableListDataType(groupPosition);
                return;
            }
            if (!_expandableListView.IsGroupExpanded(groupPosition))
            {
                _expandableListView.ExpandGroup(groupPosition);
            }
            else
            {
                _expandableListView.CollapseGroup(groupPosition);

                int iCompleted = CountCompletedSections(groupPosition);
                int iTotal = CountTotalSections(groupPosition);
                string completed = CheckCompleted(groupPosition, iCompleted, iTotal);

                int child = KMTGroupChildToFlatPosition(groupPosition, -1, _expandableTableItems);

                string expanableCell = _expandableTableItems[groupPosition].Heading;
                _sCellDataReturned = completed;

                UpdateCell(_sCellDataReturned, true, child); //This is for the collasping lists

            }
        }

        string CheckCompleted(int groupPosition, int iCompleted, int iTotal)
        {

            int myChild = 0;

            for (myChild = 0; myChild < _expandableTableItems.Count; myChild++)
            {
                if (_expandableTableItems[myChild].TopLevelGroupPosition == groupPosition)
                {
                    break;
                }

            }

            string sDefault = SelteTia.SelteTia.ExtractJSONfield("Default", _expandableTableItems[myChild].FieldDefinition);

            if (sDefault == "!NEXT2")
            {


                string inspName = _expandableTableItems[myChild + 1].FieldValue;
                string inspDate = _expandableTableItems[myChild + 2].FieldValue;

                string inspResult = inspName + " - " + inspDate;

                if (inspName == "" || inspDate == "")
                {

                    inspResult = inspResult.Replace('-', ' ').Trim();

                }

                return inspResult;


            }

            return iCompleted + "/" + iTotal + " Completed";

        }

        protected int CountCompletedSections(int groupPosition)
        {
            string group = GetChild(groupPosition);
            int iCounter = 0;

            foreach (FormEntryDef lee in _expandableTableItems)
            {
                if (lee.Section == group)
                {
                    if (lee.FieldValue != "")
                    {
                        iCounter++;
                    }
                }
            }

            return iCounter;
        }

        protected string GetChild(int groupPosition)
        {
            int mPos = KMTGroupChildToFlatPosition(groupPosition, -1, _expandableTableItems);
            System.Console.WriteLine(_expandableTableItems[mPos].Section);
            string sGroup = _expandableTableItems[mPos].Section;

            if (sGroup.EndsWith(" Parent"))
            {
                sGroup = sGroup.Replace(" Parent", " Child");
            }

            return sGroup;
        }

         protected int CountTotalSections(int groupPosition)
        {
            string group = GetChild(groupPosition);
            int iCounter = 0;
            foreach (FormEntryDef lee in _expandableTableItems)
            {
                if (lee.Section == group)
                {
                    iCounter++;
                }
            }


            return iCounter;
        }

        public int KMTGroupChildToFlatPosition(int iGroup, int iChild, List<FormEntryDef> tableItems)
        {
            int i = 0;
            foreach (FormEntryDef item in tableItems)
            {

                if (item.TopLevelGroupPosition == iGroup)
                    return i + iChild +1;

                i++;
            }

            return -1; // Flat position not found                
        }

        public string LoadCurrentSettings()
        {
            if (File.Exists(SelteTia.SelteTia.GetConfigFile()))
            {
                return File.ReadAllText(SelteTia.SelteTia.GetConfigFile());
            }
            else
            {
                return "";
            }

        }

        protected void LoadExistingData(ISharedPreferences prefs)
        {

            bool bUsingAnchorAndHead = false;
            string sGPSBackEditField = FindFieldWithDefault("!LATE");
            string sGPSBackEditField2 = FindFieldWithDefault("!LNGE");
            string sGPSBackEditEasting = FindFieldWithDefault("!E");
            string sGPSBackEditNorthing = FindFieldWithDefault("!N");
            string sPhotoEdit = FindFieldWithDefault("!EMPTY");

            if (String.Equals(SelteTia.SelteTia.GetConfigSetting("COMPANY"), "norvevo", StringComparison.OrdinalIgnoreCase) & _bEditGeom)
            {
                bUsingAnchorAndHead = true;
            }

            string edittedLat = "";
            string edittedLong = "";

            bool bNewGEOM = false;                                                                              
                       
            if (sGPSBackEditField != "" && sGPSBackEditField2 != "" || sGPSBackEditEasting != "")
            {
                bNewGEOM = true;
            }


            switch (_iFormType)
            {
                case DEFAULT:
                case SETTINGS:
                case NEW_JOB:
                    //key value pairs in json would be more effective in the long run. This stops having to itterate two json collections

                    foreach (FormEntryDef lee in _expandableTableItems)
                    {
                        System.Console.WriteLine(lee.Heading);
                        System.Console.WriteLine(lee.FieldValue);

                        string sFieldDefinition = lee.FieldDefinition;
                        string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDefinition);

                        string sValue = SelteTia.SelteTia.ExtractJSONfield(sFieldName, _sExistingData);

                        if (bNewGEOM)
                        {
                            if (!string.IsNullOrEmpty(edittedLat) && !string.IsNullOrEmpty(edittedLong))
                            {
                                if (bUsingAnchorAndHead)
                                {
                                    UpdateEditedGeom(edittedLat, edittedLong);
                                }

                            }

                            if (sGPSBackEditField2 != "" && sGPSBackEditField2 == sFieldName)
                            {
                                if (bUsingAnchorAndHead == false)
                                {
                                    continue;
                                }

                                edittedLong = prefs.GetString("Longitude", "0");
                                lee.FieldValue = edittedLong;
                                continue;
                            }
                            else if (sGPSBackEditField != "" && sGPSBackEditField == sFieldName)
                            {
                                if (bUsingAnchorAndHead == false)
                                {
                                    continue;
                                }

                                edittedLat = prefs.GetString("Latitude", "0");
                                lee.FieldValue = edittedLat;
                                continue;
                            }

                            if (sGPSBackEditEasting != "" && sGPSBackEditEasting == sFieldName)
                            {
                                if (sValue == "")
                                {
                                    lee.FieldValue = prefs.GetString("Easting", "0");
                                    continue;
                                }
                            }
                            else if (sGPSBackEditNorthing != "" && sGPSBackEditNorthing == sFieldName)
                            {
                                if (sValue == "")
                                {
                                    lee.FieldValue = prefs.GetString("Northing", "0");
                                    continue;
                                }
                            }
                            else if (sPhotoEdit != "" && sPhotoEdit == sFieldName)
                            {

                                lee.FieldValue = "";
                                continue;

                            }

                        }

                        if (sFieldName == "" && sFieldDefinition == "GEOM")
                        {
                            sValue = SelteTia.SelteTia.ExtractJSONfield("_GEOM", _sExistingData);
                            _sNewGeom = sValue;

                            if (_bGoToChild)
                            {
                                _bGoToChild = true;
                                SetChildGeom(_sNewGeom);
                            }

                            //If it's a line then just say line with # of nodes                   
                            if (sValue.Contains("LINESTRING") || sValue.Contains("POLYGON"))
                            {
                                sValue = "Nodes: " + (SelteTia.SelteTia.getCharCount(sValue, ",") + 1);
                            }
                        }

                        if (SelteTia.SelteTia.ExtractJSONfield("DEFAULT", sFieldDefinition) == "!CHILDID")
                        {
                            string sLastID = GetLastChildDefectID(sFieldDefinition, sValue);
                            if (sLastID != sValue)
                            {
                                if (sLastID == "")
                                {
                                    sValue = sValue;
                                }
                                else
                                {
                                    sValue = sLastID;
                                    DeleteListChildDefectID();
                                    DeleteListDefectFieldName();
                                }

                            }
                        }

                        lee.FieldValue = sValue;
                        lee.FieldValue = lee.FieldValue.Replace("<cr>", "\n");
                        lee.FieldValue = lee.FieldValue.Replace("(CR)", "\n");
                    }

                    break;

            }


            _sGuid = SelteTia.SelteTia.ExtractJSONfield("_FOID", _sExistingData);

            if (_sGuid != "")
            {
                SetTitle();
            }

            System.Console.WriteLine(_sGuid);

            UpdateAutoEntry();
        }

        private void UpdateEditedGeom(string editedLat, string editedLong)
        {
            double edittedEasting;
            double edittedNorthing;
            double edittedLevel;
            string projection = SelteTia.SelteTia.GetConfigSetting("PROJECTION");
            SelteTia.UKCoordSys cs = new SelteTia.UKCoordSys();
            cs.SetCoordSystem(projection, SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");

            cs.LatLngAltToENZ(SelteTia.SelteTia.ToDouble(editedLat), SelteTia.SelteTia.ToDouble(editedLong), 0, out edittedEasting, out edittedNorthing, out edittedLevel);
            PT3D three = new PT3D(edittedEasting, edittedNorthing, 0);
            _sNewGeom = three.AsWKT();

            SetGridValue("GEOM",_sNewGeom);
        }

        protected void LoadSegmentationData()
        {
            switch(_iFormType)
            {
                case DEFAULT:
                    foreach (FormEntryDef lee in _expandableTableItems)
                    {
                        string sFieldDefinition = lee.FieldDefinition;
                        string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDefinition);
                        string sDef = SelteTia.SelteTia.ExtractJSONfield("Default", lee.FieldDefinition);

                        string sValue = SelteTia.SelteTia.ExtractJSONfield(sFieldName, _sSegmentationData);

                        if (sDef == "!LENGTH")
                        {
                            continue;
                        }

                        if (sFieldName == "" && sFieldDefinition == "GEOM")
                        {
                            sValue = SelteTia.SelteTia.ExtractJSONfield("_GEOM", _sSegmentationData);

                            List<PT3D> thisPTList = new List<PT3D>();
                            SelteTia.SelteTia.WKTtoPTS(sValue, thisPTList);

                            string classJson = File.ReadAllText(SelteTia.SelteTia.GetFormsFolder() + "/" + SelteTia.SelteTia.ExtractJSONfield("_CLASS", _sSegmentationData) + ".JSN");
                            string type = SelteTia.SelteTia.ExtractJSONfield("FeatureType", classJson);

                            string wkt = thisPTList.Last().AsWKT();
                            string replace = "";

                            if (type == "Linear")
                            {
                                replace = "LINESTRING";
                            }
                            else if (type == "Area")
                            {
                                replace = "POLYGON";
                            }

                            if (replace != "")
                            {

                                wkt = wkt.Replace("POINT", replace);
                            }

                            _sNewGeom = wkt;

                            //If it's a line then just say line with # of nodes                   
                            if (sValue.Contains("LINESTRING") || sValue.Contains("POLYGON"))
                            {
                                sValue = "Nodes: 1";
                            }
                        }

                        lee.FieldValue = sValue;
                        lee.FieldValue = lee.FieldValue.Replace("<cr>", "\n");
                        lee.FieldValue = lee.FieldValue.Replace("(CR)", "\n");
                    }
                    break;
            }

            _sGuid = SelteTia.SelteTia.RandomString(3) + "-" + SelteTia.SelteTia.RandomNumber() + "-" + SelteTia.SelteTia.RandomString(3); // since data is from a seg file, i assume editton not possible
            SetTitle();


            
        }

        protected void UpdateAutoEntry()
        {
            foreach (FormEntryDef lee in _expandableTableItems)
            {
                string sFieldDefinition = lee.FieldDefinition;
                string sDefault = SelteTia.SelteTia.ExtractJSONfield("Default", sFieldDefinition);

                string autoEntry = "";

                switch (sDefault)
                {
                    case "!USERE":
                        autoEntry = SelteTia.SelteTia.GetConfigSetting("USERNAME");
                        break;
                    case "!DE":

                        autoEntry = DateTime.Now.ToString("dd/MM/yyyy");
                        break;
                    case "!TE":

                        autoEntry = DateTime.Now.ToString("HH:mm:ss");
                        break;
                    case "!TSE":

                        autoEntry = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        break;
                }

                if(autoEntry != "")
                {
                    lee.FieldValue = autoEntry;
                }

            }
        }



        protected string GenerateDefaultValue(string sFieldDef, int i)
        {

            string sDefaultValue = SelteTia.SelteTia.ExtractJSONfield("Default", sFieldDef);
            string field = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDef);
            string sRunningSideNo;

            sRunningSideNo = "0|A";



            if (sDefaultValue.Contains(".JPG") && field == "Photo")
            {

                GenerateDefaultPhoto(sDefaultValue);

            }

            ISharedPreferences phonePrefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            ISharedPreferences extraPrefs = GetSharedPreferences("LocationExtra.preferences", FileCreationMode.Private);

            string sTxtfile = "";
            if (sDefaultValue.Contains(".TXT"))
            {

                sTxtfile = sDefaultValue;
                sDefaultValue = ".TXT";
            }


            switch (sDefaultValue)
            {
                case "!ANTENNAHEIGHT":
                    sDefaultValue = CheckForAntennaHeight();
                    break;
                case "!HDOP":

                    sDefaultValue = phonePrefs.GetString("hdop", "0");
                    break;
                case "!PDOP":

                    sDefaultValue = phonePrefs.GetString("pdop", "0");
                    break;
                case "!SATS":

                    sDefaultValue = phonePrefs.GetString("satellites", "0");

                    break;
                case "!QA":
                    sDefaultValue = phonePrefs.GetString("Accuracy", "0") + "m " + phonePrefs.GetString("EngineType","");
                    break;
                case "!USER":
                    sDefaultValue = SelteTia.SelteTia.GetConfigSetting("USERNAME");
                    break;
                case "!D":
                    sDefaultValue = DateTime.Now.ToString("dd/MM/yyyy");
                    break;
                case "!T":

                    sDefaultValue = DateTime.Now.ToString("HH:mm:ss");
                    break;
                case "!TS":

                    sDefaultValue = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                    break;
                case "!AREA": // Calulated later
                    sDefaultValue = "0";
                    break;
                case "!DEPTH":
                    sDefaultValue = "0";
                    break;

                case "!LENGTH":
                    sDefaultValue = "0";
                    break;

                case ".TXT":

                    sDefaultValue = "";
                    string cache = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + sTxtfile;
                    /*All incremented Txt Files are starting with WRITE-, this is simply legacy reasons as the Write- 
                     * had to be identified as well.
                     */

                    if (sTxtfile.StartsWith("WRITE-") == false)
                    {

                        sDefaultValue = AutoIncrementTxt(sTxtfile, cache);

                    }
                    else //Must be for assest id
                    {
                        if (sTxtfile.ToUpper() == "WRITE-ASSETID.TXT")
                        {
                            sDefaultValue = _sGuid;
                        }
                    }


                    break;

                case "!LAT":
                    sDefaultValue = phonePrefs.GetString("Latitude", "0");
                    break;
                case "!LNG":
                    sDefaultValue = phonePrefs.GetString("Longitude", "0");
                    break;
                case "!E":
                    sDefaultValue = phonePrefs.GetString("Easting", "0");
                    break;
                case "!N":
                    sDefaultValue = phonePrefs.GetString("Northing", "0");
                    break;
                case "!ALT":
                    sDefaultValue = phonePrefs.GetString("Altitude", "0");
                    break;
                case "!GPSE":
                    sDefaultValue = phonePrefs.GetString("Easting", "0");
                    break;

                case "!GPSN":
                    sDefaultValue = phonePrefs.GetString("Northing", "0");
                    break;
                case "!GPSZ":
                    sDefaultValue = phonePrefs.GetString("Level", "0");
                    break;
                case "!JOB":
                    sDefaultValue = _sCurrentJob;
                    break;

                default:
                    if (sDefaultValue.ToUpper().Contains("!RANGE"))
                    {
                        return "0";
                    }

                    if (sDefaultValue.ToUpper().Contains("!CONTAINS"))
                    {
                        return "";
                    }

                    if (sDefaultValue.Contains("!CALC"))
                    {
                        if (sDefaultValue.Contains("!CALC-SIGTEST") || sDefaultValue.Contains("!CALC-SIGPASS") || sDefaultValue.ToUpper().Contains("!CALC-PASSFAIL"))
                        {
                            return "";
                        }

                        if (sDefaultValue.Contains("CALC-INSPECTION"))
                        {
                            return "";
                        }

                        sDefaultValue = "0";
                    }

                    if (sDefaultValue.Contains("!LS"))
                    {
                        string[] forDefault = sDefaultValue.Split('.');
                        sDefaultValue = extraPrefs.GetString(forDefault[1], "");
                    }

                    if (sDefaultValue.Contains("!EXTRACOMMENT"))
                    {
                        sDefaultValue = "";
                    }

                    if (sDefaultValue.Contains("!NMEA"))
                    {
                        sDefaultValue = ReturnNEMAValue(sDefaultValue);
                    }

                    if (sDefaultValue.Contains("!INPOLY"))
                    {
                        sDefaultValue = CheckIfPointIsInPolyGone(sDefaultValue);
                    }

                    if (sDefaultValue.Contains("!LASERNMEA"))
                    {
                        sDefaultValue = GenerateLaserNemaValue(sDefaultValue);
                    }

                    if (sDefaultValue.Contains("!JOIN"))
                    {
                        sDefaultValue = "";
                    }

                    break;

                case "!ACC":
                    sDefaultValue = phonePrefs.GetString("Accuracy", "0");
                    break;
                case "!Z":
                    sDefaultValue = phonePrefs.GetString("Level", "0");
                    break;


                case "!USERE":

                    sDefaultValue = SelteTia.SelteTia.GetConfigSetting("USERNAME");
                    break;
                case "!DE":

                    sDefaultValue = DateTime.Now.ToString("dd/MM/yyyy");
                    break;
                case "!TE":

                    sDefaultValue = DateTime.Now.ToString("HH:mm:ss");
                    break;
                case "!TSE":

                    sDefaultValue = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                    break;
                case "!FOID":
                    sDefaultValue = _sGuid;
                    break;
                case "!OND":
                    sDefaultValue = extraPrefs.GetString("ondulation", "0");
                    break;
                case "!MSL":
                    sDefaultValue = extraPrefs.GetString("mslHeight", "0");
                    break;
                case "!JFC":

                    sDefaultValue = GetNextJobBasedFeatureCount(_sFormName, field, sDefaultValue, false);

                    break;
                case "!JFC-NC":

                    sDefaultValue = GetNextJobBasedFeatureCount(_sFormName, field, sDefaultValue, true);

                    break;
                case "!CHNENTRY":
                    sDefaultValue = "0";

                    break;
                case "!CH":

                    SelteTia.PT3D pt = SelteTia.SelteTia.WKTtoPT(_sNewGeom);

                    if (pt != null)
                    {
                        sDefaultValue = RecordCalcChainageAlongDefaultLinearFeature(new SelteTia.PT3D(pt.x, pt.y, pt.z), field);
                    }
                    else
                    {
                        sDefaultValue = "0";
                    }

                    break;

                case  "!STARTCHN":

                    sDefaultValue = _iStartChainage.ToString("0");
                   
                    break;

                case "!LATE":
                    sDefaultValue = phonePrefs.GetString("Latitude", "0");
                    break;
                case "!LNGE":
                    sDefaultValue = phonePrefs.GetString("Longitude", "0");
                    break;
                case "!CHILDID":
                    sDefaultValue = "";
                    break;

                case "!NEXT2":
                    sDefaultValue = "";
                    break;
                case "!FEATURES":
                    break;

            } //End switch


            if (field == "RunningSide" && sDefaultValue == "")
            {


                sDefaultValue = sRunningSideNo;
            }

            return sDefaultValue;
        }

        string CheckForAntennaHeight()
        {
            string phoneAnthieght = SelteTia.SelteTia.GetConfigSetting("ANTHEIGHT");

            if (phoneAnthieght != "")
            {
                return phoneAnthieght;
            }
            else
            {
                return "0";
            }
        }

        string GenerateLaserNemaValue(string sDefault)
        {
            string[] sConcat = sDefault.Split(',');
            double dHeight = 0;
            double dBrg = 0;
            double dHd = 0;
            string data = Bluetooth_Connector.GetFullLaserData();

            Bluetooth_Connector.GetLazerData(ref dBrg, ref dHd, ref dHeight);

            switch (sConcat[0])
            {
                case "B":
                    return dBrg.ToString();

                case "D":
                    return dHeight.ToString();

                default:
                    return SelteTia.SelteTia.getCSVField(SelteTia.SelteTia.ToInt(sConcat[1]), data, ",");

            }

        }

        string CheckIfPointIsInPolyGone(string sDefault)
        {
            string[] sConcat = sDefault.Split(',');

            if (sConcat.Length == 3)
            {
                string polygonfile = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sConcat[1] + "/" + sConcat[1] + ".JFL";
                SelteTia.PT3D pt = SelteTia.SelteTia.WKTtoPT(_sNewGeom);


                string featureFound = SelteTia.KMTMaths.PointInPolygon(polygonfile, pt);


                return SelteTia.SelteTia.ExtractJSONfield(sConcat[2], featureFound);
            }

            return "";
        }

        string ReturnNEMAValue(string sDefault)
        {
            string[] sConcat = sDefault.Split(',');
            string sNemaData = "";
            string NemaData = SelteTia.SelteTia.GetTempFolder() + "/NEMA.txt";

            if (sConcat[1] == "D")
            {
                sNemaData = Bluetooth_Connector._sNemaDistance;
                Bluetooth_Connector._sNemaDistance = "";
                return sNemaData;
            }
            else if (sConcat[1] == "B")
            {
                sNemaData = Bluetooth_Connector._sNemaBearing;
                Bluetooth_Connector._sNemaBearing = "";

                return sNemaData;
            }

            if (File.Exists(NemaData))
            {
                string nemaReturn = File.ReadAllText(NemaData);

                sNemaData = SelteTia.SelteTia.getCSVField(SelteTia.SelteTia.ToInt(sConcat[1]), nemaReturn, ",");
            }

            return sNemaData;
        }

        string GetLastChildDefectID(string sFieldDef, string sValue)
        {
            string sReturnID = "";
            string sIsDefect = "";
            string sDefaultList = SelteTia.SelteTia.ExtractJSONfield("ListEntries", sFieldDef);

            string fieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDef);

            string[] forDefault = sDefaultList.Split(',');


            if (File.Exists(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DefectListFieldName.TXT"))
            {
                sIsDefect = File.ReadAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DefectListFieldName.TXT");
            }

            string sFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "lastChildID.TXT";

            if (fieldName == sIsDefect)
            {

                if (File.Exists(sFile))
                {
                    sReturnID = File.ReadAllText(sFile);
                    string[] parts = sReturnID.Split('/');
                    string checkARseq = (parts[0]);
                    if (checkARseq != "")
                    {
                        sReturnID = checkARseq;
                    }
                    else
                    {
                        sReturnID = "";
                    }
                }
                else
                {
                    sReturnID = "";
                }
            }

            return sReturnID;
        }

        string AutoIncrementTxt(string sCacheFile, string sFile)
        {
            string sReturnString = "";

            if (sCacheFile.Contains("AUTOINC"))
            {

                if (File.Exists(sFile))
                {
                    return sReturnString = IncFile(sFile);
                }
                else if (File.Exists(sFile) == false)
                {
                    return "1";
                }
            }
            else
            {
                if (File.Exists(sFile))
                {
                    sReturnString = File.ReadAllText(sFile);
                }

            }
            return sReturnString;
        }

        string RecordCalcChainageAlongDefaultLinearFeature(SelteTia.PT3D currentGEOM, string sChainageField)
        {

            string sLines;
            string sCLineJSON = "";
            double dShortestDist = 0;
            double dDistAlong = 0;
            System.Collections.Generic.List<SelteTia.PT3D> catPointList = new System.Collections.Generic.List<SelteTia.PT3D>();

            int iStartChnage = 0;

            System.IO.StreamReader poFile = new System.IO.StreamReader(GetCurrentJob());
            while ((sLines = poFile.ReadLine()) != null)
            {

                string sField = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLines).ToLower();
                int iGetStart = SelteTia.SelteTia.ToInt(SelteTia.SelteTia.ExtractJSONfield("STARTCHN", sLines).ToLower());

                if (sField == "ponpipe" || sField == "alignment")
                {
                    sCLineJSON = sLines;
                }

                if (iGetStart != 0)
                {
                    iStartChnage = iGetStart;
                }

            }
            poFile.Close();



            if (sCLineJSON != "")
            {
                SelteTia.SelteTia.WKTtoPTS(SelteTia.SelteTia.ExtractJSONfield("_GEOM", sCLineJSON), catPointList);

                if (SelteTia.KMTMaths.CalcChainageDownLine(catPointList, currentGEOM, ref dDistAlong, ref dShortestDist))
                {

                  return (iStartChnage +  dDistAlong).ToString("0");

                }
            }
            return "0";
        }

        void CalcManualChainageInput(string sFieldDef)
        {

            if (SelteTia.SelteTia.ExtractJSONfield("DEFAULT", sFieldDef) == "!CHNENTRY")
            {

                List<map.kmtFeature> feafeatures = new map.JobRender(GetCurrentJob(), 0).KMTFeatures();

                double dChainage = SelteTia.SelteTia.ToDouble(_sCellDataReturned);
                double dOffset = 0;

                PT3D ccGeom = SelteTia.KMTMaths.CalcXYDownLine(feafeatures[0].nodeList, dChainage, dOffset);

                _sNewGeom = ccGeom.AsWKT();
                SetGridValue("GEOM", ccGeom.AsWKT());

            }
        }

        string IncFile(string sFile)
        {
            return File.ReadAllText(sFile);

        }

        string GetNextJobBasedFeatureCount(string sFormName, string sFieldName, string sDefault, bool bNoCodition)
        {

            string sLines;
            int iLastID = 0;
            int iHighest = 0;
            string sNewValue;

            string defaultField = GetDefaultFromJSN(sDefault);

            System.IO.StreamReader poFile = new System.IO.StreamReader(GetCurrentJob());


            while ((sLines = poFile.ReadLine()) != null)
            {

                string sValue = SelteTia.SelteTia.ExtractJSONfield(defaultField, sLines).ToLower();

                System.Console.WriteLine(sLines);

                if (sValue != "")
                {
                    int iParsedValue = Convert.ToInt32(sValue);
                    if (bNoCodition)
                    {
                        iLastID = iParsedValue + 1;
                        iHighest = iParsedValue;
                    }
                    else
                    {
                        if (iParsedValue > iHighest || iParsedValue == 0)
                        {
                            iLastID = iParsedValue + 1;
                            iHighest = iParsedValue;
                        }
                    }
                }
            }
            poFile.Close();

            sNewValue = "1";
            if (iLastID != 0)
            {
                sNewValue = iLastID.ToString();
            }


            return sNewValue;
        }

        string GetDefaultFromJSN(string d)
        {
            string sDefault = "";
            string sLine;

            System.IO.StreamReader sFile = new System.IO.StreamReader(SelteTia.SelteTia.GetFormsFolder() + "/" + _sFormName + ".JSN");
            while ((sLine = sFile.ReadLine()) != null)
            {

                string sValue = SelteTia.SelteTia.ExtractJSONfield("Default", sLine);
                string sFileFoid = SelteTia.SelteTia.ExtractJSONfield("_FOID", sLine);

                if (sValue == d)
                {
                    return SelteTia.SelteTia.ExtractJSONfield("FieldName", sLine);
                }
            }

            return "";
        }

        string GetLastChainage(string sFormName, string sRunningSide)
        {

            string sLines;
            string sPreviousJson = "";

            System.IO.StreamReader poFile = new System.IO.StreamReader(GetCurrentJob());
            while ((sLines = poFile.ReadLine()) != null)
            {

                string sJSONClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLines).ToLower();

                if (sJSONClass != "")
                {
                    if (sJSONClass == sFormName.ToLower())
                    {

                        if (sRunningSide == "" ? true : sRunningSide.Contains(SelteTia.SelteTia.ExtractJSONfield("RunningSide", sLines)))
                        {
                            sPreviousJson = sLines;
                        }
                    }
                }
            }
            poFile.Close();

            if (sPreviousJson == "")
            {
                return "0";
            }

            return SelteTia.SelteTia.ExtractJSONfield(FindChainageField(), sPreviousJson).ToLower();
        }

        string GetCurrentJob()
        {
            return SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + _sCurrentJob + ".JFL";
        }



        protected void GenerateDefaultPhoto(string sDefaultPhoto)
        {

            SelteTia.SelteTia.CopyFile(SelteTia.SelteTia.GetKMTFolder() + "/" + sDefaultPhoto, SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + sDefaultPhoto);
        }

        protected override void OnResume()
        {
            base.OnResume();

            _iViewCount++;
            if (_iViewCount > 1)
            {

                if (_bOtherSelected == false)
                {
                    UpdateCell(_sCellDataReturned, false, 0);
                }
                else
                {
                    _bOtherSelected = false;
                }
                //Check for an attribute file taken when spiking

                if (bSpikeIntergration)
                {
                    CheckSpikeAtributes();
                }


            }

        }

        protected void CheckSpikeAtributes()
        {
            string myfile = SelteTia.SelteTia.GetTempFolder() + "/Spikeatributes.txt";


            try
            {
                if (File.Exists(myfile))
                {
                    string jsonattribute;
                    jsonattribute = File.ReadAllText(myfile);
                    string[] splitjsonattribute;
                    splitjsonattribute = jsonattribute.Split('/');

                    foreach (string Item in splitjsonattribute)
                    {
                        string[] s = Item.Split('=');
                        string attributename = s[0];
                        string attributevalue = s[1];

                        SetGridValue(attributename, attributevalue);
                    }// end for each
                }//end if file exists

                _expandableAdapter.NotifyDataSetChanged();

            }
            catch (Exception e)
            {
                SelteTia.SelteTia.WriteToDebug("CheckSpikeAtributes Fail: " + e);
                SelteTia.SelteTia.WriteToDebug("** Most likely Failed loading the atributes to the form");
            }

            try
            {
                File.Delete(myfile);
            }
            catch (Exception e)
            {
                SelteTia.SelteTia.WriteToDebug("CheckSpikeAtributes Fail: " + e);
                SelteTia.SelteTia.WriteToDebug("Failed deleting the spike file");
            }


        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            SelteTia.SelteTia.WriteToDebug("Return Result Receivied: " + resultCode.ToString());

            _bAutoAdvanceNow = _bAutoAdvanceOn;
            String stringEditData = "";
            string _sFieldDefinition = "";
            switch (_iFormType)
            {
                case DEFAULT:
                case SETTINGS:
                case NEW_JOB:
                    _sFieldDefinition = _expandableTableItems[_iSelectedIndex].FieldDefinition;
                    break;
            }

            try
            {
                stringEditData = data.GetStringExtra("EditedData") ?? "Error";
            }
            catch
            {
            }

            string sFieldValue = _expandableTableItems[_iSelectedIndex].FieldDefinition;
            string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", _sFieldDefinition);
            string fieldType = SelteTia.SelteTia.ExtractJSONfield("FieldType", _sFieldDefinition).ToUpper();
            string defaultValue = SelteTia.SelteTia.ExtractJSONfield("Default", _sFieldDefinition);

            if (sFieldValue == "GEOM" && fieldType == "")
            {
                fieldType = "GEOM";
            }

            if (CheckNestedPhoto(sFieldValue))
            {

                fieldType = "PHOTO";

            }


            switch (requestCode)
            {
                case 1: // Unexpanded list is RequestCode 1
                case 2:
                    /* If we expandable list, would be different requestCode.
                    */

                    _iUpdateCell = requestCode;// 1 or 2, could be better as a bool to show if its an expanable list being returned or not
                    if (resultCode == Android.App.Result.Ok)
                    {
                        SelteTia.SelteTia.WriteToDebug("Return Result Ok");

                        switch (fieldType)
                        {
                            case "GEOM":
                                string stringGPSEditData = data.Extras.GetString("ReturnedGEOM", "");
                                _bTrimming = data.Extras.GetBoolean("Trimming", false);

                                bool bentryComplete = data.Extras.GetBoolean("entryComplete", false);
                                _bEntryComplete = bentryComplete;

                                if (bentryComplete)
                                {
                                    CreateLastIDandFinishDataEntry(bentryComplete);
                                    _bOtherSelected = true;
                                    break;
                                }

                                if (_sChildForm != "")
                                {
                                    if (_sFormName.ToLower().Contains("_defect") == false)
                                    {
                                        SetChildGeom(stringGPSEditData);
                                    }
                                    else
                                    {
                                        _defectTempGeom = stringGPSEditData;
                                    }
                                }

                                _sNewGeom = stringGPSEditData;

                                if (stringGPSEditData.Contains("POINT"))
                                {
                                    _sCellDataReturned = stringGPSEditData;
                                }
                                else
                                {
                                    _sCellDataReturned = SetGeomFieldValues(stringGPSEditData, data);
                                }

                                _bAutoAdvanceNow = false; // Means user has moved elsewhere

                                UpdateGEOMAttributes(stringGPSEditData);

                                string chainageField = FindFieldWithDefault("!C");

                                if (chainageField != "")
                                {

                                    CalcChainageAlongDefaultLinearFeature("alignment", SelteTia.SelteTia.WKTtoPT(_sNewGeom), chainageField);
                                }
                                break;
                            case "TEXT":
                                _sCellDataReturned = stringEditData.Trim();
                                break;
                            case "DATE/TIME":

                                _sCellDataReturned = stringEditData;
                                break;
                            case "NUMERIC":
                                _sCellDataReturned = stringEditData;
                                CalcManualChainageInput(_sFieldDefinition);
                                break;
                            case "PHOTO":

                                data.GetStringExtra("SpikeArea");

                                string s = data.GetStringExtra("URL") ?? "Error";
                                _iPhotoNumber = 1;
                                SelteTia.SelteTia.WriteToDebug("Return URL for photo: " + s);
                                _sCellDataReturned = s; // This is so not to write big file String to JSN
                                break;
                            case "LIST":
                                string sListData = data.GetStringExtra("ListData") ?? "Error";

                                int position = data.Extras.GetInt("iListPosition", 0);


                                ClearNestedDependencies(sFieldName);

                                CheckForDeveloperSettings(sFieldName, ref sListData);
                                CheckForClearCache(sFieldName, ref sListData);
                                CheckForListDefectLoad(sFieldName, ref sListData);

                                if (sListData == "<Other>")
                                {
                                    _bOtherSelected = true;
                                    RunEditField("", position, "Enter Other Data", true, 1);
                                }
                                else if (sListData == "<OtherNumeric>")
                                {

                                    _bOtherSelected = true;
                                    RunEditField("", position, "Enter Other Data", false, 1);
                                }

                                else if (data.GetBooleanExtra("List", false))
                                {
                                    _sCellDataReturned = stringEditData;
                                }
                                else
                                {
                                    _sCellDataReturned = sListData;
                                }

                                if (sListData.Contains("ILU"))
                                {
                                    string[] sFullData = sListData.Split('.');
                                    _sILUField = sFullData[0];

                                }

                                if (sFieldName == "RunningSide" && _sCellDataReturned != GetGridValue("RunningSide"))
                                {
                                    SetGridValue("RunningTotal", "");
                                    SetGridValue("IncrementLength", "");
                                    SetGridValue("LastChainage", "");

                                    GetLastChainage(_sFormName, _sCellDataReturned);
                                }

                                if (defaultValue.Contains("!EXTRACOMMENT"))
                                {

                                    string[] concat = defaultValue.Split('-');

                                    AppendToCommentBoxtoField(concat[1], _expandableTableItems[_iSelectedIndex].Heading);
                                }

                                if (sFieldName.Contains("StemDia") && _sCellDataReturned != "NA")
                                {

                                    string RPR = CalcRootProtectionArea(stringEditData, sFieldName);

                                    string RPRField = FindFieldWithDefault("!CALC-RPR");

                                    SetGridValue(RPRField, RPR);

                                }

                                break;
                            case "SKETCH":
                                _sCellDataReturned = data.GetStringExtra("Signature") ?? "Error";
                                break;
                        }//end switch(sFieldType)

                        try
                        {
                            if (data.Extras.GetBoolean("Suspended", false) && SaveNewForm())
                            {
                                CreateLastIDandFinishDataEntry(false);
                            }
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine(e);
                        }
                    }

                    if (data != null && data.GetBooleanExtra("IsSegmentation", false))
                    {
                        if (SaveNewForm())
                        {
                            SaveSegmentaitonData();
                            CreateLastIDandFinishDataEntry(false);
                        }
                    }

                    if (resultCode == Android.App.Result.Canceled)
                    {
                        SelteTia.SelteTia.WriteToDebug("Return Result Canceled");
                        _sCellDataReturned = "Error"; // To know the difference when returned or when list is set to Error
                        _bAutoAdvanceNow = false; // Means user has moved elsewhere
                    }
                    break;

            }

        }

        string CheckForJoin(string sFieldDef)
        {
            string join = "";

            List<string> joinlist = new List<string>();
            if (sFieldDef.Contains("!JOIN"))
            {
                string jointext = "!JOIN ";
                string[] fields = sFieldDef.Replace(jointext, "").Split("+");

                foreach (string s in fields)
                {
                    string val = GetGridValue(s.TrimEnd());
                    if(val != "")
                    {
                        joinlist.Add(val);
                    }
                    
                }

                joinlist.ForEach(x => join += x + "-");

                join = join.TrimEnd('-');
                
            }

            return join;
        }

        void SaveSegmentaitonData()
        {
            SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/SegmentationJson.txt", _sNewJsonLine);
        }

        void CheckForListDefectLoad(string sFieldName, ref string returnList)
        {
            if(returnList.StartsWith("Complete"))
            {
                string[] strings = returnList.Split(' ');
                if(strings.Length == 3)
                {
                    string newForm = strings[1];
                    _sChildForm = strings[1];
                    if (File.Exists(SelteTia.SelteTia.GetFormsFolder() + "/" + newForm + ".JSN"))
                    {
                        if (SaveNewForm())
                        {
                            CreateListDefectParentID();
                            CreateListDefectFieldName(sFieldName);
                            FinishDataEntry(null, false, false);
                        }
                    }
                    else
                    {
                        Alert("Error", newForm + " does not exist");
                        returnList = "Error loading " + newForm;
                    }

                }
            }

        }

        protected void CreateListDefectParentID()
        {

            try
            {
                string s = _sGuid + "/" + _sFormName;

                File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DefectListParentID.TXT", s);

            }
            catch (Exception ex)
            {

                SelteTia.SelteTia.WriteToDebug("Creating Cache Failed:" + ex.Message);

            }
        }

        protected void DeleteListDefectParentID()
        {


            string sFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DefectListParentID.TXT";

            if (File.Exists(sFile))
            {
                SelteTia.SelteTia.DeleteFile(sFile);
            }

        }

        protected void DeleteListChildDefectID()
        {


            string sFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "lastChildID.TXT";

            if (File.Exists(sFile))
            {
                SelteTia.SelteTia.DeleteFile(sFile);
            }

        }

        protected void CreateListDefectFieldName(string sFieldName)
        {

            try
            {

                File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DefectListFieldName.TXT", sFieldName);

            }
            catch (Exception ex)
            {

                SelteTia.SelteTia.WriteToDebug("Creating Cache Failed:" + ex.Message);

            }
        }

        protected void DeleteListDefectFieldName()
        {

            string sFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DefectListFieldName.TXT";

            if (File.Exists(sFile))
            {
                SelteTia.SelteTia.DeleteFile(sFile);
            }

        }

        string SetGeomFieldValues(string sNewGEOM, Intent data)
        {
            string sReturnValue = "";
            if (sNewGEOM.Contains("LINESTRING") || sNewGEOM.Contains("POLYGON"))
            {
                if (SelteTia.SelteTia.getCharCount(_sNewGeom, ",") > 0)
                {
                    sReturnValue = "Nodes: " + (SelteTia.SelteTia.getCharCount(sNewGEOM, ",") + 1);
                }
                else
                {
                    sReturnValue = "Tap to record feature";
                }


                string startGEOM = GetGridValue("GeomStart");
                string endGEOM;

                if (startGEOM == "")
                {
                    startGEOM = data.GetStringExtra("startGEOM");
                    SetGridValue("GeomStart", startGEOM);

                }

                endGEOM = data.GetStringExtra("endGEOM");

                if (endGEOM != "01/01/0001 00:00:00")
                {

                    SetGridValue("GeomEnd", endGEOM);
                }

            }
            else  if(sNewGEOM == "")
            {
                sReturnValue = "Tap to record feature";
            }

            return sReturnValue;

        }

        void CheckForClearCache(string sFieldName, ref string returnList)
        {
            bool clear = false;
            bool ftp = false;
            if (sFieldName == "CLEARCACHE")
            {
                if (returnList == "Clear and queue messages")
                {
                    clear = true;
                }
                else if (returnList == "Send to FTP")
                {
                    ftp = true;
                }
                string[] fileEntries = Directory.GetFiles(SelteTia.SelteTia.GetCacheFolder(false), "*.MSG");

                if (fileEntries.Length != 0)
                {
                    if (clear)
                    {

                        foreach (string f in fileEntries)
                        {
                            string outboxFile = SelteTia.SelteTia.GetOutBoxFolder() + "/" + Path.GetFileName(f);

                            SelteTia.SelteTia.CopyFile(f, outboxFile);
                            SelteTia.SelteTia.DeleteFile(f);

                        }
                    }

                    returnList = "";

                }
                else
                {
                    Alert("Error", "No files to clear");
                }

                if (ftp)
                {
                    SendMSGFilesTOFTP(fileEntries);
                }

            }
        }

        async void SendMSGFilesTOFTP(string[] fileEntries)
        {
            Rebex.Net.Sftp client = new Rebex.Net.Sftp();

            string Dir = "/cache/" + SelteTia.SelteTia.GetConfigSetting("USERNAME");
            await client.ConnectAsync("ie1.hostedftp.com", 22);
            await client.LoginAsync("K-" + SelteTia.SelteTia.GetConfigSetting("COMPANY"), "<SFTP_PASSWORD>");


            if (await client.DirectoryExistsAsync(Dir) == false)
            {
                await client.CreateDirectoryAsync("/cache/" + SelteTia.SelteTia.GetConfigSetting("USERNAME"));

            }

            foreach (string s in fileEntries)
            {

                string ftpLocation = Dir + "/" + Path.GetFileName(s);

                await client.PutFileAsync(s, ftpLocation);

            }

            string[] logFiles = Directory.GetFiles(SelteTia.SelteTia.GetLogFolder());

            foreach (string s in logFiles)
            {

                string ftpLocation = Dir + "/" + Path.GetFileName(s);

                await client.PutFileAsync(s, ftpLocation);

            }

            string configFile = SelteTia.SelteTia.GetConfigFile();

            await client.PutFileAsync(configFile, Dir + "/" + Path.GetFileName(configFile));



        }

        void CheckForDeveloperSettings(string sFieldName, ref string returnList)
        {

            if (sFieldName == "MOCKLOCATION")
            {
                if (returnList == "Android Settings")
                {

                    if (Android.Provider.Settings.Secure.GetInt(ContentResolver, Android.Provider.Settings.Secure.DevelopmentSettingsEnabled, 0) == 1)
                    {

                        StartActivity(new Intent(Android.Provider.Settings.ActionApplicationDevelopmentSettings));

                    }
                    else
                    {

                        AlertDialog.Builder alert = new AlertDialog.Builder(this);

                        alert.SetTitle("It looks like developer options isn't enabled.");
                        alert.SetMessage("To enable developer settings click Ok, then Software info and click the build number tab 5 times. After this please retart the app to complete.");
                        alert.SetPositiveButton("Ok", (senderAlert, args) =>
                        {
                            StartActivity(new Intent(Android.Provider.Settings.ActionDeviceInfoSettings));
                        });

                        RunOnUiThread(() =>
                        {
                            alert.Show();
                        });
                    }

                }
                returnList = "";
            }


        }

        void AppendToCommentBoxtoField(string sField, string sFieldListName)
        {
            string sComment = "";
            string[] fileEntries = Directory.GetFiles(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()));
            bool clear = false;



            foreach (string fileName in fileEntries)
            {
                if (fileName.Contains("kmtCommentBox-CLEAR.TXT"))
                {
                    File.Delete(fileName);
                    clear = true;
                }
            }
            foreach (string fileName in fileEntries)
            {
                if (fileName.Contains("kmtCommentBox-" + sFieldListName))
                {
                    sComment = sComment + File.ReadAllText(fileName);
                    File.Delete(fileName);
                }

                sComment = sComment.Replace("BACKSLASH", "/");
            }

            string currentVale = GetGridValue(sField);

            if (currentVale == "")
            {
                if (sComment == "NA, ")
                {
                    _bNASelected = true;
                    return;
                }

                SetGridValue(sField, sComment);
            }
            else
            {
                if (clear)
                {
                    currentVale = "";

                }
                SetGridValue(sField, currentVale + sComment);
            }


        }

        string GetStreamNodes(string GEOM, string sFieldName, bool bFirst)
        {
            if (GEOM == "") return "";
            List<SelteTia.PT3D> poPTs = new List<SelteTia.PT3D>();
            List<string> testList = new List<string>();
            SelteTia.SelteTia.WKTtoPTS(GEOM, poPTs);
            SelteTia.PT3D one = poPTs.First();
            SelteTia.PT3D two = poPTs.Last();

            string jsonLine;

            string sNodePoint = "";

            System.IO.StreamReader file =
                new System.IO.StreamReader(GetCurrentJob());

            while ((jsonLine = file.ReadLine()) != null)
            {
                string feature = SelteTia.SelteTia.ExtractJSONfield("_GEOM", jsonLine);

                if (feature.StartsWith("POINT"))
                {

                    SelteTia.PT3D poPT = SelteTia.SelteTia.WKTtoPT(feature);

                    if (bFirst)
                    {
                        if (poPT.x == one.x && poPT.y == one.y)
                        {

                            sNodePoint = jsonLine;

                        }
                    }
                    else
                    {

                        if (poPT.x == two.x && poPT.y == two.y)
                        {

                            sNodePoint = jsonLine;
                        }

                    }
                }

            }

            file.Close();

            return SelteTia.SelteTia.ExtractJSONfield(sFieldName, sNodePoint);

        }

        string FindFieldWithDefault(string sDefault)
        {
            if (_expandableTableItems.Count != 0)
            {
                foreach (FormEntryDef lee in _expandableTableItems)
                {

                    string sField = lee.FieldDefinition;

                    string sEntryDefault = SelteTia.SelteTia.ExtractJSONfield("Default", sField);

                    if (sEntryDefault.ToUpper() == (sDefault.ToUpper()))
                    {
                        return SelteTia.SelteTia.ExtractJSONfield("FieldName", sField);
                    }

                }
            }
            return "";
        }

        string FindFieldWithDesct(string sFieldName)
        {
            if (_expandableTableItems.Count != 0)
            {
                foreach (FormEntryDef lee in _expandableTableItems)
                {

                    string sField = lee.FieldDefinition;

                    string feildName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sField);

                    if (feildName.ToUpper() == (sFieldName.ToUpper()))
                    {
                        return SelteTia.SelteTia.ExtractJSONfield("FieldDesc", sField);
                    }

                }
            }
            return "";
        }

        string FindFieldFromDesc(string sDesc)
        {
            if (_expandableTableItems.Count != 0)
            {
                foreach (FormEntryDef lee in _expandableTableItems)
                {

                    string sField = lee.FieldDefinition;

                    string sEntryDefault = SelteTia.SelteTia.ExtractJSONfield("FieldDesc", sField);

                    if (sEntryDefault.ToUpper() == (sDesc.ToUpper()))
                    {
                        return SelteTia.SelteTia.ExtractJSONfield("FieldName", sField);
                    }

                }
            }
            return "";
        }

        string FindChainageField()
        {
            string jsonLine;

            System.IO.StreamReader file =
                new System.IO.StreamReader(_sFormPath);
            while ((jsonLine = file.ReadLine()) != null)
            {

                string s = SelteTia.SelteTia.ExtractJSONfield("Default", jsonLine);
                if (s.ToLower() == "!c")
                {

                    return SelteTia.SelteTia.ExtractJSONfield("FieldName", jsonLine).ToLower();

                }
            }
            file.Close();

            return "";
        }

        void CalcChainageAlongDefaultLinearFeature(string sFeature, SelteTia.PT3D pointClicked, string sChainageField)
        {

            string sLines;
            string sCLineJSON = "";
            double dShortestDist = 0;
            double dDistAlong = 0;
            System.Collections.Generic.List<SelteTia.PT3D> catPointList = new System.Collections.Generic.List<SelteTia.PT3D>();

            bool bOppDir = false;

            string sRunningSide = GetGridValue("RunningSide");

            //Reverse alignemnt for its other side
            if (sRunningSide.Contains("1|"))
            {
                bOppDir = true;
            }

            System.IO.StreamReader poFile = new System.IO.StreamReader(GetCurrentJob());
            while ((sLines = poFile.ReadLine()) != null)
            {

                string sField = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLines).ToLower();

                if (sField == sFeature.ToLower())
                {
                    sCLineJSON = sLines;
                }

            }
            poFile.Close();



            if (sCLineJSON != "")
            {
                SelteTia.SelteTia.WKTtoPTS(SelteTia.SelteTia.ExtractJSONfield("_GEOM", sCLineJSON), catPointList);

                if (bOppDir)
                {
                    catPointList.Reverse();
                }

                if (SelteTia.KMTMaths.CalcChainageDownLine(catPointList, pointClicked, ref dDistAlong, ref dShortestDist))
                {

                    double iDistAlong = dDistAlong + _iStartChainage;
                    SetGridValue(sChainageField, iDistAlong.ToString("0"));

                }
            }

            if (sRunningSide != "")
            {

                string sPreviousChainage = GetLastChainage(_sFormName, sRunningSide);

                SetGridValue("LastChainage", sPreviousChainage);

                SetGridValue("IncrementLength", (dDistAlong - SelteTia.SelteTia.ToDouble(sPreviousChainage)).ToString("0"));

                SelteTia.PT3D pt = SelteTia.KMTMaths.CalcXYDownLine(catPointList, dDistAlong, -20);

                _sNewGeom = pt.AsWKT();

            }
        }

        bool CheckNestedPhoto(string cellDef)
        {

            string arrayList = "";

            string temp = SelteTia.SelteTia.ExtractJSONfield("NestedField", cellDef);

            if (temp != "")
            {
                arrayList = GenertateNestedSelectionList(temp, cellDef);

                if (arrayList == "")
                {
                    arrayList = SelteTia.SelteTia.ExtractJSONfield("ListEntries", cellDef);
                }

                if (arrayList == "!PHOTO")
                {

                    return true;
                }

                return false;
            }
            return false;

        }

        protected void ClearNestedDependencies(string sParentField)
        {
            for (int i = 0; i < _expandableTableItems.Count; i++)
            {
                string field = _expandableTableItems[i].FieldDefinition;
                if (SelteTia.SelteTia.ExtractJSONfield("NestedField", field) == sParentField)
                {
                    _expandableTableItems[i].FieldValue = "";
                }
            }
        }

        string CheckForILUEntrys(string cellName, string sListDef)
        {
            string[] formList = Directory.GetFiles(SelteTia.SelteTia.GetFormsFolder());

            foreach (string s in formList)

                if (sListDef == Path.GetFileName(s))
                {
                    StreamReader t = new StreamReader(s);
                    return t.ReadToEnd();

                }

            return "";
        }

        void ExtractILUInput(string _sCellDataReturned)
        {
            if (_expandableTableItems[_iSelectedIndex].Heading == _sILUField)
            {

            }
        }

        protected void UpdateGEOMAttributes(string sValue)
        {
            List<SelteTia.PT3D> testList = new List<SelteTia.PT3D>();
            double dTotalDistance = 0;
            for (int i = 0; i < _expandableTableItems.Count; i++)
            {
                string sField = _expandableTableItems[i].FieldDefinition;
                string sDefault = SelteTia.SelteTia.ExtractJSONfield("Default", sField);
                string sCellField = FindFieldWithDefault(sDefault);
                SelteTia.SelteTia.WKTtoPTS(sValue, testList);

                if (sDefault == "!AREA")
                {
                    dTotalDistance = SelteTia.SelteTia.CalcTotalArea(testList);
                    UpdateCell(dTotalDistance.ToString("0.000"), true, _expandableTableItems[i].TopLevelGroupPosition);
                    
                }
                else if (sDefault == "!LENGTH")
                {
                    bool bIsPoly = false;
                    if (sValue.Contains("POLYGON"))
                    {
                        bIsPoly = true;
                    }

                    dTotalDistance = SelteTia.SelteTia.CalcTotalLength(testList, bIsPoly);
                    UpdateCell(dTotalDistance.ToString("0.000"), true, _expandableTableItems[i].TopLevelGroupPosition);
                }
                else if (sDefault.StartsWith("START,"))
                {
                    SetGridValue(sCellField, GetStreamNodes(sValue, SelteTia.SelteTia.getCSVField(1, sDefault, ","), true));

                }
                else if (sDefault.StartsWith("END,"))
                {
                    SetGridValue(sCellField, GetStreamNodes(sValue, SelteTia.SelteTia.getCSVField(1, sDefault, ","), false));

                }
                else
                {
                    string newdef = GenerateGeomDefaultValue(sField, sValue);
                    if (sDefault != newdef)
                    {
                        SetGridValue(sCellField, newdef);
                    }
                }

            }
        }

        void ConvetCoord(SelteTia.PT3D pts, out double dlat, out double dlong, out double dalt)
        {
            SelteTia.UKCoordSys cs = new SelteTia.UKCoordSys();
            string projection = SelteTia.SelteTia.GetConfigSetting("PROJECTION");
            var cHem = SelteTia.SelteTia.GetConfigSetting("HEMCODE");

            cs.SetCoordSystem(projection, SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");
            cs.ENZToLatLngAlt(pts.x, pts.y, pts.z, out dlat, out dlong, out dalt, cHem);
        }

        string GenerateGeomDefaultValue(string sFieldDef, string sNewGeom)
        {
            string sDefaultValue = SelteTia.SelteTia.ExtractJSONfield("Default", sFieldDef);
            string field = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDef);

            double sLongA = 0;
            double sLatA = 0;
            double sAltA = 0;

            ISharedPreferences phonePrefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            ISharedPreferences extraPrefs = GetSharedPreferences("LocationExtra.preferences", FileCreationMode.Private);

            SelteTia.PT3D anchorPOINT = SelteTia.SelteTia.WKTtoPT(sNewGeom);

            ConvetCoord(anchorPOINT, out sLatA, out sLongA, out sAltA);

            switch (sDefaultValue)
            {
                case "!SATS":
                    sDefaultValue = phonePrefs.GetString("satellites", "0");
                    break;
                case "!QA":
                    sDefaultValue = "Pen";
                    break;

                case "!AREA":
                    sDefaultValue = "0";
                    break;
                case "!DEPTH":

                    sDefaultValue = "0";
                    break;

                case "!LENGTH": //Calculated later
                    sDefaultValue = "0";
                    break;

                case "!FOID":
                    sDefaultValue = _sGuid;
                    break;
                case "!LAT":
                    sDefaultValue = sLatA.ToString("0.00000000");
                    break;
                case "!LNG":
                    sDefaultValue = sLongA.ToString("0.00000000");
                    break;
                case "!ALT":
                    sDefaultValue = sAltA.ToString("0.000");
                    break;
                case "!E":
                    sDefaultValue = anchorPOINT.x.ToString("0.000");
                    break;
                case "!N":
                    sDefaultValue = anchorPOINT.y.ToString("0.000");
                    break;

                default:

                    if (sDefaultValue.Contains("!CALC") && !sDefaultValue.ToUpper().Contains("!CALC-MAX") && !sDefaultValue.ToUpper().Contains("!CALC-MIN") && !sDefaultValue.ToUpper().Contains("!CALC-SIGTEST") && !sDefaultValue.ToUpper().Contains("!CALC-SIGPASS") && !sDefaultValue.ToUpper().Contains("!CALC-PASSFAIL") && !sDefaultValue.ToUpper().Contains("!CALC-RPR"))
                    {
                        sDefaultValue = "0";
                    }

                    if (sDefaultValue.Contains("!LS"))
                    {
                        string[] forDefault = sDefaultValue.Split('.');
                        sDefaultValue = extraPrefs.GetString(forDefault[1], "");
                    }


                    if (sDefaultValue.Contains("!INPOLY"))
                    {
                        sDefaultValue = CheckIfPointIsInPolyGone(sDefaultValue);
                    }

                    break;
                case "!ACC":
                    sDefaultValue = phonePrefs.GetString("Accuracy", "0");
                    break;
                case "!Z":
                    sDefaultValue = anchorPOINT.z.ToString("0.000");
                    break;
                case "!OND":
                    sDefaultValue = extraPrefs.GetString("ondulation", "0");
                    break;
                case "!MSL":
                    sDefaultValue = extraPrefs.GetString("mslHeight", "0");
                    break;
                case "!CH":

                    SelteTia.PT3D pt = SelteTia.SelteTia.WKTtoPT(_sNewGeom);

                    if (pt != null)
                    {
                        sDefaultValue = RecordCalcChainageAlongDefaultLinearFeature(new SelteTia.PT3D(pt.x, pt.y, pt.z), field);
                    }
                    else
                    {
                        sDefaultValue = "0";
                    }

                    break;

            } // end switch
            return sDefaultValue;
        }

        protected void ExpandableListDataType(int ListPosition)
        {
            SelteTia.SelteTia.WriteToDebug("Expand List Type");

            string cellData = _expandableTableItems[ListPosition].FieldValue;

            string cellDef = _expandableTableItems[ListPosition].FieldDefinition;
            string cellDefSplit = _expandableTableItems[ListPosition].FieldDescription;
            string cellName = _expandableTableItems[ListPosition].Heading;

            SelteTia.SelteTia.WriteToDebug("About to proccess list click");

            string fieldType = SelteTia.SelteTia.ExtractJSONfield("FieldType", cellDef);

            if (cellDef == "GEOM" && fieldType == "")
            {
                fieldType = "GEOM";
            }

            _iSelectedIndex = ListPosition; // Needs to be kept in memory for when the user has finnished with the onewhat they are doing like editing

            SelteTia.SelteTia.WriteToDebug("Proccessing list click");
            if (IsReadOnly(cellDef) == false)
            {
                ProcessListClick(fieldType.ToUpper(), cellData, cellDef, ListPosition, cellName, 1);
            }
            else
            {
                GenerateReadOnlyDefaultClicks(cellDef);
                Toast.MakeText(this, cellName + " is read only.", ToastLength.Short).Show();
            }

            

        }

        private void GenerateReadOnlyDefaultClicks(string cellDef)
        {
            string value = "";
            string sDefaultField = FindFieldWithDefault(SelteTia.SelteTia.ExtractJSONfield("DEFAULT", cellDef));


            if (cellDef.Contains("!CALC-RPR"))
            {
                value = CalcRootProtectionArea("", "");
            }


            if (value != "")
            {
                SetGridValue(sDefaultField, value);
                _expandableAdapter.NotifyDataSetChanged();
            }


        }

        protected async void ProcessListClick(string sFieldType, string cellData, string cellDef, int iListPosition, string cellName, int iReturnType)
        {
            SelteTia.SelteTia.WriteToDebug(sFieldType + " : Proccessing Click");

            string fieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", _expandableTableItems[iListPosition].FieldDefinition);
            string sDefault = SelteTia.SelteTia.ExtractJSONfield("Default", _expandableTableItems[iListPosition].FieldDefinition);

            switch (sFieldType)
            {
                case "GEOM":


                    var intent = new Intent(this, typeof(MapControllerV2));
                    intent.PutExtra("GoToRecord", false);
                    if (_sFeatureType == "Linear")
                    {
                        intent.PutExtra("MapType", (int)SelteTia.KMTMap.KMTMapType.Line);
                    }
                    else if (_sFeatureType == "Area")
                    {
                        intent.PutExtra("MapType", (int)SelteTia.KMTMap.KMTMapType.Polygon);
                    }
                    else
                    {
                        intent.PutExtra("MapType", (int)SelteTia.KMTMap.KMTMapType.Point);
                    }

                    intent.PutExtra("ExistingGEOM", _sNewGeom);
                    intent.PutExtra("FeatureName", _sFormName);


                    intent.PutExtra("FOID", _sGuid);
                    StartActivityForResult(intent, iReturnType);
                    OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);
                    break;
                case "PHOTO":
                    try
                    {

                        Intent photoIntent = new Intent(this, typeof(CameraField));

                        if (_expandableTableItems[iListPosition].Heading.ToLower().Contains("spike"))
                        {
                            bSpikeIntergration = true;
                        }
                        else
                        {
                            bSpikeIntergration = false;
                        }

                        photoIntent.PutExtra("SpikePhoto", bSpikeIntergration);
                        photoIntent.PutExtra("JPEGName", MKNicePhotoName(_sFormName, fieldName, _sGuid));
                        photoIntent.PutExtra("ExisitngValue", SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + cellData);
                        photoIntent.PutExtra("CurrentForm", _sFormName);
                        photoIntent.PutExtra("Fieldname", cellName);
                        photoIntent.PutExtra("PhotoNum", _iPhotoNumber);
                        StartActivityForResult(photoIntent, iReturnType);
                        OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

                    }
                    catch (Exception e)
                    {
                        SelteTia.SelteTia.WriteToDebug("PHOTO Field failed: " + e.Message);
                    }
                    break;

                case "TEXT":
                    string jointxt = "";
                    if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-SIGPASS"))
                    {

                        jointxt = SigPass(iListPosition);
                        RunEditField(jointxt, iListPosition, cellName, true, iReturnType);
                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-PASSFAIL"))
                    {

                        jointxt = SigPassFail(iListPosition);
                        RunEditField(jointxt, iListPosition, cellName, true, iReturnType);
                    }
                    else if (_expandableTableItems[iListPosition].Heading == "Barcode")
                    {
                        CheckBarCodeScan(iListPosition, _expandableTableItems[iListPosition].Heading);
                    }
                    else if (sDefault.Contains("!JOIN"))
                    {
                        jointxt = CheckForJoin(sDefault);
                        RunEditField(jointxt, iListPosition, cellName, true, iReturnType);
                    }
                    else
                    {
                        RunEditField(cellData, iListPosition, cellName, true, iReturnType);
                    }


                    break;
                case "NUMERIC":
                    string sigtest = "";
                    if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-SIGTEST"))
                    {
                        sigtest = SigTest(iListPosition);
                        RunEditField(sigtest, iListPosition, cellName, false, iReturnType);

                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-MAX"))
                    {
                        sigtest = SigMax(iListPosition);
                        RunEditField(sigtest, iListPosition, cellName, false, iReturnType);

                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-MIN"))
                    {
                        sigtest = SigMin(iListPosition);
                        RunEditField(sigtest, iListPosition, cellName, false, iReturnType);

                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-LABELMAX"))
                    {
                        sigtest = SigLabelMax(iListPosition);
                        RunEditField(sigtest, iListPosition, cellName, false, iReturnType);

                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.ToUpper().Contains("!CALC-RPR"))
                    {
                        sigtest = CalcRootProtectionArea("", "");
                        RunEditField(sigtest, iListPosition, cellName, false, iReturnType);
                    }
                    else if  (_expandableTableItems[iListPosition].FieldDefinition.Contains("!CALCFUNC CalcSum"))
                    {
                        sigtest = CalcSumMultipleFields(SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition));
                        RunEditField(sigtest, iListPosition, cellName, false, iReturnType);

                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.Contains("!CALC"))
                    {
                        try
                        {
                            double sTotal = CalculateFields(_expandableTableItems[iListPosition].FieldDefinition);
                            RunEditField(sTotal.ToString(), iListPosition, cellName, false, iReturnType);
                        }
                        catch (Exception e)
                        {

                        }
                    }
                    else if (fieldName.Contains("TALLY"))
                    {
                        SetTallyValue(fieldName);
                    }
                    else
                    {
                        RunEditField(cellData, iListPosition, cellName, false, iReturnType);
                    }
                    break;
                case "DATE/TIME":
                    if (_expandableTableItems[iListPosition].Heading.Contains("Time"))
                    {
                        Intent arteIntent = new Intent(this, typeof(TimePicker));
                        arteIntent.PutExtra("CellData", cellData);
                        arteIntent.PutExtra("title", _expandableTableItems[iListPosition].FieldDescription);
                        StartActivityForResult(arteIntent, iReturnType);
                    }
                    else if (_expandableTableItems[iListPosition].FieldDefinition.Contains("!CALC"))
                    {
                        try
                        {
                            DateTime sTotal = CalculateDateField(_expandableTableItems[iListPosition].FieldDefinition);
                            RunEditField(sTotal.ToString(), iListPosition, cellName, false, iReturnType);
                        }
                        catch (Exception e)
                        {

                        }

                    }
                    else
                    {
                        Intent arteIntent = new Intent(this, typeof(DatePicker));
                        arteIntent.PutExtra("CellData", cellData);
                        arteIntent.PutExtra("title", _expandableTableItems[iListPosition].FieldDescription);
                        StartActivityForResult(arteIntent, iReturnType);
                    }
                    
                    System.Console.WriteLine("DATE*** DATE SHOW *******");

                    break;
                case "LIST":


                    //This sets default
                    string sListDefinition = "";
                    string nestedField = SelteTia.SelteTia.ExtractJSONfield("NestedField", cellDef);
                    string multiSelect = SelteTia.SelteTia.ExtractJSONfield("MultiSelect", cellDef);

                    if (nestedField != "")
                    {
                        sListDefinition = GenertateNestedSelectionList(nestedField, cellDef);
                    }
                    if (sListDefinition == "")
                    {
                        sListDefinition = SelteTia.SelteTia.ExtractJSONfield("ListEntries", cellDef);
                    }

                    if (sListDefinition == "!PHOTO")
                    {
                        Intent photoIntent = new Intent(this, typeof(CameraField));
                        photoIntent.PutExtra("SpikePhoto", bSpikeIntergration);
                        photoIntent.PutExtra("JPEGName", MKNicePhotoName(_sFormName, fieldName, _sGuid));
                        photoIntent.PutExtra("ExisitngValue", SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + cellData);
                        photoIntent.PutExtra("CurrentForm", _sFormName);
                        photoIntent.PutExtra("Fieldname", cellName);
                        StartActivityForResult(photoIntent, iReturnType);
                        OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);
                        break;
                    }

                    if (sListDefinition.Contains("!JOIN"))
                    {
                        sListDefinition = GenerateJoinDefault(sListDefinition);
                    }

                    sListDefinition = ReplaceListMarkers(sListDefinition, cellData);
                    string sTextILU = CheckForILUEntrys(cellName, sListDefinition);

                    if (sTextILU != "")
                    {
                        sListDefinition = sTextILU;
                    }

                    if (sDefault == "!FILTER")
                    {
                        ShowFilter(sListDefinition, iListPosition);

                    }
                    else
                    {
                        var ListIntent = new Intent(this, typeof(FormListProperty));
                        ListIntent.PutExtra("ListDef", sListDefinition);
                        ListIntent.PutExtra("Fieldname", cellName);
                        ListIntent.PutExtra("iListPosition", iListPosition);
                        ListIntent.PutExtra("CellData", cellData);

                        if (sDefault.Contains("!EXTRACOMMENT"))
                        {
                            ListIntent.PutExtra("kmtComment", true);
                        }
                        else
                        {
                            ListIntent.PutExtra("kmtComment", false);
                        }

                        ListIntent.PutExtra("CellData", cellData);

                        if (multiSelect != "")
                        {
                            ListIntent.PutExtra("MutliSelect", true);
                        }

                        StartActivityForResult(ListIntent, iReturnType);
                        OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);
                    }


                    break;
                case "SKETCH":

                    Intent signatureintent = new Intent(this, typeof(SignatureActivity));
                    signatureintent.PutExtra("CurrentForm", _sFormName);
                    signatureintent.PutExtra("title", _expandableTableItems[iListPosition].FieldDescription);
                    signatureintent.PutExtra("GUID", _sGuid);

                    string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", _expandableTableItems[iListPosition].FieldDefinition);



                    signatureintent.PutExtra("Fieldname", sFieldName);

                    StartActivityForResult(signatureintent, iReturnType);
                    OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);
                    break;
                case "MAPS":

                    double gpsLat = 0;
                    double gpsLong = 0;
                    double gpsAlt = 0;

                    double featLat = 0;
                    double featLong = 0;
                    double featAlt = 0;

                    foreach (FormEntryDef listCell in _expandableTableItems)
                    {
                        if(listCell.Heading == "_GEOM")
                        {



                            ISharedPreferences ProperSharedPefs;
                            ProperSharedPefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);

                            string ne = ProperSharedPefs.GetString("Easting", "");
                            string nn = ProperSharedPefs.GetString("Northing", "");
                            string nz = ProperSharedPefs.GetString("Level", "");

                            PT3D p = SelteTia.SelteTia.WKTtoPT(listCell.FieldValue);

                            

                            SelteTia.UKCoordSys cs = new SelteTia.UKCoordSys();
                            string projection = SelteTia.SelteTia.GetConfigSetting("PROJECTION");

                            var cHem = SelteTia.SelteTia.GetConfigSetting("HEMCODE");

                            cs.SetCoordSystem(projection, SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");
                            cs.ENZToLatLngAlt(p.x, p.y, p.z, out featLat, out featLong, out featAlt,cHem);

                            cs.ENZToLatLngAlt(SelteTia.SelteTia.ToDouble(ne), SelteTia.SelteTia.ToDouble(nn), SelteTia.SelteTia.ToDouble(nz), out gpsLat, out gpsLong, out gpsAlt,cHem);

                            break;
                        }
                    }

                    var uri = Android.Net.Uri.Parse(String.Format(System.Globalization.CultureInfo.InvariantCulture, "http://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", gpsLat, gpsLong, featLat, featLong));

                    var intent2 = new Intent(Android.Content.Intent.ActionView, uri);

                    intent2.SetPackage("com.google.android.apps.maps");

                    if (intent2.ResolveActivity(PackageManager) != null)
                    {
                        StartActivity(intent2);
                    }

                    break;
                default:
                        if(iReturnType == 2)
                        {
                            IncrementToNextField(iListPosition + 1);
                        }

                    break;

            }// end switch

        }

        void SetTallyValue(string cellName)
        {

            int iTally = SelteTia.SelteTia.ToInt(GetGridValue(cellName));

            if (_addTally)
            {
                iTally++;
            }
            else
            {
                if (iTally != 0)
                {
                    iTally--;
                }
            }

            SetGridValue(cellName, iTally.ToString());
        }

        string CalcRootProtectionArea(string sFieldValue, string sFieldName)
        {
            double rpr;
            int treeMultiplyValue = 12; //May not be scale for all trees


            string sLifeStage = GetGridValue("Life Stage");
            double stemDiameterAverage = 0;
            int iStemCount = SelteTia.SelteTia.ToInt(GetGridValue("StemCnt"));

            if (iStemCount == 1)
            {
                double thisDuameter = 0;

                if (sFieldValue != "" && sFieldValue != "Error")
                {
                    thisDuameter = SelteTia.SelteTia.ToDouble(sFieldValue) / 1000;
                }
                else
                {

                    thisDuameter = (SelteTia.SelteTia.ToDouble(GetGridValue("StemDia1")) / 1000);
                }

                stemDiameterAverage = thisDuameter;

                rpr = thisDuameter * treeMultiplyValue;
            }
            else if (iStemCount < 6)
            {
                double sum = 0;

                for (int i = 1; i <= iStemCount; i++)
                {
                    string fLbl = "StemDia" + i.ToString();

                    double anotherOne = 0;

                    if (fLbl == sFieldName && sFieldValue != "" && sFieldValue != "Error")
                    {

                        anotherOne = SelteTia.SelteTia.ToDouble(sFieldValue) / 1000;
                    }
                    else
                    {

                        anotherOne = (SelteTia.SelteTia.ToDouble(GetGridValue(fLbl)) / 1000);

                    }


                    sum = sum + (anotherOne * anotherOne);

                }

                stemDiameterAverage = Math.Sqrt(sum);

                rpr = Math.Sqrt(sum) * treeMultiplyValue;


            }
            else
            {
                double thisDuameter = (SelteTia.SelteTia.ToDouble(GetGridValue("StemDia1")) / 1000);
                double sStemCnt = SelteTia.SelteTia.ToDouble(GetGridValue("StemCnt"));

                double sumTogether = thisDuameter * thisDuameter * sStemCnt;
                stemDiameterAverage = Math.Sqrt(sumTogether);
                rpr = Math.Sqrt(sumTogether) * treeMultiplyValue;

            }

            SelteTia.SelteTia.WriteCompleteFile(Path.Combine(SelteTia.SelteTia.GetCacheFolder(false), "AvFirth.TXT"), (stemDiameterAverage * 1000).ToString("0"));
           
            if(rpr > 15) // Max RPR
            {
                rpr = 15;
            }
                
            return rpr.ToString("0.000");

        }

        string SigMin(int iListPosition)
        {

            

            List<string> cells = SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition).Split('+').ToList();
            cells.RemoveAt(0);
            List<double> inputs = new List<double>();

            foreach (string sCell in cells)
            {
                double sInput = SelteTia.SelteTia.ToDouble(GetGridValue(sCell));
                if (sInput != 0)
                {
                    inputs.Add(sInput);
                }

            }

            double sMin = 0;
            if (inputs.Count > 0)
            {
                 sMin = inputs.Min();
            }
            
             return sMin.ToString("0.0");
        }

        string SigMax(int iListPosition)
        {

            List<string> cells = SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition).Split('+').ToList();

            cells.RemoveAt(0);

            List<double> inputs = new List<double>();

            foreach (string sCell in cells)
            {
                double sInput = SelteTia.SelteTia.ToDouble(GetGridValue(sCell));

                inputs.Add(sInput);

            }

            double sMax = 0;

            if (inputs.Count  > 0)
            {
                sMax = inputs.Max();
            }

            return sMax.ToString("0.0");
        }

        string SigLabelMax(int iListPosition)
        {

            List<string> cells = SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition).Split('+').ToList();

            cells.RemoveAt(0);

            List<double> inputs = new List<double>();

            double max = 0;
            string maxLabel = "";
            foreach (string sCell in cells)
            {
                double sInput = SelteTia.SelteTia.ToDouble(GetGridValue(sCell));
                if(sInput > max)
                {
                    maxLabel = sCell;
                    max = sInput;
                }


            }

            string result = "";

            if(maxLabel != "")
            {

                string toGrab = maxLabel.Replace("RES", "C1H");

                result = GetGridValue(toGrab);

            }

            

            return result;
        }

        string SigTest(int iListPosition)
        {
            List<string> cells = SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition).Split('+').ToList();
            cells.RemoveAt(0);
            List<double> inputs = new List<double>();

            string sReturn = "";

            if (GetGridValue(cells[0]) == "NA")
            {
                sReturn = "NA";
            }
            else
            {

                foreach (string sCell in cells)
                {
                    inputs.Add(SelteTia.SelteTia.ToDouble(GetGridValue(sCell)));
                }

                foreach (double d in inputs)
                {
                    if(d == 0)
                    {
                        return "";
                    }
                }

                double min = inputs.Min();
                double max = inputs.Max();
                double op = ((max - min ) / max ) * 100;

                sReturn = op.ToString("0.0");

            }


            return sReturn;
        }

        string SigPass(int iListPosition)
        {

            string pass = "PASS";
            List<string> cells = SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition).Split('+').ToList();
            cells.RemoveAt(0);
            string sReturn = "";

            if (GetGridValue(cells[0]) == "NA")
            {
                sReturn = "NA";
            }
            else
            {
                List<double> inputs = new List<double>();
                foreach (string sCell in cells)
                {
                    inputs.Add(SelteTia.SelteTia.ToDouble(GetGridValue(sCell)));
                }

                foreach (double d in inputs)
                {
                    if ((int)d > 30)
                    {
                        pass = "FAIL";
                    }
                }

                sReturn = pass;

            }


            return sReturn;
        }

        string SigPassFail(int iListPosition)
        {

            string pass = "PASS";
            List<string> cells = SelteTia.SelteTia.ExtractJSONfield("DEFAULT", _expandableTableItems[iListPosition].FieldDefinition).Split('+').ToList();
            cells.RemoveAt(0);
            

            List<string> inputs = new List<string>();
            foreach (string sCell in cells)
            {
                inputs.Add(GetGridValue(sCell));
            }

            foreach (string d in inputs)
            {
                if (d.ToLower() == "fail"  ||d.ToLower() == "insufficient"  || d.ToLower() == "poor"  || d.ToLower() == "very poor" )
                {
                    pass = "FAIL";
                }
            }

            

            return pass;
        }

        void ShowFilter(string sILU, int iListpos)
        {
            string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", _expandableTableItems[iListpos].FieldDefinition);

            var builder = new AlertDialog.Builder(this);

            builder.SetTitle("Filter Selection List");

            var input = new EditText(this);
            builder.SetView(input);

            builder.SetPositiveButton("Confirm", (senderAlert, args) =>
            {
                _sFilter = input.Text.Trim();
                ShowSelectionList(SearchILU(_sFilter, sILU, sFieldName), iListpos);

            });
            builder.SetNegativeButton("Cancel", (senderAlert, args) =>
            {

            });

            builder.Create().Show();
        }

        List<string> SearchILU(string sFilter, string sILU, string sFieldName)
        {
            List<string> wantedLines = new List<string>();

            if (!File.Exists(SelteTia.SelteTia.GetGlobalSync() + "/" + sILU))
            {
                Alert("Error", sILU + " File does not exist");
                return null;
            }

            using (StreamReader sr = File.OpenText(SelteTia.SelteTia.GetGlobalSync() + "/" + sILU))
            {
                string sLines;
                while ((sLines = sr.ReadLine()) != null)
                {
                    if (sFieldName.ToLower() == "anglerid")
                    {
                        if (SelteTia.SelteTia.getCSVField(0, sLines, ",") == sFilter)
                        {
                            wantedLines.Add(sLines + System.Environment.NewLine);
                        }

                    }
                    else if (sFieldName.ToLower() == "search")
                    {

                        string first = SelteTia.SelteTia.getCSVField(5, sLines, ",").ToLower();
                        string second = SelteTia.SelteTia.getCSVField(6, sLines, ",").ToLower();
                        string combined = first + " " + second;

                        if (first == sFilter.ToLower() || second == sFilter.ToLower() || combined == sFilter.ToLower())
                        {
                            wantedLines.Add(sLines + System.Environment.NewLine);
                        }

                    }
                    else
                    {
                        if (sLines.IndexOf(sFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            wantedLines.Add(sLines + System.Environment.NewLine);
                        }
                    }
                }
            }

            return wantedLines;

        }

        void ShowSelectionList(List<string> lines, int iListpos)
        {
            if(lines == null || lines.Count == 0)
            {
                Alert("Error", "No search results exist");
                return;
            }

            var builder = new AlertDialog.Builder(this);

            builder.SetTitle("Selection List");

            builder.SetItems(lines.ToArray(), (object sender, DialogClickEventArgs e) => InsertILUData(lines[e.Which], iListpos));
            builder.Create().Show();
        }

        void InsertILUData(string sLine, int iListPos)
        {
            int iEntryValue = 1;
            FormEntryDef oFd = _expandableTableItems[iListPos];
            string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", oFd.FieldDefinition);
            string sListEntries = SelteTia.SelteTia.ExtractJSONfield("ListEntries", oFd.FieldDefinition);

            if (sFieldName == "anglerid" && sListEntries == "AnglerID.ILU")
            {
                iEntryValue = 0;
            }

            string[] sData = sLine.Split(',');

            for (int i = 0; i < sData.Length; i++)
            {

                SetGridValue(SelteTia.SelteTia.ExtractJSONfield("FieldName", _expandableTableItems[iListPos + i + iEntryValue].FieldDefinition), sData[i]);

            }
        }

        async void CheckBarCodeScan(int iListPos, string sFieldName)
        {
            MediaPlayer sucessfulBeep = MediaPlayer.Create(Android.App.Application.Context, Resource.Raw.sucess);

            MobileBarcodeScanner.Initialize(this.Application);

             MobileBarcodeScanner scanner = new MobileBarcodeScanner();

            //For some reason the cam stops looking for code, this should keep it going

            System.Timers.Timer myTimer = new System.Timers.Timer();

            myTimer.Interval = 3000; //Three seconds
            myTimer.Start();

            myTimer.Elapsed += delegate (object s, ElapsedEventArgs eventArgs)
            {

                scanner.AutoFocus();

            };

            ZXing.Result result = await scanner.Scan();

            if (result != null)
            {

                myTimer.Stop();
                myTimer.Dispose();

                System.Console.WriteLine("Scanned Barcode: " + result.Text);

                sucessfulBeep.Start();

                SetGridValue(sFieldName, result.Text);

            }

        }

        protected string ReplaceListMarkers(string sListDef, string sCurrentValue)
        {

            if (sListDef.Contains("!CVorD"))
            {
                if (sCurrentValue.Trim() == "")
                {
                    sCurrentValue = SelteTia.SelteTia.StandardDate();
                }
                sListDef = sListDef.Replace("!CVorD", sCurrentValue);
            }

            if (sListDef.Contains("!4Y-1D"))
            {
                DateTime dt = DateTime.Now;
                dt = dt.AddYears(4);
                DateTime dt2 = dt.AddDays(-1);
                sListDef = sListDef.Replace("!4Y-1D", SelteTia.SelteTia.StandardDate(dt2));

            }
            sListDef = sListDef.Replace("!D", SelteTia.SelteTia.StandardDate());

            if (sListDef == "!T")
            {
                sListDef = (sListDef).Replace("!T", (DateTime.Now).TimeOfDay.ToString(@"hh\:mm\:ss"));

            }

            if (sListDef == "!TS")
            {
                sListDef = sListDef.Replace("!TS", (DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss"));

            }
            sListDef = sListDef.Replace("!CV", sCurrentValue);

            return sListDef;

        }

        protected double CalculateFields(string sFieldDef)
        {
            string sField1 = "";
            string sField2 = "";
            string sSum = "";

            double sGridOne;
            double sGridTwo;
            double total = 0;

            string[] calcString = SelteTia.SelteTia.ExtractJSONfield("Default", sFieldDef).Split(' ');

            sField1 = calcString[1];
            sSum = calcString[2];
            sField2 = calcString[3];

            sGridOne = SelteTia.SelteTia.ToDouble(GetGridValue(sField1));
            sGridTwo = SelteTia.SelteTia.ToDouble(GetGridValue(sField2));

            switch (sSum)
            {
                case ("*"):
                    total = sGridOne * sGridTwo;
                    break;
                case ("+"):
                    total = sGridOne + sGridTwo;
                    break;
                case ("-"):
                    total = sGridOne - sGridTwo;
                    break;

            }

            return total;
        }

        protected DateTime CalculateDateField(string sFieldDef)
        {
            string[] calcString = SelteTia.SelteTia.ExtractJSONfield("Default", sFieldDef).Split(' ');

            string sField1 = calcString[1];
            string sSum = calcString[2];
            string sField2 = calcString[3];

            DateTime sReturn = new DateTime();

            string sGrid = GetGridValue(sField2);

            DateTime sDate = Convert.ToDateTime(GetGridValue(sField1));

            if (sSum == "+")
            {
                sReturn = sDate.AddMonths(Convert.ToInt32(sGrid));
            }

            return sReturn;

        }

        string CalcSumMultipleFields(string sDefintion)
        {
            sDefintion = sDefintion.Replace("!CALCFUNC CalcSum ", "").Trim();
            int iTotal = 0;

            string[] parts = sDefintion.Split(' ');

            foreach (string s in parts)
            {
                if (string.IsNullOrEmpty(s) == false)
                {
                    string refValue = GetGridValue(s);

                    if (string.IsNullOrEmpty(refValue))
                    {
                        return "";
                    }


                    iTotal = iTotal + Convert.ToInt16(BegininngNumber(refValue));
                }
            }

            return iTotal.ToString();
        }

        double BegininngNumber(string sString)
        {
            if (sString.Contains("-"))
            {
                sString = SelteTia.SelteTia.getCSVField(0, sString, "-");
            }

            if (sString.Contains("|"))
            {
                sString = SelteTia.SelteTia.getCSVField(0, sString, "|");
            }
                      

            return SelteTia.SelteTia.ToDouble(sString);

        }

        protected string MKNicePhotoName(string sFormName, string sFieldName, string sFoid)
        {
            string photoPrefix = SelteTia.SelteTia.GetConfigSetting("PHOTOPREFIX");
            string sFileName = "";
            if (photoPrefix == "")
            {
                if (SelteTia.SelteTia.GetConfigSetting("MultiPhoto") == "True")
                {
                    sFileName = sFoid + "-" + sFieldName;
                }
                else
                {
                    sFileName = sFormName + "-" + sFoid + "-" + sFieldName + ".jpg";
                }

            }
            else if(photoPrefix.Contains(','))
            {
                foreach(string fieldName in photoPrefix.Split(','))
                {
                    sFileName = sFileName + GetGridValue(fieldName) + "-";                   
                }
                sFileName = sFileName.Trim('-') + ".JPG";
            }
            else
            {
                sFileName = GetGridValue(photoPrefix) + ".JPG";

                if (sFileName == ".JPG")
                {

                    sFileName = sFormName + "-" + sFoid + "-" + sFieldName + ".jpg"; //Just in case reading the field fails
                }
            }

            return sFileName;

        }

        protected string GetGridValue(string sField)
        {
            foreach (FormEntryDef lee in _expandableTableItems)
            {
                string sFieldDef = lee.FieldDefinition;


                if (SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDef).ToUpper() == (sField.ToUpper()))
                {
                    return lee.FieldValue;
                }
            }
            return "";
        }

        protected bool SetGridValue(string sField, string sValue)
        {
            foreach (FormEntryDef lee in _expandableTableItems)
            {

                if (sField == "GEOM")
                {
                    lee.FieldValue = sValue;
                    return true;
                }

                string sFieldDef = lee.FieldDefinition;


                if (SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDef).ToUpper() == (sField.ToUpper()))
                {
                    lee.FieldValue = sValue;

                    _expandableAdapter.NotifyDataSetChanged();

                    return true;
                }
            }
            return false;
        }

        protected string GenertateNestedSelectionList(string sNestedField, string sFieldDef)
        {
            foreach (FormEntryDef lee in _expandableTableItems)
            {

                string sFieldDefinition = lee.FieldDefinition;


                if (SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDefinition) == (sNestedField))
                {

                    string answer = SelteTia.SelteTia.ExtractJSONfield(lee.FieldValue + " List", sFieldDef);


                    if (System.Text.RegularExpressions.Regex.IsMatch(answer, "!tse", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        answer = System.Text.RegularExpressions.Regex.Replace(answer, "!tse", SelteTia.SelteTia.StandardDateAndTime(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }

                    if (answer != "")
                    {
                        return answer;
                    }

                }

            }
            return "";
        }

        protected void RunEditField(string cellDataPassed, int selectedIndex, string cellName, bool neumeric, int iReturnType)
        {
            bool other = false;
            if (cellName.Contains("Other"))
            {
                other = true;
                cellName = _expandableTableItems[selectedIndex].FieldDescription;

                if (cellName == "")
                {
                    cellName = _expandableTableItems[selectedIndex].Heading;
                }

            }

            string min = "0";
            string max = "0";
            string contains = "";
            string Def = _expandableTableItems[selectedIndex].FieldDefinition;
            string sDef = SelteTia.SelteTia.ExtractJSONfield("Default", Def);

            if (sDef.ToUpper().Contains("!RANGE"))
            {

                string[] sConcat = sDef.Split('+');
                min = GetGridValue(sConcat[1]);
                max = GetGridValue(sConcat[2]);

            }

            if (sDef.ToUpper().Contains("!CONTAINS"))
            {

                string[] sConcat = sDef.Split('+');
                contains = GetGridValue(sConcat[1]);

            }

            var editTextIntent = new Intent(this, typeof(EditTextField));
            editTextIntent.PutExtra("MyData", cellDataPassed);
            editTextIntent.PutExtra("cellName", cellName);
            editTextIntent.PutExtra("SelectedCell", selectedIndex);
            editTextIntent.PutExtra("IsNeumeric", neumeric);
            editTextIntent.PutExtra("IsOther", other);
            editTextIntent.PutExtra("Min", min);
            editTextIntent.PutExtra("Max", max);
            editTextIntent.PutExtra("Contains", contains);
            editTextIntent.PutExtra("FieldLength", SelteTia.SelteTia.ExtractJSONfield("FieldLength", _expandableTableItems[selectedIndex].FieldDefinition));

            StartActivityForResult(editTextIntent, iReturnType);
            OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

            Window.SetSoftInputMode(SoftInput.StateVisible);

        }

        protected void UpdateCell(string sNewValue, bool bIsParent, int groupPostion)
        {
            FormEntryDef elistSelectedCell = new FormEntryDef();

            switch (_iFormType)
            {
                case DEFAULT:
                case SETTINGS:
                case NEW_JOB:
                    if (_expandableTableItems[_iSelectedIndex].Heading == "Barcode")
                    {
                    }
                    else
                    {
                        if (bIsParent)
                        {

                            elistSelectedCell = _expandableTableItems[groupPostion];


                        }
                        else if (_iUpdateCell == 1)
                        {
                            elistSelectedCell = _expandableTableItems[_iSelectedIndex];
                        }
                        else if (_iUpdateCell == 2)
                        {
                            if (_bEndOfForm == false)
                            {
                                elistSelectedCell = _expandableTableItems[_iSelectedIndex];
                            }
                            else if (_bEndOfForm == true)
                            {
                                elistSelectedCell = _expandableTableItems[_iSelectedIndex];
                            }
                        }
                    }
                    break;


            }

            if (_sCellDataReturned != "Error")
            {

                try
                {

                    RunOnUiThread(() =>
                       {

                           switch (_iFormType)
                           {
                               case DEFAULT:
                               case SETTINGS:
                               case NEW_JOB:
                                   elistSelectedCell.FieldValue = sNewValue;
                                   _expandableAdapter.NotifyDataSetChanged();
                                   break;
                           }

                       });

                }
                catch
                {

                }

            }

            if (_bAutoAdvanceNow)
            {
                _bAutoAdvanceNow = false;
                IncrementToNextField(_iSelectedIndex + 1);
            }

        }

        private string CheckForLineNodes()
        {
            ISharedPreferences prefs = GetSharedPreferences("NodeList.preferences", FileCreationMode.Private);
            String sCurrentNodes = prefs.GetString("Node", "");

            if (sCurrentNodes != "")
            {
                return "\r\n" + sCurrentNodes;
            }
            else
            {
                return "";
            }
        }

        bool  SaveNewForm()
        {
            try
            {
                SelteTia.SelteTia.WriteToDebug("Started Saving Form");

                //Useful for removing data that is being edited, for when editing tasks
                if (_sExistingData != "")
                {
                    RemoveExisitingData();
                }

                if (Intent.Extras.GetBoolean("bListEdit", false))
                {
                    _jobPref.Edit().PutString("EditedJob", _sGuid).Commit();
                }

                SelteTia.SelteTia.WriteToDebug("Existing Data moved");

                if (_sNewJsonLine == "")
                {
                    _sNewJsonLine = CompileJsonData();
                    SetNewAntennaHeight(_sNewJsonLine);

                    _sNewJsonLine = _sNewJsonLine + CheckForLineNodes(); // Add last node if not added, fixed line growth

                }

                if (_sNewJsonLine == "EMPTYGEOM")
                {
                    Alert("Error", "Cannot save due to an empty GEOM value");
                    _sNewJsonLine = "";
                    return false;
                }
#if DEBUG
                Console.WriteLine(_sNewJsonLine);
#endif
                SelteTia.SelteTia.WriteToDebug("Existing Data moved");

                if (_sNewJsonLine == "")
                {
                    SelteTia.SelteTia.WriteToDebug("Line nodes are empty");
                }
                else
                {

                    SelteTia.SelteTia.WriteToDebug("Saving Form");

                    string folderName = SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob;

                    if (!System.IO.Directory.Exists(folderName))
                    {
                        System.IO.Directory.CreateDirectory(folderName);
                    }

                    SelteTia.SelteTia.AppendLine(folderName + "/" + _sCurrentJob + ".JFL", _sNewJsonLine);
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting())  + "/" + _sFormName + "PreviousJson.txt", _sNewJsonLine);
                    SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetTempFolder() + "/" + "Spikeatributes.txt");//Delete the spike file after saving (Don't want the atribues showing on the next feature)
                    SelteTia.SelteTia.WriteToDebug("Form Saved, Data:  " + _sNewJsonLine);

                    string sClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", _sNewJsonLine);

                    if (SelteTia.SelteTia.GetConfigSetting("LIVEDIG") == "Yes" && SelteTia.SelteTia.GetConfigSetting("TRACKERSERVER") != "")
                        SelteTia.KMTDigitiser.AddAsset(sClass, _sNewJsonLine, _sCurrentJob);

                    ExtractEmailAsPriorityMessage(sClass, _sNewJsonLine, "");
                }

                CompileLiveDripFeedData();
                CheckForRenbeRiaChildList();

            }
            catch (Exception e)
            {
                Alert("Error", "Saving form failed: " + e.Message);
                SelteTia.SelteTia.WriteToDebug("Save form failed: " + e.Message);
                SelteTia.SelteTia.WriteToRecordDebug(string.Format("Failed to save {0} {1} \r\nError: {2} \r\nStack: {3}", _sFormName, _sGuid, e.Message, e));
                return false;
            }
            SelteTia.SelteTia.WriteToRecordDebug(string.Format("Saved {0} {1}", _sFormName, _sGuid));
            return true;
        }

        private void CheckForRenbeRiaChildList()
        {
            if (GetGridValue("BMS_INSPECTION_TYPE_ID").ToLower() == "defect only" || GetGridValue("BMS_INSPECTION_TYPE_ID").ToLower() == "ad-hoc")
            {
                List<string> childlist = _sChildForm.Split(',').ToList();
                _sChildForm = "";

                foreach(string s in childlist)
                {
                    if(s.ToLower().Contains("condition") == false)
                    {
                        _sChildForm = _sChildForm + s + ",";
                    }
                }

                _sChildForm = _sChildForm.TrimEnd(',');
            }
        }

        protected void CompileLiveDripFeedData()
        {
            string url = "http://docs.google.com/forms/d/";
            string getCompile = "";
            string googleRef = "";
            foreach (FormEntryDef lee in _expandableTableItems)
            {
                System.Console.WriteLine(lee.Heading);
                System.Console.WriteLine(lee.FieldValue);

                string sFieldDefinition = lee.FieldDefinition;

                string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDefinition);


                if (sFieldName.StartsWith("entry"))
                {
                    getCompile = getCompile + "&" + sFieldName + "=" + lee.FieldValue;
                }

                if (sFieldName == "GoogleDoc")
                {
                    googleRef = lee.FieldValue;
                }


            }
            if (googleRef != "" && getCompile != "")
            {

                string finalVersion = url + googleRef + "/formResponse?" + getCompile;

                long a = DateTime.Now.Ticks;
                System.IO.File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(false) + "/" + a.ToString() + ".MSG", finalVersion);

            }
        }

        protected void CompareGpsTimeToNow()
        {
            DateTime dt = DateTime.Now;

            ISharedPreferences prefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);

            int timeDf = prefs.GetInt("PositionCount", 0);

            if (timeDf >= 999) //999 is the retry count
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this);

                alert.SetPositiveButton("Ok", (c, d) =>
                {

                });

                alert.SetTitle("Cannot Find last known GPS postion");

                RunOnUiThread(() =>
                {
                    alert.Show();

                });

            }
            else if (timeDf >= 10)
            {

                AlertDialog.Builder alert = new AlertDialog.Builder(this);

                alert.SetPositiveButton("Ok", (c, d) =>
                {

                });

                alert.SetTitle("Gps is " + timeDf + " second old");

                RunOnUiThread(() =>
                {
                    alert.Show();

                });

            }
        }

        protected void FinishAndDeleteAlarmFile(bool bFile, bool bFinish)
        {

            if (bFile == true) //Places where alarm file is not created will be false
            {

                if (File.Exists(SelteTia.SelteTia.GetKMTFolder() + "/K-Alarm.MRK"))
                {
                    SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetKMTFolder() + "/K-Alarm.MRK");
                }
            }
            if (bFinish == true)
            {

                SetResult(Android.App.Result.Ok, Intent);

                StartActivity(typeof(MainController));
                Finish();
                OverridePendingTransition(Resource.Animation.activity_open_scale, Resource.Animation.activity_close_translate);

                LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;

            }

        }

        private void SaveNewJob(string jobName, string sNewJsonline)
        {


            string folderName = SelteTia.SelteTia.GetMobileDataFolder() + "/" + jobName;

            System.IO.Directory.CreateDirectory(folderName);

            SelteTia.SelteTia.AppendLine(folderName + "/" + jobName + ".JFL", sNewJsonline);

        }

        protected void Alert(string title, string message)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle(title);

            alert.SetMessage(message);

            alert.SetPositiveButton("Ok", (senderAlert, args) =>
            {
            });

            RunOnUiThread(() =>
            {
                alert.Show();

            });
        }

        protected void RemoveExisitingData()
        {


            SelteTia.SelteTia.WriteToDebug("Removin Existing Data");

            string jobName = _sCurrentJob;

            string filename = SelteTia.SelteTia.GetMobileDataFolder() + "/" + jobName + "/" + jobName + ".JFL";

            string jsonLine;
            string jsonLineToEdit = "";
            int iLineBeginning = 0;
            int iJsonLength = 0;

            int iCountOfData = 0;

            System.IO.StreamReader file =
                new System.IO.StreamReader(filename);
            while ((jsonLine = file.ReadLine()) != null)
            {

                string sFileFoid = SelteTia.SelteTia.ExtractJSONfield("_FOID", jsonLine);

                //Get Line we need
                if (sFileFoid == _sGuid)
                {

                    iLineBeginning = iCountOfData;
                    iJsonLength = System.Text.Encoding.UTF8.GetByteCount(jsonLine);
                    jsonLineToEdit = jsonLine;
                    System.Console.WriteLine(sFileFoid + _sGuid);
                    break;

                }
                // Offsets count the UTF-8 bytes the job file is written in; the "2" is the new line characters
                iCountOfData = iCountOfData + System.Text.Encoding.UTF8.GetByteCount(jsonLine) + 2;
                System.Console.WriteLine(iCountOfData);
            }

            file.Close();

            if (jsonLineToEdit == "")
            {
                return;
            }

            SelteTia.SelteTia.WipePortionOfFile(filename, iLineBeginning, iJsonLength);
            SelteTia.SelteTia.WriteToDebug("Existing Data moved");
        }

        string CompileJsonData()
        {

            try
            {

                if (_bForcePenEntry == false)
                {
                    AdjustColorByAttribute();
                }


                string sCompileString = "{";
                string sParentGEOM = "";
                _bGeomValidate = false;

                if (_iFormType == DEFAULT)
                {
                    SetShiftLoginTime();
                    sParentGEOM = CheckForParentGEOM();
                }


                if (_iFormType == DEFAULT || _iFormType == NEW_JOB)
                {
                    if(sParentGEOM == "" && _sFormName != "JobCard")
                    {
                        return "EMPTYGEOM";
                    }
                    sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_FOID", _sGuid) + ",";

                    if (_sFormName != "JobCard")
                    {
                        sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_CLASS", _sFormName) + ",";
                    }
                    else
                    {
                        sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_CLASS", "") + ",";
                        sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("COMPANY", SelteTia.SelteTia.GetConfigSetting("COMPANY")) + ",";
                    }

                    //RGB for speciality queue
                    if (_sExistingData != "" && SelteTia.SelteTia.GetConfigSetting("WORKFLOW") == "Inspection")
                    {
                        _sFeatureStyling = "Gray," + SelteTia.SelteTia.getCSVField(1, _sFeatureStyling, ",") + "," + SelteTia.SelteTia.getCSVFieldI(2, _sFeatureStyling, ",");
                    }

                    sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_STYLE", _sFeatureStyling) + ",";
                    sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_GEOM", sParentGEOM) + ",";
                    sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_EDITTED", SelteTia.SelteTia.StandardDateAndTime()) + ",";

                }

                int iCount = 1;

                foreach (FormEntryDef lee in _expandableTableItems)
                {
                    string sFieldDefinition = lee.FieldDefinition;
                    string sFieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDefinition);

                    if (sFieldName != "_GEOM")
                    {
                        try
                        {
                            if (lee.FieldValue.EndsWith(".jpg"))
                            {
                                CopyToOutBox(lee.FieldValue);

                            }

                            if (lee.FieldValue.EndsWith(".png"))
                            {
                                CopyToOutBox(lee.FieldValue);

                            }

                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine(e.Message);
                        }

                        string sFieldDefault = SelteTia.SelteTia.ExtractJSONfield("Default", sFieldDefinition);

                        if (sFieldDefault == "!NEXT2")
                        {

                            int iCompleted = CountCompletedSections(lee.TopLevelGroupPosition);
                            int iTotal = CountTotalSections(lee.TopLevelGroupPosition);

                            lee.FieldValue = CheckCompleted(lee.TopLevelGroupPosition, iCompleted, iTotal);
                        }

                        if (lee.FieldValue.Contains("POINT") == false)
                        {
                            sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair(sFieldName, lee.FieldValue) + ",";

                            if (sFieldDefault.Contains(".TXT"))
                            {
                                sFieldDefault = sFieldDefault.Replace("WRITE-", ""); // Has to come after collection logic

                                //need to actually do this on save else it counts on a back out

                                if (sFieldDefault == "RunningSide.TXT")
                                {
                                    File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + sFieldDefault, _sRunningSideStyle);
                                }
                                else if (sFieldDefault.Contains("AUTOINC"))
                                {
                                    AutoIncValueOnFormComplete(sFieldDefault, lee.FieldValue, sFieldName);
                                }
                                else
                                {
                                    File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + sFieldDefault, lee.FieldValue);
                                }


                            }
                            iCount++;
                        }
                    }


                } // end for each loop
                sCompileString = sCompileString.Replace("\n", "(CR)");
                sCompileString = sCompileString.TrimEnd(',');
                sCompileString = sCompileString + "},";

                SelteTia.SelteTia.WriteToDebug("Compiled JSON Data: " + sCompileString);

                return sCompileString;
            }
            catch (Exception e)
            {
                SelteTia.SelteTia.WriteToDebug("Compile JSON data failed: " + e.Message);
                return "";
            }


        }

        string GenerateJoinDefault(string sFieldDefault)
        {
            string[] sSplitLeft = sFieldDefault.Split('(');
            string[] sTextStringArray = null;
            string sReturnString = "";

            if (sSplitLeft.Length > 1)
            {
                sTextStringArray = sSplitLeft[1].Split("+");
                sTextStringArray[sTextStringArray.Length - 1] = sTextStringArray[sTextStringArray.Length - 1].TrimEnd(')');

            }

            if (sTextStringArray != null)
            {

                foreach (string joinChunk in sTextStringArray)
                {

                    if (joinChunk == "$FILETIME$")
                    {

                        sReturnString += DateTime.Now.ToString("yyMMMdd-hhmm");

                    }
                    else
                    {
                        sReturnString = sReturnString + GetGridValue(joinChunk) + "-";

                    }
                }
                sReturnString = sReturnString.TrimEnd('-');
            }

            return sReturnString;
        }

        private string CheckForParentGEOM()
        {
            string childGEOM = "";
            if (_bUsingParentGeom)
            {
                ISharedPreferences prefs = GetSharedPreferences("GEOM.preferences", FileCreationMode.Private);
                string checkChildForm = prefs.GetString("ChildForm", "");

                string sParentGeom = prefs.GetString("GEOM", "");

                if (checkChildForm == _sFormName && _bTrimming == false && sParentGeom != "")
                {
                    if (_sFormName.ToLower().Contains("_defect") == false)
                    {
                        childGEOM = sParentGeom;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(_defectTempGeom) == false)
                        {
                            childGEOM = _defectTempGeom;
                        }
                        else
                        {
                            childGEOM = sParentGeom;
                        }
                    }

                    if (_ChildForms == null && string.IsNullOrEmpty(_sChildForm))
                    {
                        _bUsingParentGeom = false;
                        SetChildGeomValue("", "");
                    }
                }
                else if (checkChildForm == "BackgroundMap")
                {
                    _bUsingParentGeom = false;
                    childGEOM = _sNewGeom;
                    SetChildGeomValue("", "");
                }
                else
                {

                    string duplicateTempGeom = sParentGeom;
                    if (_sFormName.ToLower().Contains("_defect") == false)
                    {
                        childGEOM = _sNewGeom;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(_defectTempGeom) == false)
                        {
                            childGEOM = _defectTempGeom;
                        }
                        else
                        {
                            childGEOM = sParentGeom;
                        }
                    }

                    string NEWGeom = "";
                    if (SelteTia.SelteTia.GetConfigSetting("CHILDGEOMDUP") == "Yes")
                    {
                        NEWGeom = duplicateTempGeom; //So the temp geom is not written to the prefs again
                    }
                    else
                    {
                        NEWGeom = "";
                    }



                    prefs.Edit().PutString("GEOM", NEWGeom).Commit();

                }
            }
            else
            {
                childGEOM = _sNewGeom;
            }

            childGEOM = CheckForManualGeomEntered(childGEOM);

            return childGEOM;
        }
        private string CheckForManualGeomEntered(string sGeom)
        {
            if(CheckIfLinearFeature() == false)
            {
                string eastingEntry = FindFieldWithDefault("!E");
                string northingEntry = FindFieldWithDefault("!N");
                string levelEntry = FindFieldWithDefault("!Z");

                string returnGeom = "";
                SelteTia.PT3D pt3 = SelteTia.SelteTia.WKTtoPT(sGeom);

                SelteTia.PT3D pt2 = new SelteTia.PT3D(SelteTia.SelteTia.ToDouble(GetGridValue(eastingEntry)), SelteTia.SelteTia.ToDouble(GetGridValue(northingEntry)), SelteTia.SelteTia.ToDouble(GetGridValue(levelEntry)));

                if(eastingEntry == "" || northingEntry == "")
                {
                    return sGeom;
                }
               
                if(pt3.x != pt2.x || pt3.y != pt2.y)
                {
                    returnGeom = pt2.AsWKT();
                }
                else
                {
                    returnGeom = pt3.AsWKT();
                }

                return returnGeom;
            }


            return sGeom;
        }

        private void SetShiftLoginTime()
        {
            if (GetGridValue("ShiftStartTime") != "")
            {
                DateTime newDate = DateTime.Now;
                TimeSpan tspan = new TimeSpan(0, 0, 0);

                if (GetGridValue("ShiftStartTime").Contains("7am"))
                {
                    tspan = new TimeSpan(7, 0, 0);
                }
                else if (GetGridValue("ShiftStartTime").Contains("4pm"))
                {
                    tspan = new TimeSpan(16, 0, 0);
                }

                newDate = newDate.Date + tspan;

                SelteTia.SelteTia.SetConfigSetting("LASTSHIFTLOGINTIME", newDate.ToString());
            }
        }

        void AutoIncValueOnFormComplete(string sFieldDefault, string fieldValue, string fieldName)
        {
            string fileValue = "";
            string inputFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + sFieldDefault;
            string sFile = sFieldDefault.Replace("-AUTOINC", "");

            string outputFile = Path.Combine(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()), sFile);

            if (File.Exists(inputFile))
            {
                fileValue = File.ReadAllText(inputFile);
            }

            string outputValue = SelteTia.SelteTia.IncrementValue(fieldValue, fileValue, false);

            File.WriteAllText(outputFile, fileValue);//Write the old value
            File.WriteAllText(inputFile, outputValue);

        }

        string CompileJsonDataOfSecondary(string sGeom, string sClass, string sFoid, string sJson)
        {

            string sCompileString = "{";

            sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_CLASS", sClass) + ",";
            sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_STYLE", _sFeatureStyling) + ",";
            sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_GEOM", sGeom) + ",";
            sCompileString = sCompileString + SelteTia.SelteTia.MKJsonPair("_FOID", sFoid) + ",";

            sCompileString = sCompileString.Replace("\n", "(CR)");
            sCompileString = sCompileString.TrimEnd(',');
            sCompileString = sCompileString + "},";

            string filename = SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + _sCurrentJob + ".JFL";

            SelteTia.SelteTia.AppendLine(filename, sCompileString);

            return sCompileString;
        }

        protected void AdjustColorByAttribute() //RGBCOLOR
        {
            string sColor = "";

            string sTempFeatureQueueValue = "";
            for (int i = 0; i < _expandableTableItems.Count; i++)
            {
                string sValue = _expandableTableItems[i].FieldValue.Trim();

                if (_sExistingData != "" && SelteTia.SelteTia.ExtractJSONfield("FieldType", _expandableTableItems[i].FieldDefinition) == "List")
                {
                    string[] bLE = SelteTia.SelteTia.ExtractJSONfield("ListEntries", _expandableTableItems[i].FieldDefinition).Split(',');

                    foreach (string sLE in bLE)
                    {
                        if (sLE.Contains(sValue))
                        {
                            sValue = sLE;
                        }
                    }
                }

                if (sValue.Contains("["))
                {
                    _sRunningSideStyle = sValue; // Doing this temp befoer the replacement just incase its not a denotated file to write to later
                    sValue = sValue.Replace("]", "[");
                    sColor = SelteTia.SelteTia.getCSVField(1, sValue, "[");
                    sColor = sColor.Trim();
                    sTempFeatureQueueValue = SelteTia.SelteTia.getCSVField(0, sValue, "[");
                    _expandableTableItems[i].FieldValue = sTempFeatureQueueValue;
                }
            }

            if (sColor == "")
            {
                return;
            }

            string sOuterRgb = SelteTia.SelteTia.getCSVField(0, _sFeatureStyling, ",");

            _sFeatureStyling = _sFeatureStyling.Replace(sOuterRgb, sColor);
        }

        private void ExportBitmapAsJPEG(Bitmap bitmap, string sPhotoFile)
        {
            var stream = new FileStream(sPhotoFile, FileMode.Create);
            bitmap.Compress(Bitmap.CompressFormat.Jpeg, 98, stream);
            stream.Close();

        }

        private void CopyToOutBox(string photoName)
        {
            string photoFile = "";
            string outBoxPhoto = "";
            
            string photoSize = SelteTia.SelteTia.GetConfigSetting("SENDPHOTOSIZE");

            if (photoName.Contains(';') == true)
            {
                string[] photos = photoName.Split(';');

                foreach (string p in photos)
                {
                    photoFile = SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + p;

                    if (File.Exists(photoFile))
                    {

                        outBoxPhoto = SelteTia.SelteTia.GetOutBoxFolder() + "/" + Path.GetFileName(p);

                        if (photoSize == null || photoSize == "" || photoSize == "Original")
                        {
                            SelteTia.SelteTia.CopyFile(photoFile, outBoxPhoto);
                        }
                        else if (CreateThumbnailPhoto(photoFile, outBoxPhoto, SelteTia.SelteTia.ToInt(photoSize)) == false)
                        {

                            SelteTia.SelteTia.CopyFile(photoFile, outBoxPhoto);

                        }

                        string mediaServer = SelteTia.SelteTia.GetConfigSetting("MEDIASERVER");

                        if (SelteTia.SelteTia.GetConfigSetting("LIVEDIG") == "Yes" && mediaServer != "")
                        {

                            CreatePhotoPostingFile(outBoxPhoto);
                        }
                    }
                }
            }
            else
            {
                photoFile = SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sCurrentJob + "/" + photoName;

                if (File.Exists(photoFile))
                {
                    outBoxPhoto = SelteTia.SelteTia.GetOutBoxFolder() + "/" + Path.GetFileName(photoName);

                    if (photoSize == null || photoSize == "" || photoSize == "Original")
                    {
                        SelteTia.SelteTia.CopyFile(photoFile, outBoxPhoto);

                    }
                    else
                    {

                        CreateThumbnailPhoto(photoFile, outBoxPhoto, SelteTia.SelteTia.ToInt(photoSize));

                    }

                    string mediaServer = SelteTia.SelteTia.GetConfigSetting("MEDIASERVER");

                    if (SelteTia.SelteTia.GetConfigSetting("LIVEDIG") == "Yes" && mediaServer != "")
                    {

                        CreatePhotoPostingFile(outBoxPhoto);
                    }
                }

            }


        }

        private void CreatePhotoPostingFile(string sPhotoFile) //To dipslay photo on dirty digitiser
        {
            long fileLength = SelteTia.SelteTia.GetFileLength(sPhotoFile);
            string company = SelteTia.SelteTia.GetConfigSetting("COMPANY");
            long a = DateTime.Now.Ticks;
            a++;
            System.Console.WriteLine(a.ToString());

            string sFileContents = "";

            sFileContents = sFileContents + SelteTia.SelteTia.MKJsonPair("COMPANY", SelteTia.SelteTia.GetConfigSetting("COMPANY")) + ",";
            sFileContents = sFileContents + SelteTia.SelteTia.MKJsonPair("FILE", sPhotoFile);

            File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(false) + "/Photo-" + a.ToString() + ".MSG", sFileContents);
        }

        protected bool CreateThumbnailPhoto(string sSourceFile, string sTargetFile, int iNewWidth)
        {
            try
            {

                // Reduce photo in size
                BitmapFactory.Options bounds = new BitmapFactory.Options();
                bounds.InJustDecodeBounds = true;

                BitmapFactory.DecodeFile(sSourceFile, bounds);
                var width = bounds.OutWidth;

                var inSampleSize = 1;
                while (width > iNewWidth)
                {
                    width /= 2;
                    inSampleSize *= 2;
                }

                bounds.InSampleSize = inSampleSize;
                bounds.InJustDecodeBounds = false;

                var stream = new FileStream(sTargetFile, FileMode.Create);
                BitmapFactory.DecodeFile(sSourceFile, bounds).Compress(Bitmap.CompressFormat.Jpeg, 98, stream);
                stream.Close();

                long fileLength = SelteTia.SelteTia.GetFileLength(sTargetFile);
                if (fileLength <= 100)
                {
                    SelteTia.SelteTia.WriteToDebug("Photo: " + sSourceFile + "Failed to resize, Photo length was :" + fileLength);
                    return false;
                }

            }
            catch
            {
                return false;
            }

            return true;
        }

        AlertDialog SavePrompt()
        {
            View customPopView = LayoutInflater.Inflate(Resource.Layout.MapRecordedPopup, null);
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetOnDismissListener(this);
            alert.SetView(customPopView);
            return alert.Create();


        }

        void ButtonInputHandler()
        {
            saveButton = FindViewById<ImageButton>(Resource.Id.SaveFormButton);
            bool bSaved = true;

            AlertDialog SavePromptAlert = SavePrompt();
            SavePromptAlert.SetCanceledOnTouchOutside(false);

            saveButton.Click += async delegate (object sender, EventArgs e)
            {

                //Wait for settings and job card attribute logic
                if (_sFormName != "settingsa")
                {
                    RunOnUiThread(() =>
                    {
                        SavePromptAlert.Show();
                    });
                }                

                RunOnUiThread(() =>
                {
                    saveButton.Enabled = false;
                });

                if (await Task.Run(() => CheckAndSataFormData(saveButton, bSaved, SavePromptAlert)) == false)
                {
                    SavePromptAlert.Dismiss();
                    saveButton.Enabled = true;
                }
            };

            ImageButton cancelButton = FindViewById<ImageButton>(Resource.Id.CancelFormButton);

            cancelButton.Click += delegate (object sender, EventArgs e)
            {
                SelteTia.SelteTia.WriteToRecordDebug(string.Format("Cancelled Recording of {0} {1}", _sFormName, _sGuid));
                CancelButtonLogic();
                ClearNemaData();
            };
        }

        Task<int> DoWorkAsync(AlertDialog SavePromptAlert)
        {
            var tcs = new TaskCompletionSource<int>();

            RunOnUiThread(() =>
            {
                SavePromptAlert.Show();
                tcs.SetResult(1);
            });

            return tcs.Task;
        }

        private async Task<bool> CheckAndSataFormData(ImageButton saveButton, bool bSaved, AlertDialog SavePromptAlert)
        {
            var tcs = new TaskCompletionSource<Boolean>();

            RunOnUiThread(() =>
            {
                saveButton.Enabled = false;
            });

            if (_sFormName == "JobCard")
            {
                SaveJobCard(SavePromptAlert);
            }
            else if (_sFormName == "settingsa")
            {
                SettingsFormLogic();
            }
            else
            {

                if (_sNewGeom == "" || _sNewGeom == null || (_sNewGeom == "Tap to record feature"))
                {
                    SelteTia.SelteTia.ShowMessage(this, "No GPS position has been found yet");

                    tcs.SetResult(false);
                    return tcs.Task.Result;
                }
                else if (SelteTia.SelteTia.WKTtoPT(_sNewGeom).x == 0)
                {
                    SelteTia.SelteTia.ShowMessage(this, "No GPS position has been found yet");
                    tcs.SetResult(false);
                    return tcs.Task.Result;
                }

                if (CheckMandotoryFields() == false)
                {
                    tcs.SetResult(false);
                    return tcs.Task.Result;
                }

                ClearNemaData();

                List<string> emptyFields = ValidateFormSave();

                if (emptyFields.Count != 0)
                {
                    bool b = await IncompleteFormPrompt(emptyFields, SavePromptAlert);

                    tcs.SetResult(b);
                    return tcs.Task.Result;
                }

                bSaved = SaveNewForm();

                if (bSaved)
                {
                    CreateSecondFeatures();
                }

                if (bSaved)
                {
                    CreateLastIDandFinishDataEntry(false);
                }
            }
            tcs.SetResult(true);
            return tcs.Task.Result;
        }

        private void CreateLastIDandFinishDataEntry(bool returnToMapfinish)
        {


            CreateLastID(); //If the id created here, that means user can navigate back to the data entry and thus resave.
            CreateCasheFile();



            string sParentID = CheckForDefectListParentID();
            bool bIsPenEdit = Intent.Extras.GetBoolean("bPenEdit", false);
            bool bIsListEdit = Intent.Extras.GetBoolean("bListEdit", false);

            if (returnToMapfinish)
            {
                bIsPenEdit = true;
                bIsListEdit = false;
            }


            if (sParentID != "")
            {
                SaveCurrentChildDefectID();
                ResumeLastDefectListParent(sParentID);

            }
            else if (_bIsRecordNewMap == false && bIsPenEdit == false && bIsListEdit == false)
            {
                DataEntryLogic(bIsPenEdit, bIsListEdit);
            }
            else
            {
                OtherPathWayLogic(bIsPenEdit, bIsListEdit);
            }
        }

        void ClearNemaData()
        {

            string NemaData = SelteTia.SelteTia.GetTempFolder() + "/NEMA.txt";
            if (File.Exists(NemaData))
            {
                SelteTia.SelteTia.DeleteFile(NemaData);

            }

            Bluetooth_Connector._sNemaBearing = "";
            Bluetooth_Connector._sNemaDistance = "";
        }

        private void ResumeLastDefectListParent(string sParentID)
        {
            string[] strings = sParentID.Split('/');
            string sParentEditLine = RedturnEditLine(strings[0]);
            DeleteListDefectParentID();
            Intent sForm = new Intent(this, typeof(DataEntryController));
            sForm.PutExtra("FormName", strings[1]);
            sForm.PutExtra("bPenEdit", true); // since enabled gps
            sForm.PutExtra("Foid", strings[0]);
            sForm.PutExtra("RecordNewMap", _bIsRecordNewMap);

            if (SelteTia.SelteTia.GetConfigSetting("SINGLEFORMPERJOB") == "True")
            {
                string sNewFoid = "";
                UpdateSingleFormInstance(_sChildForm, ref sNewFoid, ref sParentEditLine);
                sForm.PutExtra("Foid", sNewFoid); // since enabled gps

                sForm.PutExtra("singleInstance", true);

            }
            sForm.PutExtra("ExistingData", sParentEditLine);

            Finish();
            StartActivity(sForm);
            OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

            LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;

            SelteTia.SelteTia.WriteToDebug("");
        }

        private void SaveCurrentChildDefectID()
        {
            try
            {
                string s = _sGuid + "/" + _sFormName;


                File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "lastChildID.TXT", s);

            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Creating Cache Failed:" + ex.Message);

            }
        }

        string RedturnEditLine(string sFoid)
        {

            string mJob = _sCurrentJob;

            string filename = SelteTia.SelteTia.GetMobileDataFolder() + "/" + mJob + "/" + mJob + ".JFL";

            string jsonLine;
            string jsonLineToEdit = "";

            System.IO.StreamReader file =
                new System.IO.StreamReader(filename);
            while ((jsonLine = file.ReadLine()) != null)
            {

                string sFileFoid = SelteTia.SelteTia.ExtractJSONfield("_FOID", jsonLine);

                //Get Line we need
                if (sFileFoid == sFoid)
                {
                    jsonLineToEdit = jsonLine;
                    break;
                }
            }
            file.Close();

            return jsonLineToEdit;
        }

        private string CheckForDefectListParentID()
        {
            string sFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting())  + "/" + "DefectListParentID.TXT";

            if (File.Exists(sFile))
            {
                return File.ReadAllText(sFile);

            }
            return "";

        }

        void SettingsFormLogic()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Do you wish to save your settings?");

            alert.SetOnDismissListener(this);

            alert.SetPositiveButton("Yes", (senderAlert, args) =>
            {
                SettingSave();

                //Restart Location services
                StopService(new Intent(this, typeof(GpsService)));
                StartService(new Intent(this, typeof(GpsService)));

                var intent = new Intent(this, typeof(MainController));
                StartActivity(intent);
                Finish();
            });
            alert.SetNegativeButton("No", (senderAlert, args) =>
            {

            });

            RunOnUiThread(() =>
            {
                alert.Show();

            });

        }

        void CancelButtonLogic()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Do you wish to cancel your data entry?");

            alert.SetPositiveButton("Yes", (senderAlert, args) =>
            {

                bool isListEdit = Intent.Extras.GetBoolean("bListEdit", false);

                string sParentID = CheckForDefectListParentID();
                if (sParentID != "")
                {

                    ResumeLastDefectListParent(sParentID);
                    DeleteListDefectFieldName();
                    return;
                }

                SetChildGeomValue("", "");
                Finish();
                LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;

                Intent mainIntent = new Intent(this, typeof(MainController));

                bool bIsPenedit = Intent.Extras.GetBoolean("bPenEdit", false);

                if (_bIsRecordNewMap | bIsPenedit)
                {
                    mainIntent.PutExtra("IsMap", true);
                }

                if (isListEdit)
                {
                    mainIntent = new Intent(this, typeof(MainController));
                    mainIntent.PutExtra("bListEdit", isListEdit);
                    _jobPref.Edit().PutString("EditedJob", _sGuid).Commit();
                }
                else
                {
                    _jobPref.Edit().PutString("EditedJob", "").Commit();

                }
                StartActivity(mainIntent);
                OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

                Finish();
            });
            alert.SetNegativeButton("No", (senderAlert, args) =>
            {

            });

            RunOnUiThread(() =>
            {
                alert.Show();

            });

        }

        void DataEntryLogic(bool bIsPenEdit, bool bIsListEdit)
        {

            List<string> childList = new List<string>();
            childList = CheckMultiChild();

            if (childList == null && _sChildForm == "")
            {
                _bGoToChild = false;
            }

            if (_bGoToChild == true)
            {
                if (childList == null)
                {
                    if (string.IsNullOrEmpty(_sChildForm))
                    {
                        FinishDataEntry(childList, bIsPenEdit, bIsListEdit);
                    }

                    if (SelteTia.SelteTia.GetConfigSetting("WORKFLOW") == "Collection")
                    {
                        DisplayInspectionPrompt(childList, bIsPenEdit, bIsListEdit);
                    }
                    else if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                    {
                        FinishDataEntry(childList, bIsPenEdit, bIsListEdit);
                        LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;
                    }

                    else
                    {
                        ChildFormAlert();
                    }
                }
                else
                {
                    if (childList.Count >= 1 && _sChildForm != "")
                    {

                        if (SelteTia.SelteTia.GetConfigSetting("WORKFLOW") == "Collection")
                        {
                            DisplayInspectionPrompt(childList, bIsPenEdit, bIsListEdit);
                        }
                        else if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                        {
                            FinishDataEntry(childList, bIsPenEdit, bIsListEdit);
                        }
                        else
                        {
                            ChildFormAlert();
                        }


                    }
                    else if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                    {
                        FinishDataEntry(null, bIsPenEdit, bIsListEdit);
                    }
                    else
                    {
                        ChildFormAlert();
                    }
                }
            }
            else
            {
                FinishAndDeleteAlarmFile(true, true);
            }
        }

        void OtherPathWayLogic(bool bIsPenEdit, bool bIsListEdit)
        {
            if (_bEntryComplete)
            {
                ReturnToMap();
                return;
            }

            List<string> childList = new List<string>();
            childList = CheckMultiChild();

            if(childList == null && _sChildForm == "")
            {
                _bGoToChild = false;
            }

            if (_bGoToChild == true)
            {
                if (childList == null)
                {
                    if (string.IsNullOrEmpty(_sChildForm))
                    {
                        FinishDataEntry(childList, bIsPenEdit, bIsListEdit);
                        return;
                    }

                    if (SelteTia.SelteTia.GetConfigSetting("WORKFLOW") == "Collection")
                    {
                        DisplayInspectionPrompt(childList, bIsPenEdit, bIsListEdit);
                    }
                    else if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                    {
                        FinishDataEntry(childList, bIsPenEdit, bIsListEdit);
                    }
                    else
                    {
                        ChildFormAlert();
                    }
                }
                else
                {
                    if (childList.Count >= 1 || _sChildForm != "")
                    {
                        if (SelteTia.SelteTia.GetConfigSetting("WORKFLOW") == "Collection")
                        {
                            DisplayInspectionPrompt(childList, bIsPenEdit, bIsListEdit);
                        }
                        else if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                        {
                            FinishDataEntry(childList, bIsPenEdit, bIsListEdit);
                        }
                        else
                        {
                            ChildFormAlert();
                        }


                    }
                    else
                    {
                        ReturnToMap();
                    }
                }
            }
            else
            {
                Intent getGPSScreen = new Intent(this, typeof(MainController));

                if (bIsListEdit)
                {
                    getGPSScreen.PutExtra("bListEdit", true);
                    _jobPref.Edit().PutString("EditedJob", _sGuid).Commit();
                }
                else
                {
                    getGPSScreen.PutExtra("IsMap", true);
                }

                this.StartActivity(getGPSScreen);
                OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

                SelteTia.SelteTia.WriteToDebug("Save Finished");

                LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;
            }
        }

        void ReturnToMap()
        {

            Intent getGPSScreen = new Intent(this, typeof(MainController));
                getGPSScreen.PutExtra("IsMap", true);
            

            this.StartActivity(getGPSScreen);
            OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

            SelteTia.SelteTia.WriteToDebug("Save Finished");

            LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;
        }

        List<string> ValidateFormSave()
        {

            return CheckFormIsFinished();

        }

        Task<bool> IncompleteFormPrompt(List<string> sIncompleteFields, AlertDialog SavePromptAlert)
        {
            AlertDialog Prompt;
            string temp = "The Following fields are incomplete:";

            var tcs = new TaskCompletionSource<Boolean>();

            foreach (string sField in sIncompleteFields)
            {
                temp = temp + " " + sField + ",";
            }

            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Form Incomplete");

            alert.SetMessage(temp.TrimEnd(','));

            alert.SetPositiveButton("Continue", (senderAlert, args) =>
            {

                if (SaveNewForm())
                {
                    CreateSecondFeatures();
                    CreateLastIDandFinishDataEntry(false);
                }
                tcs.SetResult(true);

            });
            alert.SetNegativeButton("Cancel", (senderAlert, args) =>
            {
                tcs.SetResult(false);

            });

            RunOnUiThread(() =>
            {
                Prompt = alert.Create();
                Prompt.SetCanceledOnTouchOutside(false);
                Prompt.Show();

            });

            return tcs.Task;

        }

        void DisplayInspectionPrompt(List<string> sChildForms, bool bPenEdit, bool bIsListEdit)
        {
          if (sChildForms == null || SelteTia.SelteTia.GetConfigSetting("GARMELIOMODE") == "Yes")
        {



            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Would you like to record a " + _sChildForm + " ?");

            alert.SetPositiveButton("Okay", (object s, DialogClickEventArgs e) =>
            {
                if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                {
                    FinishDataEntry(sChildForms, bPenEdit, bIsListEdit);

                }
                else
                {
                    ChildFormAlert();
                }
            });
            alert.SetNegativeButton("No", (senderAlert, args) =>
            {

                Finish();
                SetChildGeomValue("", "");
            });

            alert.SetCancelable(false);

            RunOnUiThread(() =>
            {
                alert.Show();

            });

        }
        else if (sChildForms.Count > 1)
        {
            int iAns = 0;

            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Would you like to record a child feature ?");

            alert.SetSingleChoiceItems(sChildForms.ToArray(), 0, (object sender, DialogClickEventArgs e) => iAns = e.Which);
            alert.SetPositiveButton("Okay", (object s, DialogClickEventArgs e) =>
            {
                _sChildForm = sChildForms[iAns];
                if (File.Exists(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), _sChildForm + ".JSN")))
                {
                    FinishDataEntry(sChildForms, bPenEdit, bIsListEdit);

                }
                else
                {
                    ChildFormAlert();
                }
            });
            alert.SetNegativeButton("No", (senderAlert, args) =>
            {
                Finish();
                SetChildGeomValue("", "");
            });

            alert.SetCancelable(false);

            RunOnUiThread(() =>
            {
                alert.Show();

            });
        }
    }

        void FinishDataEntry(List<string> sChildForms, bool bPenEdit, bool bIsListEdit)
        {

            Intent getChildForm = new Intent(this, typeof(DataEntryController));
            getChildForm.PutExtra("FormName", _sChildForm);

            if (sChildForms != null && sChildForms.Count != 0)
            {
                if (SelteTia.SelteTia.GetConfigSetting("GARMELIOMODE") == "Yes")
                {
                    getChildForm.PutExtra("ChildForms", sChildForms.ToArray()); //need to tell the next follow
                }
            }

            if (SelteTia.SelteTia.GetConfigSetting("SINGLEFORMPERJOB") == "True")
            {
                string sNewFoid = "";
                string sNeweJsonLine = "";

                UpdateSingleFormInstance(_sChildForm, ref sNewFoid, ref sNeweJsonLine);

                getChildForm.PutExtra("Foid", sNewFoid); // since enabled gps
                getChildForm.PutExtra("ExistingData", sNeweJsonLine);

                getChildForm.PutExtra("singleInstance", true);
            }

            getChildForm.PutExtra("RecordNewMap", _bIsRecordNewMap);
            getChildForm.PutExtra("bPenEdit", bPenEdit);
            getChildForm.PutExtra("bListEdit", bIsListEdit);

            Finish();
            StartActivity(getChildForm);
            OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);

            LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;

            SelteTia.SelteTia.WriteToDebug("");
        }

        void UpdateSingleFormInstance(string sFormName, ref string sFoid, ref string slineToEdit)
        {
            //search for file
            string sJob = GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");

            System.IO.StreamReader file = new System.IO.StreamReader(SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL");

            string sLine;

            while ((sLine = file.ReadLine()) != null)
            {
                string sEntryClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLine);

                if (sEntryClass == sFormName)
                {
                    sFoid = SelteTia.SelteTia.ExtractJSONfield("_FOID", sLine);

                    slineToEdit = sLine;
                }
            }

            file.Close();


        }

        List<string> CheckMultiChild()
        {
            string[] sTest = null;
            List<string> lCseperatedFieldValues = null;

            if (_sChildForm.Contains(','))
            {
                lCseperatedFieldValues = new List<string>();
                sTest = _sChildForm.Split(',');
                _sChildForm = sTest[0];

                lCseperatedFieldValues = sTest.ToList();

                if (SelteTia.SelteTia.GetConfigSetting("GARMELIOMODE") == "Yes")
                    lCseperatedFieldValues.RemoveAt(0);

            }
            else if (_ChildForms != null)
            {
                lCseperatedFieldValues = new List<string>();
                _sChildForm = _ChildForms[0];

                lCseperatedFieldValues = _ChildForms.ToList();

                if (SelteTia.SelteTia.GetConfigSetting("GARMELIOMODE") == "Yes")
                    lCseperatedFieldValues.RemoveAt(0);
            }

            ISharedPreferences prefs = GetSharedPreferences("GEOM.preferences", FileCreationMode.Private);
            prefs.Edit().PutString("ChildForm", _sChildForm).Commit();
            return lCseperatedFieldValues;
        }

        private void ChildFormAlert()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Child form does not exist");

            alert.SetPositiveButton("Yes", (senderAlert, args) =>
            {
                Finish();
                LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;
            });

            alert.SetCancelable(false);

            RunOnUiThread(() =>
            {
                alert.Show();
            });
        }

        void CreateLastID()
        {

            try
            {
                string sPath = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "LastID.TXT";

                System.IO.File.WriteAllText(sPath, _sGuid);

            }
            catch (Exception ex)
            {

                SelteTia.SelteTia.WriteToDebug("Creating Last Id Failed:" + ex.Message);

            }
        }

        protected void CreateCasheFile()
        {

            try
            {

                string sClassFormName = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + _sFormName + ".TXT";
                sClassFormName = sClassFormName.Replace("WRITE-", "");

                string sFoid = _sGuid;

                System.IO.File.WriteAllText(sClassFormName, sFoid);

                if (IsParentForm() == true)
                {
                    System.IO.File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting())  + "/lastParentID.TXT", sFoid);
                }



            }
            catch (Exception ex)
            {

                SelteTia.SelteTia.WriteToDebug("Creating Cache Failed:" + ex.Message);

            }
        }

        protected bool IsParentForm()
        {

            if (_expandableTableItems.Count > 1)
            {
                string sField = _expandableTableItems[1].FieldDefinition;
                if (SelteTia.SelteTia.ExtractJSONfield("FieldDesc", sField).StartsWith("Parent"))
                {
                    return true;
                }
            }

            return false;
        }

        protected void SettingSave()
        {
            string fieldName = "";
            string password = SelteTia.SelteTia.GetConfigSetting("PASSWORD");

            foreach (FormEntryDef c in _expandableTableItems)
            {
                string sFieldDefinition = c.FieldDefinition;
                fieldName = SelteTia.SelteTia.ExtractJSONfield("FieldName", sFieldDefinition);

                if (fieldName == "DEVICEFUNCTION")
                {
                    try
                    {

                        System.IO.File.WriteAllText(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/" + "DeviceFunction.TXT", c.FieldValue);

                    }
                    catch (Exception ex)
                    {

                        SelteTia.SelteTia.WriteToDebug("Creating Cache Failed:" + ex.Message);

                    }
                }

                SelteTia.SelteTia.SetConfigSetting(fieldName, c.FieldValue);
            }


            if (password != "")
            {
                SelteTia.SelteTia.SetConfigSetting("PASSWORD", password);
            }
        }

        protected void SaveJobCard(AlertDialog SavePromptAlert)
        {

            string jSN = CompileJsonData();
            string jobName = SelteTia.SelteTia.ExtractJSONfield("Name", jSN);
            bool bExists = false;

            string sMobileDataFolder = SelteTia.SelteTia.GetMobileDataFolder();

            foreach (var dirPath in new DirectoryInfo(sMobileDataFolder).GetDirectories())
            {
                if (sMobileDataFolder + "/" + jobName == dirPath.ToString())
                {
                    bExists = true;
                }
            }

            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"[\#%&*{}/:<>?^!\@£*|]");

            if (jobName == "" || bExists)
            {

                Alert("Error", "Name cannot empty or duplicate");
                RunOnUiThread(() =>
                {
                    SavePromptAlert.Dismiss();
                });
                return;
            }
            else if (rgx.IsMatch(jobName))
            {
                Alert("Error", "Can't contain illegal characters " + rgx);
                RunOnUiThread(() =>
                {
                    SavePromptAlert.Dismiss();
                });
                return;

            }
            else
            {
                SetNewAntennaHeight(jSN);

                //Just Make Job Card
                SaveNewJob(jobName, jSN);

                Intent result = new Intent();
                result.PutExtra("JobName", jobName);
                SetResult(Android.App.Result.Ok, result);

                Finish();

                 LaserData.MyLaserCalculatedDataEvent -= LaserData_MyLaserCalculatedDataEvent;

                OverridePendingTransition(Resource.Animation.activity_open_scale, Resource.Animation.activity_close_translate);

            }
        }

        void SetNewAntennaHeight(string sNewJsonline)
        {
            string sFieldValue = SelteTia.SelteTia.ExtractJSONfield(FindFieldWithDefault("!ANTENNAHEIGHT"), sNewJsonline);

            if (sFieldValue != "")
            {
                SelteTia.SelteTia.SetConfigSetting("ANTHEIGHT", sFieldValue);
            }
        }

        protected int ReturnNextFileCount(bool directoryCreated)
        {
            int returnVal = Directory.GetDirectories(SelteTia.SelteTia.GetMobileDataFolder()).Count();

            if (!directoryCreated)
            {
                return returnVal + 1;
            }
            else
            {
                return returnVal;
            }

        }

        protected void IncrementToNextField(int iIndexValue)
        {
            if (iIndexValue < _expandableTableItems.Count)
            {
                string _sFieldDefinition = _expandableTableItems[iIndexValue].FieldDefinition;
                string _sFieldType = SelteTia.SelteTia.ExtractJSONfield("FieldType", _sFieldDefinition).ToUpper();

                _bEndOfForm = false;
                _iSelectedIndex = iIndexValue;
                
                int iGetLength = SelteTia.SelteTia.ToInt(SelteTia.SelteTia.ExtractJSONfield("FieldLength", _expandableTableItems[iIndexValue].FieldDefinition));

                //Confirm what fields types are main fields for data entry
                List<string> readType = new List<string>();
                readType.Add("TEXT");
                readType.Add("DATE/TIME");
                readType.Add("NUMERIC");
                readType.Add("LIST");
                readType.Add("SKETCH");
                readType.Add("PHOTO");

                if (_expandableTableItems[iIndexValue].Heading.ToLower().Contains("section") == false)
                {
                    if (iGetLength > 1 || readType.Contains(_sFieldType))
                    {
                        if (IsReadOnly(_sFieldDefinition) || IsHiddenField(_sFieldDefinition))
                        {
                            GenerateReadOnlyDefaultClicks(_sFieldDefinition);
                            IncrementToNextField(iIndexValue + 1);

                            return;
                        }
                    }

                    if (_bNASelected)
                    {
                        _bNASelected = false;
                        IncrementToNextField(iIndexValue + 1);
                    }
                    else
                    {

                        System.Console.WriteLine("HERE");
                        ProcessListClick(_sFieldType, _expandableTableItems[iIndexValue].FieldValue, _expandableTableItems[iIndexValue].FieldDefinition, iIndexValue, _expandableTableItems[iIndexValue].Heading, 2);
                    }
                }

            }
            else
            {
                _bEndOfForm = true;
                System.Console.WriteLine("Max hit");
            }
        }

        bool IsReadOnly(string sDef)
        {
            if (!_overrideReadOnly)
            {
                if (SelteTia.SelteTia.ExtractJSONfield("ReadOnly", sDef) == "True")
                {
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        bool IsHiddenField(string sDef)
        {
            if (SelteTia.SelteTia.ExtractJSONfield("FieldDesc", sDef).Contains("-HIDE"))
            {
                return true;
            }

            return false;
        }

        protected bool CheckMandotoryFields()
        {
            List<string> sMissingValues = new List<string>();

            string bString = "";

            foreach (string s in ManitoryFields)
            {
                string fName = FindFieldFromDesc(s);
                if(fName == "")
                {
                    fName = s;
                }

                if (GetGridValue(fName) == "")
                {
                    sMissingValues.Add(s);
                }
            }

            foreach (string s in sMissingValues)
            {
                bString = bString + s + " , ";
            }

            if (bString != "")
            {
                bString = bString.TrimEnd(' ');
                bString = bString.TrimEnd(',');
                Alert("Manditory Fields Not Set", bString);
                return false;
            }

            return true;
        }

        private void CreateSecondFeatures()
        {
            bool bNewFeature = true;

            if (_sExistingData != "")
            {
                bNewFeature = false;
            }

            if (SelteTia.SelteTia.GetConfigSetting("SECONDFEA") == "Yes")
            {

                SelteTia.KMTUserFeatures.CreateSecondaryFeatures(SelteTia.SelteTia.ExtractJSONfield("_FOID", _sNewJsonLine),
                                            SelteTia.SelteTia.ExtractJSONfield("_GEOM", _sNewJsonLine),
                                            SelteTia.SelteTia.ExtractJSONfield("_CLASS", _sNewJsonLine),
                                            _sNewJsonLine,
                                            bNewFeature,
                                            _sCurrentJob,
                                            _sFeatureStyling,
                                            _sGuid
                                            );
            }

            if (_sFormName.ToLower() == "transect")
            {
                SelteTia.KMTUserFeatures.CreateTransectFeatures(_sNewGeom, _sCurrentJob);
            }


        }

        private List<string> CheckFormIsFinished()
        {
            List<string> missingEntry = new List<string>();

            if(SelteTia.SelteTia.GetConfigSetting("COMPLETEFORMS") != "Yes")
            {
                return missingEntry;
            }

            foreach (FormEntryDef o in _expandableTableItems)
            {
                if (o.FieldValue == "" || o.FieldValue == null)
                {
                    if (!o.FieldDescription.ToLower().Contains("section") && !o.Heading.ToLower().Contains("section"))
                    {
                        if (o.FieldDescription != "")
                        {
                            missingEntry.Add(o.FieldDescription);
                        }
                        else
                        {

                            missingEntry.Add(o.Heading);
                        }
                    }
                }
            }

            return missingEntry;

        }

        private void DeleteKmtCommentFiles()
        {
            string[] fileEntries = Directory.GetFiles(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()));

            foreach (string fileName in fileEntries)
            {
                if (fileName.Contains("kmtCommentBox"))
                {
                    SelteTia.SelteTia.DeleteFile(fileName);
                }
            }
        }

        private void ExtractEmailAsPriorityMessage(string sClass, string sJSON, string sGEOM)
        {
            string sEmailList = SelteTia.SelteTia.ExtractJSONfield("emailto", sJSON);

            if (sEmailList == "" || sEmailList == "NA")
                return;

            string sTrackerServer = SelteTia.SelteTia.GetConfigSetting("TRACKERSERVER");

            double dlat = 0;
            double dlong = 0;
            double dalt = 0;

            SelteTia.PT3D poPT = SelteTia.SelteTia.WKTtoPT(_sNewGeom);

            ConvetCoord(poPT, out dlat, out dlong, out dalt);

            string msgId = "Q" + DateTime.Now.Ticks.ToString().Substring(0, 11);

            sEmailList = sEmailList.Replace("+", ",");

            var sTitle = SelteTia.SelteTia.GetAppName(this) + " Priority Message";
            var sBody = SelteTia.SelteTia.GetAppName(this) + " user " + SelteTia.SelteTia.GetConfigSetting("USERNAME") + " has recorded a priority " + sClass + " at " + SelteTia.SelteTia.StandardDate(DateTime.Now) + "\\n\\n";

            List<string> fieldNames = SelteTia.SelteTia.ExtractJSONFieldNames(sJSON);
            sBody += "Company:" + SelteTia.SelteTia.GetConfigSetting("COMPANY") + "\\n";
            foreach (string s in fieldNames)
            {
                if (s.StartsWith("_") || s.StartsWith("emailto"))
                    continue;

                string val = SelteTia.SelteTia.ExtractJSONfield(s, sJSON);
                if (val != "")
                {
                    sBody += s + ":" + SelteTia.KMTDigitiser.ReplaceSpecialChar(val) + "\\n";
                }
            }

            sBody += "Location:" + dlat + "," + dlong;

            var sWeblink = sTrackerServer + "/Tracker/solvalinEmail?&msgId=" + msgId + "&sRecipient=" + SelteTia.KMTDigitiser.ReplaceSpecialChar(sEmailList) + "&sTitle=" + sTitle + "&sBody=" + sBody + "\\nhttps://portal.example/live/mainpage.html?highlightfoid=" + SelteTia.SelteTia.ExtractJSONfield("_FOID", sJSON); ;

            SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(false) + "/" + msgId + ".MSG", sWeblink);
        }

        private string CreateGoogleMapLink(int iStyle)
        {
            string returnVal = "";

            double dlat = 0;
            double dlong = 0;
            double dalt = 0;

            SelteTia.PT3D poPT = SelteTia.SelteTia.WKTtoPT(_sNewGeom);

            ConvetCoord(poPT, out dlat, out dlong, out dalt);

            if (iStyle == 1)
            {
                returnVal = "http://maps.googleapis.com/maps/api/staticmap?center=" + dlat + "," + dlong + "&zoom=13&size=600x600&maptype=roadmap";

                returnVal = returnVal + "&markers=color:red%7Clabel:%7C" + dlat + "," + dlong;
            }
            else if (iStyle == 2)
            {
                returnVal = "https://maps.google.com/maps?q=" + dlat.ToString("0.000000") + "," + dlong.ToString("0.000000") + "&z=12&t=m";

            }

            return returnVal;
        }
    }
}
