/*
 * Runs one map screen in four modes, chosen by the MapType intent extra: navigating the current
 * job (0), picking a single point (1), and drawing a line (2) or a closed shape (3) from taps, GPS
 * readings or Bluetooth shots. OnCreate reads config settings, picks the layout and wires the
 * buttons. Rendering waits for OnWindowFocusChanged, which builds the map and job renderers once
 * the view has a size and then calls MapZoom. MapZoom renders overlays and the job into _bmp, and
 * SetImgToBitMap copies that into _TempBmp with the live marks painted over it. GPS readings
 * arrive as GPSTime preference changes and taps come through OnTouch and p2m; both can add nodes
 * or select, split, trim, combine or duplicate features in the job file. The screen ends with
 * SetResult and Finish, and saves its navigation state to a cache file that
 * ResumeNavigationSession reads back on the next focus.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Android;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.App;
using SelteTia;
using map;
using System.Text;
using SolvaLin.Droid;
using System.Threading.Tasks;
using Android.Util;
using System.Timers;


namespace SolvaLin.Droid
{
    /// <summary>
    /// The activity is itself the listener for touches on the map view, preference changes,
    /// cancelled feature-choice dialogs and compass sensor readings, so all of those callbacks work
    /// on the same shared fields below.
    /// </summary>
    [Activity(Label = "MapControllerV2")]
    public class MapControllerV2 : Activity, View.IOnTouchListener, ISharedPreferencesOnSharedPreferenceChangeListener, IDialogInterfaceOnCancelListener, Android.Hardware.ISensorEventListener
    {
        /// <summary>
        /// Holds the result of the latest navigation calculation for drawing. ArrowLogic sets
        /// bShowArrow, while BullsEyeLogic and the golf calculation clear it, and picNav_Paint
        /// reads it to choose between the arrow and the bullseye view.
        /// </summary>
        private class clsNavigateInfo
        {
            public bool bShowArrow = false;
            public double dArrowBrg = 0.0;
            /// <summary>
            /// Set by BullsEyeLogic: y is the forward/back distance and x the left/right distance
            /// to the target after rotating by the frozen heading. Both are passed to
            /// TargetInsructions.
            /// </summary>
            public PT3D dptRotatedDeltas = new PT3D(0, 0, 0);
        }

        private List<PT3D> iAutoRecordDistNodes = new List<PT3D>();

        /// <summary>
        /// Base map image at the map view's size, holding the overlays and the job as MapZoom drew
        /// them. It is re-rendered only on zoom, at the end of a pan or when the data changes;
        /// every other refresh just copies it into _TempBmp, so the costly render is not repeated.
        /// </summary>
        private Bitmap _bmp = null;

        private ImageView mapView;

        /// <summary>
        /// The image actually shown in mapView. It is either a copy of _bmp with the per-update
        /// marks (GPS position, panels, zoom slider, line nodes) painted over it by SetImgToBitMap,
        /// or the shifted _bmp while a pan is in progress.
        /// </summary>
        private Bitmap _TempBmp;

        /// <summary>
        /// Stays null until the first OnWindowFocusChanged builds it with the screen density, so
        /// drawing calls made before then fail inside their try blocks.
        /// </summary>
        private map.MapRender.clsVectorRender _mapRender = null;

        /// <summary>
        /// Holds the job file's features, the current selection and the nodes of the line being
        /// drawn. It is rebuilt after a delete or a duplicate so the map matches the rewritten job
        /// file.
        /// </summary>
        private JobRender _jobRender = null;

        private Paint p;

        private List<Point> _kerbPoints = new List<Point>();

        private List<PT3D> dLinePoints = new List<PT3D>();

        private ImageButton bCentreLocation;

        /// <summary>
        /// The Location.preferences store. The GPS side writes Easting, Northing, Level, Bearing,
        /// Accuracy, PositionCount and GPSTime here, and this screen also keeps its last map
        /// centre, zoom and GPS-follow flag in it.
        /// </summary>
        private ISharedPreferences _prefs;

        /// <summary>
        /// MapSync.preferences. It is registered for change callbacks the first time
        /// MapTileDownload runs, so that a SyncCount change from the sync screen redraws this map.
        /// </summary>
        private ISharedPreferences _listener;

        /// <summary>
        /// _dMapX and _dMapY are the map coordinates at the centre of the view. Changing them shows
        /// nothing until MapZoom redraws.
        /// </summary>
        private double _dMapY = 0;

        private double _dMapX = 0;

        /// <summary>
        /// Map units per screen pixel, used by p2m, PixToM and MapZoom. At 0.125 one map unit spans
        /// 8 pixels; MapZoom(0.5) halves it to zoom in and MapZoom(2) doubles it to zoom out.
        /// </summary>
        private double _dMapScale = 0;

        private int _iPrevLevel = 3;

        /// <summary>
        /// Zoom slider position chosen while dragging, from 1 to 5. On release the levels map to
        /// scale factors 0.25, 0.5, 1, 2 and 4, so level 3 means no change.
        /// </summary>
        private int _iCurrentIndicatorLevel = 3;

        /// <summary>
        /// Becomes true once a finger moves more than 100 pixels from where it went down. The Up
        /// event then treats the gesture as a pan or a slider drag instead of a tap.
        /// </summary>
        private bool _bDragging = false;

        /// <summary>
        /// When true, the map recentres on the GPS position whenever that position leaves the
        /// screen. Any pan clears it.
        /// </summary>
        private bool _bCentreOnGPS = false;

        /// <summary>
        /// Makes the next GPS reading become a node whatever its distance from the last recorded
        /// node. AddNextGpsPoint clears it after one use.
        /// </summary>
        private bool _bIgnoreRecordDistance;

        /// <summary>
        /// While true, every GPS reading loaded by LoadPreferences is offered to AddNextGpsPoint.
        /// It stays set during auto recording; otherwise it is cleared after one reading.
        /// </summary>
        private bool _bNextGpsPosition;

        /// <summary>
        /// Latest GPS position read from the preferences. A zero X or Y is taken to mean there is
        /// no position yet, in CentreCurrentLocation and SetImgToBitMap.
        /// </summary>
        private double _GPSX = 0;
        private double _GPSY = 0;
        private double _GPSZ = 0;

        /// <summary>
        /// Point chosen in point-picking mode (map type 1). When X and Y are both zero nothing has
        /// been chosen yet, and SaveLocationGEOM refuses to return.
        /// </summary>
        private double _tempNewY = 0;
        private double _tempNewX = 0;
        private double _tempNewZ = 0;

        private string _sRasterGroup = "";
        private string _sVectorGroup = "";
        private string _sRasterGroup2 = "";

        /// <summary>
        /// Selected feature in the renderer's getSelectedFeature form. The delete, duplicate and
        /// pen-edit code split it on '/' into class and FOID. SetGPS overwrites it with the
        /// getSelectedFeature(false) form.
        /// </summary>
        private string _sSelectedRecord = "";

        /// <summary>
        /// Navigation text shown in the panel. The golf modes use tag and value lines separated by
        /// "\n". The bullseye form is "&lt;dist&gt; &lt;dir&gt; / &lt;dist&gt; &lt;dir&gt;", which
        /// DrawBullsEyeArrows parses and SaveNavInstruction splits into cache files.
        /// </summary>
        private string _sDistanceLabel = "";

        /// <summary>
        /// Map type: 0 navigation, 1 point picking, 2 line, 3 closed shape. It selects the layout,
        /// the buttons, what a tap does and what geometry SaveLineDrawable returns.
        /// </summary>
        private int _iMapType = 0;

        /// <summary>
        /// Screen density read from DensityMetrics.preferences, defaulting to 1, and passed to both
        /// renderers.
        /// </summary>
        private float _fDen;

        /// <summary>
        /// The renderer's feature object for the current selection. The split code, the tools menu
        /// and the session restore read its FOID, class, node list and type.
        /// </summary>
        private kmtFeature _SelectedFeature = null;

        /// <summary>
        /// True while auto recording is on. It keeps _bNextGpsPosition set after each reading.
        /// </summary>
        private bool _bAutoLinear = false;

        /// <summary>
        /// Pixel centre of the zoom slider, set in OnWindowFocusChanged.
        /// </summary>
        private int iZoomCoordx = 0;

        private int iZoomCoordy = 0;

        /// <summary>
        /// Current slider knob position in pixels. It moves to the snapped level while dragging and
        /// returns to the slider centre on release.
        /// </summary>
        private int iZoomSliderX = 0;

        private int iZoomSliderY = 0;

        /// <summary>
        /// Overlay settings read from MapManager.txt by LoadExistingMapLayers: a heading and five
        /// on/off flags per line.
        /// </summary>
        private List<MapManagerOverlay> _lMapManagerOverlayData = new List<MapManagerOverlay>();

        /// <summary>
        /// Taken from JOBDISP. When false, the job is drawn only at map level 0, the closest zoom.
        /// </summary>
        private bool _bDisplayJobsAtZoom = true;

        private string _sSelectedJob = "";

        bool _bFirstRecordDistNode = true;

        /// <summary>
        /// True while the navigation panel is active. LoadPreferences then calls SetGPS for every
        /// reading, SetImgToBitMap paints the panel, and taps in the panel's area cycle the forced
        /// arrow mode.
        /// </summary>
        private bool _bUpdateNavigationWindow = false;

        private const int DRAWLINEVIEW = 1;

        private const int DEFAULTVIEW = 0;

        /// <summary>
        /// WKT geometry of the navigation target, looked up in the job file by FOID. It is kept
        /// until the selection changes so the file is not reread on every reading.
        /// </summary>
        private string _sNavGeom = "";

        /// <summary>
        /// Target points for the golf modes. What each index means depends on _iNavigateMode;
        /// BOT_QUAD, for example, expects four points in the order BOT, FC, FL, FR.
        /// </summary>
        private List<PT3D> _NavigateFeature = new List<PT3D>();

        /// <summary>
        /// Node list of the green outline for BOG_GREEN. FindLastIntersection closes it in place by
        /// appending its first node.
        /// </summary>
        private List<PT3D> _NavigateGreen = new List<PT3D>();

        /// <summary>
        /// Points tapped in trim mode. The first and last are the trim limits, and SetImgToBitMap
        /// draws them in orange.
        /// </summary>
        private List<PT3D> _TrimmingPoints = new List<PT3D>();

        /// <summary>
        /// Arrow angle in radians relative to the direction of travel. ArrowLogic sets it and
        /// DrawArrow uses it.
        /// </summary>
        private double _dArrowBrg = 0.0;

        /// <summary>
        /// Heading in radians taken from the last GPS bearing. SetGPS updates it only when the
        /// bearing is above zero, so a zero bearing keeps the previous heading.
        /// </summary>
        private double _LastBrg = 0.0;

        private int _iNavigateMode = NAV_MODES.NONE;

        private PT3D _NavigatePoint = null;

        private int _iNextGPSMode;
        
        /// <summary>
        /// Pixel coordinates of the last tap.
        /// </summary>
        private PT3D _ptClicked = new PT3D(0, 0, 0);

        /// <summary>
        /// GetNavDist uses 3D distance when this is true and plan distance otherwise.
        /// </summary>
        private bool _b3dNav = false;

        /// <summary>
        /// Bullseye tolerance text from the NAVACC setting. TargetInsructions converts it to a
        /// number on each call.
        /// </summary>
        private string _sTargetNavAcc = "0";

        private double _dCourseTol = 0;

        private bool _FixedOrient;

        /// <summary>
        /// Heading in radians that is frozen for the bullseye view. DrawArrow sets it to -1 so that
        /// the first bullseye update afterwards captures the current heading. Its starting value 0
        /// is used if the bullseye appears before any arrow has been drawn.
        /// </summary>
        private double _dBullsEyeOrientation = 0.0;

        /// <summary>
        /// Whether taps also search the background overlays. It is stored in the SELECTBACKGROUND
        /// setting so it survives restarts.
        /// </summary>
        bool _bSelectFromBackground = false;

        /// <summary>
        /// True from a Down event inside the zoom slider's hit box until release. It makes Move
        /// events move the slider instead of panning.
        /// </summary>
        private bool _bZooming = false;

        /// <summary>
        /// Hit box of the zoom slider in pixels, 50 either side of its centre, set in
        /// OnWindowFocusChanged.
        /// </summary>
        int startYThresh;
        int countYThresh;
        int startXThresh;
        int countXThresh;

        private bool _bHasZoomed = false;

        private ProgressDialog _progressDialog;
        /// <summary>
        /// Timer that closes the loading dialog 1.5 seconds after it opens.
        /// </summary>
        private System.Timers.Timer _timer;

        /// <summary>
        /// Set before the job loads, so later focus events (which also run OnWindowFocusChanged) do
        /// not start a second load.
        /// </summary>
        bool _bRenderingJobs = false;

        /// <summary>
        /// Chainage panel state from Chainage.preferences. _dStartChainage is added to every
        /// measured chainage.
        /// </summary>
        bool _bChainageMode = false;

        double _dStartChainage = 0;

        /// <summary>
        /// Map level from 0 to 4 computed by the last MapZoom, passed to the tile sync screen.
        /// </summary>
        int _iMapLevel = 0;

        /// <summary>
        /// _bDynamicWMS says the WMSDYNA feature is configured. _bDynamicWMSEnabled is the user's
        /// on/off choice, toggled by the sync button and saved as MapsOn.
        /// </summary>
        private bool _bDynamicWMSEnabled = false;
        private bool _bDynamicWMS;

        private bool _bTrimCat;

        bool _bChainageDec;

        ImageButton bSyncMaps;

        /// <summary>
        /// Minimum spacing between automatically recorded nodes, from AUTORECDIST. A value of 0
        /// records every reading.
        /// </summary>
        private int _iAutoRecordDistance;

        /// <summary>
        /// Passed to every DrawJob call. It is set when the WORKFLOW setting is Inspection.
        /// </summary>
        private bool _bInspectionMode = false;

        /// <summary>
        /// Taken from DISPEN. While true, taps add nothing in the line modes until the Enable pen
        /// entry menu item clears it.
        /// </summary>
        bool _bDisableLinearPenEntry = false;

        private Android.Graphics.Canvas mainC;

        private Android.Graphics.Rect mainRect;

        /// <summary>
        /// Bullseye tolerance flags set by TargetInsructions. The alert tone plays once when both
        /// axes are in tolerance, and _bNotifyAudioTol is reset when either axis leaves tolerance.
        /// </summary>
        bool _bLeftRightInTol;
        bool _bForwardBackInTol;
        bool _bNotifyAudioTol;

        /// <summary>
        /// Armed by PromptDuplicatedRecord. The next tap places a copy of the selected record and
        /// then clears it.
        /// </summary>
        private bool _bDuplicateRecord;

        /// <summary>
        /// Trim mode: taps collect _TrimmingPoints instead of adding nodes.
        /// </summary>
        bool _bTrimming = false;

        private bool _bTabularVisabile = false;

        /// <summary>
        /// Forced navigation view. 0 lets the distance choose between arrow and bullseye; 1 forces
        /// the arrow and 2 the bullseye. Tapping the panel cycles between 1 and 2 and never returns
        /// to 0.
        /// </summary>
        int _iForcedNavMode = 0;

        /// <summary>
        /// Set by SegmentateRecord. The next GPS reading becomes the last node, and the screen
        /// returns with the segmentation flag.
        /// </summary>
        private bool _bSegmentateAfterNextNode = false;

        bool _bAutoRecord = false;

        /// <summary>
        /// Combine mode: the next tapped feature is merged with the one being edited.
        /// </summary>
        bool _bSelectAssetToCombine = false;

        /// <summary>
        /// Split mode. When _bSplitFeatureThree is also set, the split takes two taps and produces
        /// three pieces.
        /// </summary>
        bool _bSplitFeature = false;

        bool _bSplitFeatureThree = false;

        /// <summary>
        /// Set when the screen opens with GoToRecord. Once the job loads, the record at the map
        /// centre is selected and previewed.
        /// </summary>
        bool _bHighlightDataListSelection = false;

        /// <summary>
        /// Tabular side panel and its data source, created once in CreateTabularFragment for map
        /// type 0.
        /// </summary>
        TabulaDisplay pFragment = null;

        SolvaLin.Droid.Class.TabularCellData TCD = null;

        /// <summary>
        /// GPS position at the last table refresh. The table refreshes only after moving more than
        /// 10 units from it.
        /// </summary>
        PT3D prevCoord = null;

        bool _bTabActivated = false;

        int width = 0;
        int height = 0;

        /// <summary>
        /// Latest accelerometer and magnetometer readings, plus the rotation matrix and angles that
        /// UpdateOrientationValue derives from them.
        /// </summary>
        float[] _fAccelerometerReading = new float[3];
        float[] _fMagnetometerReading = new float[3];
        float[] _fRotationMatrix = new float[9];
        float[] _fOrientationAngles = new float[3];

        SensorManager _sensorManager;

        Sensor _accelerometerSensor;
        Sensor _magnecticSensor;

        /// <summary>
        /// Features at the last tapped position. SetSelectedRecord indexes into this list, so it
        /// must not change between building the chooser and the user's pick.
        /// </summary>
        private List<kmtFeature> duplicatePosFeatures = new List<kmtFeature>();

        /// <summary>
        /// Compass azimuth in radians, used by TrimToLength.
        /// </summary>
        double bearing;

        /// <summary>
        /// Tap point kept when a split tap hit several features, so that Split can use it after the
        /// user picks one.
        /// </summary>
        PT3D _dSelectedNodeToSplit = new PT3D(0, 0, 0);

        /// <summary>
        /// Position of the last node kept by the spacing rule. Starting auto recording resets it to
        /// 0,0, so the first reading is measured from the origin and is normally far enough away to
        /// be added.
        /// </summary>
        private PT3D dptLastAutoRecordedPoint = new PT3D(0, 0, 0);

        private clsNavigateInfo _myNavigateInfo = new clsNavigateInfo();

        /// <summary>
        /// 1 before the first tap of a three-way split and 2 before the second.
        /// </summary>
        int _iSplitCount = 1;

        /// <summary>
        /// Class and FOID of the feature being edited, taken from the intent. They identify the
        /// target for split, combine, suspend and recorded nodes.
        /// </summary>
        private string _sFeatureName = "";

        private string _SFOID = "";

        /// <summary>
        /// WKT of the feature being edited, taken from the intent. It is loaded as the line nodes
        /// after each job load.
        /// </summary>
        private string _sExisitingGeom = "";

        /// <summary>
        /// JSON records of the two pieces produced by the last split.
        /// </summary>
        string _JSONSplitFeatureOne;
        string _JSONSplitFeatureTwo;

        /// <summary>
        /// Selection saved when duplicating, so that Yes in ConfirmSecondDupSelection can arm
        /// another copy of the same record.
        /// </summary>
        private string _sDuplicateRecord = "";

        /// <summary>
        /// Reads settings and intent extras, sets the layout for the map type and wires the
        /// buttons. Nothing is rendered here; that waits for OnWindowFocusChanged, where the map
        /// view has its measured size.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            // Registers for Location.preferences changes so GPS updates reach
            // OnSharedPreferenceChanged. Each exit path through the screen's buttons unregisters
            // before Finish.
            GetSharedPreferences("Location.preferences", FileCreationMode.Private).RegisterOnSharedPreferenceChangeListener(this);
            _prefs = this.GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            
            // An empty SELECTBACKGROUND leaves the default of false. The value is then written
            // back, so the setting exists from now on.
            String strSel = SelteTia.SelteTia.GetConfigSetting("SELECTBACKGROUND");
            if (strSel != "") { _bSelectFromBackground = Convert.ToBoolean(strSel); }
            SelteTia.SelteTia.SetConfigSetting("SELECTBACKGROUND", _bSelectFromBackground.ToString());

            if ((SelteTia.SelteTia.GetConfigSetting("WORKFLOW") == "Inspection") && SelteTia.SelteTia.GetConfigSetting("WORKFLOW") != "" )
            { _bInspectionMode = true; }

            try
            {
                // Job files over 5,000,000 bytes show a Loading Map dialog, which the timer closes
                // after 1.5 seconds.
                if (SelteTia.SelteTia.GetFileLength(CurrentJob()) > 5000000)
                {
                    ShowLoadingDialog();
                }
                // An unset JOBDISP counts as Yes.
                if (SelteTia.SelteTia.GetConfigSetting("JOBDISP") == "Yes" || SelteTia.SelteTia.GetConfigSetting("JOBDISP") == "") { this._bDisplayJobsAtZoom = true; }
                else { this._bDisplayJobsAtZoom = false; }
            
                if ((SelteTia.SelteTia.GetConfigSetting("WMSDYNA") == "True"))
                {
                    _bDynamicWMS = true;
                    // The saved on/off choice is restored only when the dynamic tile feature is
                    // configured.
                    _bDynamicWMSEnabled = _prefs.GetBoolean("MapsOn", false);
                }
                else { _bDynamicWMS = false; }

                if (SelteTia.SelteTia.GetConfigSetting("DISPEN") == "Yes")
                {
                    _bDisableLinearPenEntry = true;
                }
                // Decimal chainage is used only when TARGETACC is above 0 and below 2. For
                // example, 0.5 gives true, while 0 or an unset value gives false.
                if (SelteTia.SelteTia.ToDouble(SelteTia.SelteTia.GetConfigSetting("TARGETACC")) < 2 && SelteTia.SelteTia.ToDouble(SelteTia.SelteTia.GetConfigSetting("TARGETACC")) != 0)
                {
                    _bChainageDec = true;
                }

                _iAutoRecordDistance = SelteTia.SelteTia.ToInt(SelteTia.SelteTia.GetConfigSetting("AUTORECDIST"));
            
                this.ActionBar.Hide();
                
                // If the intent has no extras this throws; the catch logs it and the map type
                // stays 0, so the navigation layout is used.
                _iMapType = Intent.Extras.GetInt("MapType", 0);
                _sExisitingGeom = Intent.Extras.GetString("ExistingGEOM", "");
                _sFeatureName = Intent.Extras.GetString("FeatureName", "");
                _SFOID = Intent.Extras.GetString("FOID", "");
                SelteTia.SelteTia.WriteToDebug("Pulling through Intent Data");
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Pulling intent data: " + ex.Message);
            }
            
            SelteTia.SelteTia.WriteToDebug("Setting Map View");
            // A map type other than 0 to 3 sets no layout here.
            switch (_iMapType)
            {//set the apropriate view for the mode being used
                
                case 0:
                    SetContentView(Resource.Layout.NavMap);
                    CreateTabularFragment();
                    break;
                case 1:
                    SetContentView(Resource.Layout.NavMap2);
                    // Bluetooth shots become nodes or points through
                    // Bluetooth_Connector_AddNodeEvent. The save and cancel paths turn adding
                    // nodes off again.
                    SolvaLin.Droid.Class.Bluetooth_Connector.SetAddingNodes(true);
                    SolvaLin.Droid.Class.Bluetooth_Connector.AddNodeEvent += Bluetooth_Connector_AddNodeEvent;
                    break;
                case 2:
                case 3:
                    SolvaLin.Droid.Class.Bluetooth_Connector.SetAddingNodes(true);
                    SolvaLin.Droid.Class.Bluetooth_Connector.AddNodeEvent += Bluetooth_Connector_AddNodeEvent;
                    // AUTORECORDSHORT picks the compact layout, whose buttons are wired below as
                    // auto record and segment instead of enter-position and linear tools.
                    if (SelteTia.SelteTia.GetConfigSetting("AUTORECORDSHORT") == "Yes")
                    {
                        SetContentView(Resource.Layout.NavMapAutoRecordShort);
                    }
                    else
                    {
                        SetContentView(Resource.Layout.NavMapAutoRecord);
                    }
                    break;
            }

            try
            {
                this.mapView = (ImageView)FindViewById(Resource.Id.mapView1);
                // With GoToRecord, the map opens on the Easting/Northing stored in
                // GEOM.preferences with GPS following off, and the record there is highlighted
                // after the job loads. Otherwise the last saved view is restored.
                bool _bCentreAtRecord = Intent.Extras.GetBoolean("GoToRecord", false);

                ISharedPreferences input = this.GetSharedPreferences("GEOM.preferences", FileCreationMode.Private);
                SelteTia.SelteTia.WriteToDebug("Calling shared preferences and mapimage");

                ISharedPreferences densityPrefs = this.GetSharedPreferences("DensityMetrics.preferences", FileCreationMode.Private);
                _fDen = densityPrefs.GetFloat("Density", 1);
                
                if (_bCentreAtRecord)
                {
                    _bCentreOnGPS = false;
                    _dMapX = SelteTia.SelteTia.ToDouble(input.GetString("Easting",""));
                    _dMapY = SelteTia.SelteTia.ToDouble(input.GetString("Northing", ""));
                    _bHighlightDataListSelection = true;
                    
                }
                else
                {
                    RestoreOldMapCentre();
                }
       
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Calling shared preferences or getting current location or record: " + ex.Message);
            }
            // A zero scale, as on a first run with nothing saved, becomes 0.125 units per pixel.
            if (_dMapScale == 0) { _dMapScale = 0.125; }
            ((ImageButton)FindViewById(Resource.Id.m_bZoomIn)).Click += (sender, e) => {
                // When following GPS, the map first jumps to the GPS position, so zooming keeps
                // that position in the middle.
                if (_bCentreOnGPS)
                {
                    CentreCurrentLocation();
                }
                // 0.5 halves the units per pixel, doubling the size of everything drawn. The new
                // view is saved so it is restored next time.
                MapZoom(0.5);
                StoreNewMapCentre();
                if (_bDynamicWMSEnabled) { MapTileDownload(); }
            };
            ((ImageButton)FindViewById(Resource.Id.m_bZoomOut)).Click += (sender, e) => {
                if (_bCentreOnGPS)
                {
                    CentreCurrentLocation();
                }
                MapZoom(2);
                StoreNewMapCentre();
                if (_bDynamicWMSEnabled){ MapTileDownload(); }
            };


            // Always have this button on every mode
            ImageButton bTools = FindViewById<ImageButton>(Resource.Id.bTools);
            // The tools menu is wired in every map type. Its items depend on the selection at the
            // moment it is opened.
            toolsHandler(bTools);

            try
            {
                SelteTia.SelteTia.WriteToDebug("Setting buttom handlers");
                switch (_iMapType)
                {
                    case 0:
                        ImageButton bRecord = FindViewById<ImageButton>(Resource.Id.bRecord);
                        bRecord.Click += (sender, e) =>
                        {
                            Record("");
                        };

                        ImageButton bPen = FindViewById<ImageButton>(Resource.Id.bPen);
                        bPen.Click += (sender, e) => {
                            PenEdit();
                        };

                        ImageButton bCancel = FindViewById<ImageButton>(Resource.Id.bCancel);
                        bCancel.Click += (sender, e) => {
                            // Leaving through Cancel sets no result. It unregisters both
                            // preference listeners, saves the navigation session and opens the
                            // main screen.
                            GetSharedPreferences("MapSync.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
                            GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
                            SaveCurrentNavigationSession();
                            
                            Finish();
                            this.StartActivity(typeof(MainController));
                        };

                        bSyncMaps = FindViewById<ImageButton>(Resource.Id.syncMaps);
                        bSyncMaps.Click += (sender, e) =>
                        {
                            // The button toggles tile syncing only when WMSDYNA is configured, but
                            // a download is requested on every press.
                            if (_bDynamicWMS)
                            {
                                _bDynamicWMSEnabled = !_bDynamicWMSEnabled;
                                SetIconImage();
                            }
                            MapTileDownload();
                        };

                        ImageButton bTabular = FindViewById<ImageButton>(Resource.Id.bTabular);
                        bTabular.Click += (sender, e) => {
                            // AddTabularFragment is not awaited. The visibility flag flips at
                            // once, so a second press removes the panel.
                            _bTabActivated = true;
                            if (_bTabularVisabile == false)
                            {
                                AddTabularFragment();
                            }
                            else if (_bTabularVisabile == true)
                            {
                                RemoveTabularFragment();
                            }
                            _bTabularVisabile = !_bTabularVisabile;
                        };

                        // For one COMPANY value, the table opens by itself half a second after
                        // start by clicking the button.
                        if (SelteTia.SelteTia.GetConfigSetting("COMPANY").ToUpper() == "RENBERIA")
                        {
                            this.RunOnUiThread(async () => {
                                await Task.Delay(500);
                                bTabular.PerformClick();
                            });
                        }

                        // option to show the tabular view button
                        if ((SelteTia.SelteTia.GetConfigSetting("TABVIEW") == "Yes"))
                        { 
                            // With TABVIEW, the five buttons share the row at weight 0.2 each.
                            LinearLayout.LayoutParams Params = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.MatchParent, 0.2f);
                            bTools.LayoutParameters = Params;
                            bPen.LayoutParameters = Params;
                            bCancel.LayoutParameters = Params;
                            bRecord.LayoutParameters = Params;

                            bTabular.Visibility = ViewStates.Visible;
                            bTabular.LayoutParameters = Params;
                           
                        }
                        break;
                    case 1:
                        ((ImageButton)FindViewById(Resource.Id.bCancelLoc)).Click += (object sender, System.EventArgs e) => {
                            this.CancelLocationPen();
                        };
                        ((ImageButton)FindViewById(Resource.Id.bEnterPos)).Click += (object sender, System.EventArgs e) => {
                            // Takes the latest GPS position as the chosen point.
                            this.StoreNewPosition(_GPSX, _GPSY, _GPSZ);
                        };
                        ((ImageButton)FindViewById(Resource.Id.btnOK)).Click += (object sender, System.EventArgs e) => {
                            this.SaveLocationGEOM();
                        };
                        break;
                    case 2:
                    case 3:
                        ((ImageButton)FindViewById(Resource.Id.btnOK)).Click += (object sender, System.EventArgs e) => {
                            // OK returns an open line for type 2 and a closed one for type 3, with
                            // no trim and the entry not marked complete.
                            SaveLineDrawable(_iMapType, false,false, "",false);
                            SolvaLin.Droid.Class.Bluetooth_Connector.SetAddingNodes(false);
                        };

                        ImageButton bLineTools = FindViewById<ImageButton>(Resource.Id.bLineTools);
                        LineartoolsHandler(bLineTools);

                        ((ImageButton)FindViewById(Resource.Id.bRemLastPoint)).Click += (object sender, System.EventArgs e)
                            => RemoveLastLine();

                        if (SelteTia.SelteTia.GetConfigSetting("AUTORECORDSHORT") == "Yes")
                        {
                                // Toggles auto recording and its icon. StartOrSuspsendAutoRecord
                                // then starts or stops taking GPS readings as nodes.
                                ImageButton bAutoRecord = FindViewById<ImageButton>(Resource.Id.bAutoRecord);
                                bAutoRecord.Click += (sender, e) => {
                                    _bAutoRecord = !_bAutoRecord;
                                    if (_bAutoRecord)
                                    {
                                        bAutoRecord.SetImageResource(Resource.Drawable.AutoRecordOn);
                                    }
                                    else
                                    {
                                        bAutoRecord.SetImageResource(Resource.Drawable.AutoRecordOff);
                                    }
                                    StartOrSuspsendAutoRecord();
                                };
            
                                ImageButton bSegmentate = FindViewById<ImageButton>(Resource.Id.bSegmentate);
                                bSegmentate.Click += (sender, e) => { SegmentateRecord(); };

                        }
                        else
                        {
                            ((ImageButton)FindViewById(Resource.Id.bEnterPos)).Click += (object sender, EventArgs e) => {
                                // Takes exactly the next GPS reading as a node, whatever the
                                // spacing setting.
                                _bNextGpsPosition = true;
                                _bIgnoreRecordDistance = true;
                            };

                            ImageButton bLinTools = FindViewById<ImageButton>(Resource.Id.bLinTools);
                            bLinTools.Click += (sender, e) => {
                                LinearFeatures(bLinTools);
                            };
                        }
                        break;
                }
            }
            catch(Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Failed setting button handlers "+ex.Message);
            }

            bCentreLocation = (ImageButton)FindViewById(Resource.Id.bCentreLocation);
            bCentreLocation.Click += (sender, e) => {
                // A PositionCount of 10 or less counts as a usable position here, as it does in
                // OnSharedPreferenceChanged and SetImgToBitMap.
                if (_prefs.GetInt("PositionCount", 0) <= 10)
                {
                    _bCentreOnGPS = true;
                    SetIconImage();
                    CentreCurrentLocation();
                    StoreNewMapCentre();
                }
                else
                {
                    AlertNoFix();
                }
            };

            try
            {
                SelteTia.SelteTia.WriteToDebug("Setting on touch listner");
                mapView.SetOnTouchListener(this);
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Setting on touch listener: " + ex.Message);
            }

            SetIconImage();

            // Chainage panel settings. The key "StartChainaige" is read with that spelling, so it
            // must match where the value is written.
            ISharedPreferences inputTwo = this.GetSharedPreferences("Chainage.preferences", FileCreationMode.Private);


            _bChainageMode = inputTwo.GetBoolean("ChainageMode", false);
            _dStartChainage = SelteTia.SelteTia.ToDouble(inputTwo.GetString("StartChainaige", "0"));

            // Read as text. TargetInsructions converts it to a number on every call.
            _sTargetNavAcc = SelteTia.SelteTia.GetConfigSetting("NAVACC");
        }

        private void SetMapViewWeight(float v)
        {
            LinearLayout.LayoutParams Params = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, 0, v);
            this.mapView.LayoutParameters = Params;
        }

        /// <summary>
        /// Creates the table panel and its data source once. Each view state change of the panel
        /// calls MapZoom(1), so the map redraws at its new size.
        /// </summary>
        private void CreateTabularFragment()
        {
            if (pFragment == null)
            {
                TCD = new SolvaLin.Droid.Class.TabularCellData();
                pFragment = new TabulaDisplay(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels, this.TCD, this);
                pFragment.FragmentViewStateChange += PFragment_FragmentAdded;
            }

        }

        private void PFragment_FragmentAdded(object sender, EventArgs e)
        {
            MapZoom(1);
        }

        /// <summary>
        /// Adds the panel, commits the transaction on a worker thread, then fills it for the
        /// current GPS position.
        /// </summary>
        private async Task AddTabularFragment()
        {
            string jfl = CurrentJob();
            FragmentTransaction fragmentTx = this.FragmentManager.BeginTransaction();
            fragmentTx.Add(Resource.Id.tableFragment, pFragment);
            await Task.Run(() => {
                fragmentTx.Commit();
            });
            ProccessTabularData(new PT3D(_GPSX, _GPSY, _GPSZ));
        }

         /// <summary>
         /// Builds table rows for a position: records near a cross line at dPT, sorted by XSP,
         /// turned into models and passed to TCD. It stops quietly when no line record lies within
         /// 500 units or nothing is found.
         /// </summary>
         private void ProccessTabularData(PT3D dPT)
         {
             string jfl = CurrentJob();
             List<string> sSubSets = GenerateTablularSubset(jfl, dPT);
            if (sSubSets == null) { return; }
            if (sSubSets.Count == 0) {  return; }
            sSubSets = SortTabularSubset(sSubSets);
         

             List<SolvaLin.Droid.Class.TabularModel> TabularModelsData = GenerateTablularDataset(sSubSets, dPT);
            if (TabularModelsData == null) { return; }
             if (TabularModelsData.Count == 0) { return; }

             TCD.Add(TabularModelsData,this);
             
         }

        /// <summary>
        /// Orders records by CalcXSPIndex. OrderBy is a stable sort, so records with the same rank
        /// keep their file order. Any XSP that is not in the list ranks 0 and comes first.
        /// </summary>
        List<string> SortTabularSubset(List<string> sSubSets)
        {
            List<string> sSortedLines = new List<string>();
            List<SortedTabularObject> Sto = new List<SortedTabularObject>();
            sSubSets.ForEach(x => {
                string sXSP = SelteTia.SelteTia.ExtractJSONfield("XSP", x);
                SortedTabularObject tempObject = new SortedTabularObject() { XSPIndex = CalcXSPIndex(sXSP), FullLine = x };
                Sto.Add(tempObject);
            });
            foreach (SortedTabularObject temp in Sto.OrderBy(x =>
            {
                return x.XSPIndex;
            }).ToList())
            {
                sSortedLines.Add(temp.FullLine);
            }
            return sSortedLines;
        }

        class SortedTabularObject
        {
            public int XSPIndex { get; set; }
            public string FullLine { get; set; }
        }

        int CalcXSPIndex(string xsp)
        {
            // Maps each listed XSP code to a rank from 1 to 46, running from the -L codes through
            // the L, CL, CR and R codes to -R9. For example, LE is 4 and CC is 34, so LE rows come
            // before CC rows.
            switch (xsp)
            {
                case "-L3":
                    {
                        return 1;
                    }
                case "-L2":
                    {
                        return 2;
                    }
                case "-L1":
                    {
                        return 3;
                    }
                case "LE":
                    {
                        return 4;
                    }
                case "LH":
                    {
                        return 5;
                    }
                case "LA":
                    {
                        return 6;
                    }
                case "LB":
                    {
                        return 7;
                    }
                case "L1":
                    {
                        return 8;
                    }
                case "L2":
                    {
                        return 9;
                    }
                case "L3":
                    {
                        return 10;
                    }
                case "L4":
                    {
                        return 11;
                    }
                case "L9":
                    {
                        return 12;
                    }
                case "+L1":
                    {
                        return 13;
                    }
                case "+L2":
                    {
                        return 14;
                    }
                case "CL1":
                    {
                        return 15;
                    }
                case "CL2":
                    {
                        return 16;
                    }
                case "CL3":
                    {
                        return 17;
                    }
                case "CL4":
                    {
                        return 18;
                    }
                case "CL5":
                    {
                        return 19;
                    }
                case "CL6":
                    {
                        return 20;
                    }
                case "CL7":
                    {
                        return 21;
                    }
                case "CL8":
                    {
                        return 22;
                    }
                case "CL9":
                    {
                        return 23;
                    }
                case "CL10":
                    {
                        return 24;
                    }
                case "CL11":
                    {
                        return 25;
                    }
                case "CL12":
                    {
                        return 26;
                    }
                case "CL13":
                    {
                        return 27;
                    }
                case "CL14":
                    {
                        return 28;
                    }
                case "CL15":
                    {
                        return 29;
                    }
                case "CL16":
                    {
                        return 30;
                    }
                case "CR1":
                    {
                        return 31;
                    }
                case "CR2":
                    {
                        return 32;
                    }
                case "CR3":
                    {
                        return 33;
                    }
                case "CC":
                    {
                        return 34;
                    }
                case "+R9":
                    {
                        return 35;
                    }
                case "+R1":
                    {
                        return 36;
                    }
                case "R9":
                    {
                        return 37;
                    }
                case "R3":
                    {
                        return 38;
                    }
                case "R2":
                    {
                        return 39;
                    }
                case "R1":
                    {
                        return 40;
                    }
                case "RB":
                    {
                        return 41;
                    }
                case "RA":
                    {
                        return 42;
                    }
                case "RH":
                    {
                        return 43;
                    }
                case "RE":
                    {
                        return 44;
                    }
                case "-R1":
                    {
                        return 45;
                    }
                case "-R9":
                    {
                        return 46;
                    }
                default:
                    {
                        return 0;
                    }
            }
        }


        /// <summary>
        /// Makes one table model per asset record, meaning a record whose class contains neither
        /// _Condition nor _Defect and which carries an AssetID. Condition and defect records with
        /// the same AssetID are folded into it, which scans the whole subset once per asset.
        /// </summary>
        private List<SolvaLin.Droid.Class.TabularModel> GenerateTablularDataset(List<string> sSubSets, PT3D dPT)
        {
            List<SolvaLin.Droid.Class.TabularModel> TabularModles = new List<SolvaLin.Droid.Class.TabularModel>();

            foreach (string sLine in sSubSets)
            {
                string sFeatureClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLine);
                string sFeaturePrefix = SelteTia.SelteTia.ExtractJSONfield("AssetID", sLine);

                if ((sFeatureClass.Contains("_Condition") == false) && (sFeatureClass.Contains("_Defect") == false) && (sFeaturePrefix != ""))
                {
                    string sFOID = SelteTia.SelteTia.ExtractJSONfield("_FOID", sLine);
                    string sGeom = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLine);
                    string sXSP = SelteTia.SelteTia.ExtractJSONfield("XSP", sLine);
                    string sMaterial = SelteTia.SelteTia.ExtractJSONfield("Material", sLine);
                    string sCondition = "";
                    string sDefect = "";

                    BuildConditionAndDefect(sFeaturePrefix, sSubSets, ref sCondition, ref sDefect);

                    string sLineData = "{";
                    sLineData += SelteTia.SelteTia.MKJsonPair("_FOID", sFOID) + ",";
                    sLineData += SelteTia.SelteTia.MKJsonPair("AssetID", sFeaturePrefix) + ",";
                    sLineData += SelteTia.SelteTia.MKJsonPair("_CLASS", sFeatureClass) + ",";
                    sLineData += SelteTia.SelteTia.MKJsonPair("XSP", sXSP) + ",";
                    sLineData += SelteTia.SelteTia.MKJsonPair("Condition", sCondition) + ",";
                    sLineData += SelteTia.SelteTia.MKJsonPair("Defects", sDefect) + ",";
                    sLineData += SelteTia.SelteTia.MKJsonPair("Material", sMaterial) + ",";
                    // Each row's Json ends with "}," in the same form as a job file record.
                    sLineData += SelteTia.SelteTia.MKJsonPair("_GEOM", sGeom) + "}" + ",";
                    TabularModles.Add(new SolvaLin.Droid.Class.TabularModel()
                    {
                        Json = sLineData,
                        AssetID = sFeaturePrefix,
                        Class = sFeatureClass,
                        Condition = sCondition,
                        Defects = sDefect,
                        Geom = sGeom,
                        XSP = sXSP,
                        Material = sMaterial
                    });
                }
            }
            return TabularModles;
        }

        /// <summary>
        /// Joins the CONDITION_SCORE and DEFECT_TYPE values of the records that share the asset ID,
        /// each followed by " + ", then cuts the last three characters. Scores 2 and 3 give "2 + 3
        /// + ", trimmed to "2 + 3"; no matches give NoCondition or NoDefect. It returns true on
        /// every path.
        /// </summary>
        private bool BuildConditionAndDefect(string sASSETID, List<string> sSubSets, ref string sCondition, ref string sDefect)
        {
            foreach (string sSubSetLine in sSubSets)
            {
                string sFeatureClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sSubSetLine);
                if (SelteTia.SelteTia.ExtractJSONfield("AssetID", sSubSetLine) == sASSETID)
                {
                    if (sFeatureClass.Contains("_Condition"))
                    {
                        sCondition = sCondition + SelteTia.SelteTia.ExtractJSONfield("CONDITION_SCORE", sSubSetLine) + " + ";
                    }
                    if (sFeatureClass.Contains("_Defect"))
                    {
                        sDefect = sDefect + SelteTia.SelteTia.ExtractJSONfield("DEFECT_TYPE", sSubSetLine) + " + ";
                    }
                }
            }

            if (sCondition != "")
            {
                sCondition = sCondition.Substring(0, sCondition.Length - 3);
            }
            else
            {
                sCondition = "NoCondition";
            }

            if (sDefect != "") 
            { 
                sDefect = sDefect.Substring(0, sDefect.Length - 3);
            }
            else
            {
                sDefect = "NoDefect";
            }

            return true;
        }

        private List<string> GenerateTablularSubset(string sJFL, PT3D dPT)
        {
            List<string> sSubSetList = new List<string>();
            string[] sLines = File.ReadAllLines(sJFL);
            double iDistance = 500;
            string sSelectedFeature ="";
            double iSelectedChainage = -1;
            double iBearing = -1;
            foreach (string sLine in sLines)
            {
                string sGEOM = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLine);
                string sFeatureClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLine);
                if ((sFeatureClass.Contains("_Condition") == false) && (sFeatureClass.Contains("_Defect") == false) && (sGEOM.StartsWith("LINE")))
                {
                    List<PT3D> dLinePoints = new List<PT3D>();
                    SelteTia.SelteTia.WKTtoPTS(sGEOM, dLinePoints);
                    double dChn = 0;
                    double dDist = 0;
                    // dDist is the offset from the line. Only a successful projection counts, and
                    // the smallest absolute offset wins.
                    if (KMTMaths.CalcChainageDownLine(dLinePoints, dPT, ref dChn, ref dDist))
                    {
                        if (Math.Abs(dDist) < iDistance)
                        {
                            iDistance = Math.Abs(dDist);
                            iSelectedChainage = dChn;
                            sSelectedFeature = sGEOM;
                            iBearing = KMTMaths.CalcBearingDownLine(dLinePoints, iSelectedChainage);
                        }
                    }
                }
            }

            if (sSelectedFeature == "")
            {
                return null;
            }

            PT3D p1 = new PT3D(0, 0, 0);
            PT3D p2 = new PT3D(0, 0, 0);
            // The bearing minus and plus a quarter turn (π/2 radians) gives the two ends of the
            // cross line.
            KMTMaths.BrgDistCalc2D(dPT.x, dPT.y, iBearing - (Math.PI / 2), 50,  ref p1.x , ref p1.y);
            KMTMaths.BrgDistCalc2D(dPT.x, dPT.y, iBearing + (Math.PI / 2), 50, ref p2.x, ref p2.y);

            List<PT3D> perp = new List<PT3D>();
            perp.Add(p1);
            perp.Add(p2);

            string sPerp = KMTMaths.PolyLinetoWKT(perp, false);

            string sPerpData = "{"
                                    + SelteTia.SelteTia.MKJsonPair("_FOID", "1") + ","
                                    + SelteTia.SelteTia.MKJsonPair("_CLASS", "PERP") + ","
                                    + SelteTia.SelteTia.MKJsonPair("_GEOM", sPerp)
                                    + "},";

            sSubSetList.Add(sPerpData);

            foreach (string sLine in sLines)
            {
                string sGEOM = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLine);
                string sFeatureClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sLine);
                // This pass has no class filter, so condition and defect line records that cross
                // the cross line are included too.
                if (sGEOM.StartsWith("LINE"))
                {
                    List<PT3D> dLinePoints = new List<PT3D>();
                    SelteTia.SelteTia.WKTtoPTS(sGEOM, dLinePoints);
                    if (AnyIntersect(perp, dLinePoints))
                    {
                        sSubSetList.Add(sLine);
                    }
                }
                else if (sGEOM.StartsWith("POINT"))
                {
                    PT3D dPoint = SelteTia.SelteTia.WKTtoPT(sGEOM);
                    PT3D point = new PT3D(dPoint.x, dPoint.y, dPoint.z);
                    double outChain = 0;
                    double outDev = 0;
                    // Only the returned offset is tested; the position along the cross line is not
                    // checked.
                    KMTMaths.CalcChainageBetween2points(point, p1, p2, ref outChain, ref outDev);
                    if (Math.Abs(outDev) < 25)
                    {
                        sSubSetList.Add(sLine);
                    }
                }
            }
            return sSubSetList;
        }

        bool AnyIntersect(List<PT3D> dPts1 , List<PT3D> dPts2)
        {
            PT3D intersect = new PT3D(0, 0, 0);
            // FindFirstIntersect returns a non-negative value when the two polylines cross.
            if (KMTMaths.FindFirstIntersect(dPts1, dPts2, ref intersect) >= 0)
            {
                return true;
            }
            return false;
        }

        private void RemoveTabularFragment()
        {
            
            FragmentTransaction fragmentTx = this.FragmentManager.BeginTransaction();
            // The panel is removed, and MapZoom(1) redraws the map at its new size.
            fragmentTx.Remove(pFragment);
            fragmentTx.Commit();
            MapZoom(1);
        }


        private void StartOrSuspsendAutoRecord()
        {
            if (_bAutoRecord == true)
            {
                // Clearing the last kept node makes the next reading be measured from 0,0.
                dptLastAutoRecordedPoint.x = 0;
                dptLastAutoRecordedPoint.y = 0;
                AutoLinearRecord(true);
            }
            else
            {
                AutoLinearRecord(false);
            }
        }

        // Map syncing loading dialog
        private void ShowLoadingDialog()
        {
            // Shows the dialog and starts a 1.5-second timer. GC.KeepAlive keeps the timer
            // referenced at this point.
            ShowProgress("Loading Map");
            _timer = new System.Timers.Timer();
            _timer.Interval = 1500;
            _timer.Elapsed += OnTimedEvent;
            _timer.Enabled = true;
            GC.KeepAlive(_timer);
        }

        /// <summary>
        /// Runs on a timer thread when the interval ends. Disabling and disposing the timer makes
        /// it fire only once.
        /// </summary>
        void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            HideProgress();
            _timer.Enabled = false;
            _timer.Dispose();
        }

        private void MapTileDownload()
        {
            // Registers for MapSync.preferences only once, so the sync screen's SyncCount changes
            // redraw this map.
            if (_listener == null)
            {
                _listener = this.GetSharedPreferences("MapSync.preferences", FileCreationMode.Private);
                _listener.RegisterOnSharedPreferenceChangeListener(this);
            }
            // Opens the tile sync screen with the current map centre and map level.
            var intent = new Android.Content.Intent(this, typeof(MapSyncController));
            intent.PutExtra("MapCenterX", _dMapX);
            intent.PutExtra("MapCenterY", _dMapY);
            intent.PutExtra("MapLevel", _iMapLevel);
            this.StartActivity(intent);
        }

        /// <summary>
        /// Empty override: the back key does nothing, so the screen is left only through its own
        /// buttons, which save state and set results.
        /// </summary>
        public override void OnBackPressed()
        {
            
        }
      
        /// <summary>
        /// bSyncMaps is assigned only for map type 0. In the other types it is null, and the
        /// exception is caught after the locate icon has been set.
        /// </summary>
        protected void SetIconImage()
        {
            try
            {
                SelteTia.SelteTia.WriteToDebug("Setting Icon images for centre on gps");
                if (_bCentreOnGPS)
                {
                    bCentreLocation.SetImageResource(Resource.Drawable.LocateMeOn);
                }
                else
                {
                    bCentreLocation.SetImageResource(Resource.Drawable.LocateMeOff);
                }
                if (_bDynamicWMSEnabled)
                {
                    bSyncMaps.SetImageResource(Resource.Drawable.SyncMapsOn);
                }
                else
                {
                    bSyncMaps.SetImageResource(Resource.Drawable.SyncMapsOff);
                }

            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Setting Icon Images for centre on Gps: " + ex.Message);
            }

        }

        float xDown = 0;
        float yDown = 0;
        
        #region OnTouch Method
        /// <summary>
        /// Down records the start point and checks for the zoom slider. Move becomes a drag beyond
        /// 100 pixels and then either moves the slider knob or shows the map shifted. Up applies
        /// the zoom or the pan; if there was no drag, it handles a tap according to the map type.
        /// Returning true consumes every event.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            float dx;
            float dy;
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    xDown = e.GetX();
                    yDown = e.GetY();

                    // A press inside the 100 by 100 pixel box around the slider starts slider
                    // dragging and draws the slider highlighted.
                    if (Convert.ToInt32(e.GetY()) >= startYThresh && Convert.ToInt32(e.GetY()) <= countYThresh && Convert.ToInt32(e.GetX()) >= startXThresh && Convert.ToInt32(e.GetX()) <= countXThresh)
                    {
                        // Zoom to indicator
                        _bZooming = true;
                        _mapRender.DrawZoomIndicators(_TempBmp, iZoomCoordx, iZoomCoordy);
                        _mapRender.DisplayHighlightedZoomIndicator(_TempBmp, iZoomSliderX, iZoomSliderY, false);
                        SetImgToBitMap();
                    }
                    break;
                case MotionEventActions.Move:

                    if (_bDragging == false)
                    {
                        dx = e.GetX() - xDown;
                        dy = e.GetY() - yDown;

                        // Smaller moves leave the gesture a tap.
                        if (Math.Abs(dx) > 100 || Math.Abs(dy) > 100)
                        {
                            _bDragging = true;
                        }

                        // Created here if no refresh has made it yet, because panning draws into
                        // it.
                        if (_TempBmp == null)
                        {
                            try
                            {
                                _TempBmp = Bitmap.CreateBitmap(this.mapView.Width, this.mapView.Height, Bitmap.Config.Argb8888);
                            }
                            catch { }
                        }
                            
                    }
                    if (_bDragging)
                    {
                        if (_bZooming == true)
                        {
                            int iZoomY = Convert.ToInt32(e.GetY());

                            // Five snap levels spaced a third of iZoomCoordy apart, with a third
                            // of that spacing as the catch band. With iZoomCoordy at 600, the
                            // levels sit at 200, 400, 600, 800 and 1000 with a band of 66, so a
                            // finger at 430 selects level 2. Between bands the previous level
                            // stays.
                            int iLevelThreeY = Convert.ToInt32(iZoomCoordy / 3);
                            int iLevelTwoY = iZoomCoordy - iLevelThreeY*2;
                            int iLevelOneY = iZoomCoordy - iLevelThreeY;
                            int iLevelDefaultY = iZoomCoordy;
                            int iLevelFourY = iZoomCoordy + iLevelThreeY;
                            int iLevelFiveY = iZoomCoordy + iLevelThreeY * 2;

                            int iLevelAllowance = iLevelThreeY / 3;
                            
                            if ((iZoomY >= (iLevelTwoY - iLevelAllowance)) && (iZoomY <= (iLevelTwoY + iLevelAllowance)))
                            {
                                iZoomSliderY = iLevelTwoY;
                                _iCurrentIndicatorLevel = 1;
                            }
                            if ((iZoomY >= (iLevelOneY - iLevelAllowance)) && (iZoomY <= (iLevelOneY + iLevelAllowance)))
                            {
                                iZoomSliderY = iLevelOneY;
                                _iCurrentIndicatorLevel = 2;
                            }
                            if ((iZoomY >= (iLevelDefaultY - iLevelAllowance)) && (iZoomY <= (iLevelDefaultY + iLevelAllowance)))
                            {
                                iZoomSliderY = iLevelDefaultY;
                                _iCurrentIndicatorLevel = 3;
                            }
                            if ((iZoomY >= (iLevelFourY - iLevelAllowance)) && (iZoomY <= (iLevelFourY + iLevelAllowance)))
                            {
                                iZoomSliderY = iLevelFourY;
                                _iCurrentIndicatorLevel = 4;
                            }
                            if ((iZoomY >= (iLevelFiveY - iLevelAllowance)) && (iZoomY <= (iLevelFiveY + iLevelAllowance)))
                            {
                                iZoomSliderY = iLevelFiveY;
                                _iCurrentIndicatorLevel = 5;
                            }
                            if (_iPrevLevel != _iCurrentIndicatorLevel)
                            {
                                SetImgToBitMap();
                            }
                            else if (_iPrevLevel == _iCurrentIndicatorLevel)
                            {
                                SetImgToBitMap();
                            }

                        }

                        else
                        {
                            // Panning shows _bmp shifted by the finger offset on a white
                            // background without re-rendering; the real redraw waits for Up. Any
                            // pan stops GPS following.
                            try
                            {
                                _bCentreOnGPS = false;

                                Android.Graphics.Canvas c = new Android.Graphics.Canvas(_TempBmp);

                                Rect src = new Rect(0, 0, _bmp.Width, _bmp.Height);

                                int dspx = Convert.ToInt32(e.GetX() - xDown);
                                int dspy = Convert.ToInt32(e.GetY() - yDown);

                                p = new Paint();
                                p.SetARGB(255, 255, 255, 0);
                                p.SetStyle(Paint.Style.Stroke);
                                p.StrokeWidth = 1;

                                Rect dst = new Rect(dspx, dspy, _TempBmp.Width + dspx, _TempBmp.Height + dspy);
                                _TempBmp.EraseColor(Android.Graphics.Color.White);
                                c.DrawBitmap(_bmp, src, dst, p);
                                RunOnUiThread(() => { mapView.SetImageBitmap(_TempBmp); });
                                dLinePoints.Clear();
                                _kerbPoints.Clear();
                            }
                            catch
                            {
                            }
                           

                        }
                    }
                    break;
                case MotionEventActions.Up:
                    dx = e.GetX() - xDown;
                    dy = e.GetY() - yDown;
                    if (_bDragging == true)
                    {
                        if (_bZooming == true)
                        {
                            _bZooming = false; //zoom 
                            _bDragging = false;
                            // Levels 1 to 5 multiply the scale by 0.25, 0.5, 1, 2 and 4.
                            if (_iCurrentIndicatorLevel == 1)
                            {
                                MapZoom(0.25);
                            }
                            if (_iCurrentIndicatorLevel == 2)
                            {
                                MapZoom(0.5);
                            }
                            if (_iCurrentIndicatorLevel == 3)
                            {
                                MapZoom(1);
                            }
                            if (_iCurrentIndicatorLevel == 4)
                            {
                                MapZoom(2);
                            }
                            if (_iCurrentIndicatorLevel == 5)
                            {
                                MapZoom(4); 
                            }
                            StoreNewMapCentre();
                            
                            // The knob returns to the slider centre for the next use.
                            iZoomSliderY = iZoomCoordy;
                            iZoomSliderX = iZoomCoordx;

                        }
                        else
                        {
                            _bDragging = false;
                            // The centre moves opposite to the finger in X, and with the finger in
                            // Y, because screen Y grows downward while map Y grows upward. At
                            // scale 0.5, a drag 100 pixels right and 40 down moves the centre 50
                            // left and 20 up.
                            this._dMapX = this._dMapX - PixToM(dx);
                            this._dMapY = this._dMapY + PixToM(dy);
                            
                            MapZoom(1);
                            StoreNewMapCentre();
                            SetIconImage();
                            if (_bDynamicWMSEnabled) { MapTileDownload(); }
                        }
                    }
                    else
                    {
                        // No drag happened, so this is a tap at this pixel.
                        PointF ptClicked = new PointF(e.GetX() , e.GetY());
                        
                        _ptClicked.x = ptClicked.X;
                        _ptClicked.y = ptClicked.Y;

                        switch (this._iMapType)
                        {
                            //if the map type is Navigation
                            case 0:
                                PT3D pPointNav = p2m(ptClicked);
                                // duplication is handled after snapping
                                if (this._bDuplicateRecord)
                                {
                                    // The selection is read before snapping, the point is snapped
                                    // to a nearby feature, and the copy is placed there. Nothing
                                    // else happens on this tap.
                                    string sDup = _jobRender.getSelectedFeature(true);
                                    this._jobRender.SnapToFeature(ref pPointNav.x, ref pPointNav.y, _bDuplicateRecord, 50);
                                    CreateDuplicatedRecord(pPointNav, null, sDup);
                                    break;
                                }
                                // A tap inside the 250dp navigation panel cycles between forced
                                // arrow (1) and forced bullseye (2). It then also goes on to the
                                // selection below.
                                if (this._bUpdateNavigationWindow && xDown < SelteTia.SelteTia.dpToPx(250, this) && yDown < SelteTia.SelteTia.dpToPx(250, this))
                                {
                                    // Force navigation mode - tapping window toggles between arrow modes
                                    if (_iForcedNavMode == 0)
                                    {
                                        _iForcedNavMode = 1;
                                        Android.Widget.Toast.MakeText(this, "Direction arrow locked", ToastLength.Short).Show();
                                    }
                                    else if (_iForcedNavMode == 1)
                                    {
                                        _iForcedNavMode = 2;
                                        Android.Widget.Toast.MakeText(this, "Multi arrows locked", ToastLength.Short).Show();
                                    }
                                    else if (_iForcedNavMode == 2)
                                    {
                                        _iForcedNavMode = 1;
                                        Android.Widget.Toast.MakeText(this, "Direction arrow locked", ToastLength.Short).Show();
                                    }
                                }
                               
                                //top level and bottom level snap response
                                if (_bSelectFromBackground == true)
                                {
                                    SnapToAnyBackgroundFeature(pPointNav.x, pPointNav.y, true);
                                }
                                if (this._jobRender != null)
                                {
                                    try
                                    {
                                        // Snaps the tap to a job feature within 50 and selects it.
                                        // When several features share that spot, a chooser opens.
                                        bool blnRecordSelected = this._jobRender.SnapToFeature(ref pPointNav.x, ref pPointNav.y, _bDuplicateRecord, 50);
                                        duplicatePosFeatures = _jobRender.getSamePosFeatures();
                                        if (duplicatePosFeatures.Count > 1)//Check if there is more than one objects selected
                                        {
                                            ExtractSelectedFeatures(duplicatePosFeatures);
                                        }
                                        if (blnRecordSelected)
                                        {
                                            // Features of ignored kinds are deselected; any other
                                            // feature is redrawn and shown in a preview toast.
                                            if (!SelteTia.SelteTia.IgnoreSelectedFeature(_jobRender.getSelectedFeature(true)))
                                            {
                                                MapZoom(1);
                                                DisplaySelectedRecordPreview();
                                            }
                                            else
                                            {
                                                _jobRender.ClearSelectedFeatureList();
                                                _jobRender.setSelectedFeature("", "");
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        
                                    }
                                }
                                break;

                            //if the map type is Location GPS Pen
                            case 1:
                                PT3D ptPenLocationEntry = p2m(ptClicked);
                                // No map bitmap yet (the job still loading): the tap has no map position.
                                if (ptPenLocationEntry == null) { break; }
                                // The point is snapped to a nearby feature, that feature's
                                // highlight is cleared, and the point is stored as the chosen
                                // position.
                                _jobRender.SnapToFeature(ref ptPenLocationEntry.x, ref ptPenLocationEntry.y, _bDuplicateRecord, 50);
                                _jobRender.ClearSelectedFeatureList();
                                StoreNewPosition(ptPenLocationEntry.x, ptPenLocationEntry.y, 0);
                                break;

                            //if the map type is Linear
                            case 2 :
                            case 3 :
                                if (!_bDisableLinearPenEntry)
                                {
                                    // Snaps the tap to a feature; blnRecordSelected says whether
                                    // one was hit.
                                    PT3D linearMapPoint = p2m(ptClicked);
                                    if (linearMapPoint == null) { break; }
                                    bool blnRecordSelected = this._jobRender.SnapToFeature(ref linearMapPoint.x, ref linearMapPoint.y, _bDuplicateRecord, 50);
                                    if(_bSplitFeature)
                                    {
                                        // The split goes ahead only when the tapped feature is the
                                        // one being edited. Several features at the spot open a
                                        // chooser, and Split continues after the pick.
                                        if(CheckAndSetSelectedItem(blnRecordSelected,linearMapPoint))
                                        { 
                                            SplittingAsset(linearMapPoint, _bSplitFeatureThree);
                                        }
                                    }
                                    else
                                    {
                                        if (_bTrimming == false)
                                        {
                                            bool bCombineWithSelf = false;
                                            // A node is added only when combine mode neither took
                                            // the tap nor failed.
                                            if (CombiningAssets(ref bCombineWithSelf) == false && bCombineWithSelf == false)
                                            {
                                                // Adds the tap as a node. DYNOLENGTH redraws the
                                                // running length, and RECORDNODES also saves the
                                                // node to NodeList.preferences.
                                                _jobRender.AddNewLineNode(1, linearMapPoint.x, linearMapPoint.y, 0);
                                                
                                                //recoding logic
                                                if (SelteTia.SelteTia.GetConfigSetting("DYNOLENGTH") == "Yes")
                                                {
                                                    UpdateDynoLength(_TempBmp);
                                                }
                                                if (SelteTia.SelteTia.GetConfigSetting("RECORDNODES") == "Yes")
                                                {
                                                    RecordLinearNodes(linearMapPoint);
                                                }
                                            }
                                            
                                        }
                                        else if (_bTrimming == true)
                                        {
                                            // The first tap starts the trim range. Each later tap
                                            // adds a point and asks for confirmation, with the
                                            // first and last points as the limits.
                                            if (_TrimmingPoints.Count <= 0)
                                            {
                                                _TrimmingPoints.Add(linearMapPoint);
                                            }
                                            else if (_TrimmingPoints.Count >= 1)
                                            {
                                                _TrimmingPoints.Add(linearMapPoint);
                                                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                                                alert.SetPositiveButton("Confirm", (c, d) =>
                                                {

                                                    // Confirm trims the current line nodes between the
                                                    // first and last trim points and ends the screen
                                                    // through SaveLineDrawable with the trimmed
                                                    // geometry.
                                                    string trimmedGeom = TrimLinearFeature(_jobRender.GetNewLineNodesAsWkt(false), _TrimmingPoints.First().AsWKT(), _TrimmingPoints.Last().AsWKT());
                                                    SaveLineDrawable(_iMapType, false, false, trimmedGeom,false);
                                                    alert.Dispose();
                                                });
                                                alert.SetNegativeButton("Reset", (c, d) =>
                                                {
                                                    _TrimmingPoints.Clear();
                                                    SetImgToBitMap();
                                                    alert.Dispose();
                                                });
                                                alert.SetTitle("Please confirm your selected points");
                                                RunOnUiThread(() =>
                                                {
                                                    alert.Show();
                                                });
                                            }
                                        }
                                        SetImgToBitMap();
                                    }
                                
                                    break;
                                }
                                break;
                        }
                    }

                    // The slider flag is kept only when the tap opened a chooser listing several
                    // features.
                    if (duplicatePosFeatures.Count <= 1)
                    {
                        _bZooming = false;
                    }
                    break;
                case MotionEventActions.PointerDown:
                    Console.WriteLine(e.RawX.ToString() + " " + e.RawY.ToString());
                    break;
                case MotionEventActions.Pointer2Down:
                    Console.WriteLine(e.RawX.ToString() + " " + e.RawY.ToString());
                    break;
                case MotionEventActions.Cancel:
                    break;
                case MotionEventActions.Outside:
                    break;
                default:
                    break;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Takes the renderer's selection, builds its preview text from the form's Preview tags,
        /// and toasts the first preview value followed by the selection string. The result is
        /// trimmed, so an empty preview leaves just the selection.
        /// </summary>
        private void DisplaySelectedRecordPreview()
        {
            _sSelectedRecord = _jobRender.getSelectedFeature(true);
            _SelectedFeature = _jobRender.GetSelectedFeatureType();

            string[] sPreviewValues = RealTimePreviewData(_SelectedFeature.sClass, _SelectedFeature.GetFullSourceData(CurrentJob())).Split(' ');
            string sDisplaySelectedFOID = "";
            if (sPreviewValues.Length > 0)
            {
                sDisplaySelectedFOID = sPreviewValues[0];
            }
            sDisplaySelectedFOID = sDisplaySelectedFOID + " " + _jobRender.getSelectedFeature(true);
            sDisplaySelectedFOID = sDisplaySelectedFOID.Trim();

            Android.Widget.Toast.MakeText(this, sDisplaySelectedFOID, ToastLength.Long).Show();
        }

        /// <summary>
        /// When the tap hit several features, it saves the point, opens the chooser and returns
        /// false; Split then carries on after the pick. Otherwise it returns true only if the
        /// selected FOID is the one being edited.
        /// </summary>
        private bool CheckAndSetSelectedItem(bool bRecordSelected,PT3D dSelectedNodeToSplit)
        {
            try
            {
                duplicatePosFeatures = _jobRender.getSamePosFeatures();
                if (duplicatePosFeatures.Count > 1)//Check if there is more than one objects selected
                {
                    _dSelectedNodeToSplit = dSelectedNodeToSplit;
                    ExtractSelectedFeatures(duplicatePosFeatures);
                    return false;
                }
                _SelectedFeature = _jobRender.GetSelectedFeatureType();
                if (_SelectedFeature.sFoid == _SFOID)
                {
                    return true;
                }
                else
                {
                    Android.Widget.Toast.MakeText(this, "Wrong feature selected", ToastLength.Short).Show();
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            
        }

        /// <summary>
        /// Two-way split: cuts the selected feature at the tap, stores both pieces as JSON, deletes
        /// the original and ends the screen. Three-way split: the first tap only cuts and stores
        /// the two pieces. The second tap cuts whichever piece CheckIfSelectionIsOnTheLine picks,
        /// ends the screen, and deletes both the original and the piece that was cut again.
        /// </summary>
        private void SplittingAsset(PT3D splitPoint,bool bSplittingToThree)
        {
            if (_SelectedFeature.nodeList != null)
            {
                List<PT3D> firstLineNodes = new List<PT3D>();
                List<PT3D> secondLineNodes = new List<PT3D>();
                double chainage = 0;
                double deduct = 0;
                double currentChain = 0;
                string sJsonString = "";
                // chainage, deduct and currentChain are passed by value, so each call starts from
                // zero.
                if (_iSplitCount == 1)
                {
                    CalculateNodeListViaSplit(_SelectedFeature.nodeList, firstLineNodes, secondLineNodes, chainage, deduct, currentChain, splitPoint);
                }
                if (_iSplitCount == 2)
                {
                    List<PT3D> selectedFeature = new List<PT3D>();
                    List<PT3D> unSelectedFeature = new List<PT3D>();
                    SelteTia.SelteTia.WKTtoPTS(SelteTia.SelteTia.ExtractJSONfield("_GEOM", _JSONSplitFeatureOne), selectedFeature);
                    SelteTia.SelteTia.WKTtoPTS(SelteTia.SelteTia.ExtractJSONfield("_GEOM", _JSONSplitFeatureTwo), unSelectedFeature);
                    

                    // Uses the first piece when the tap projects within that piece's end-to-end
                    // length, and the second piece otherwise.
                    if (CheckIfSelectionIsOnTheLine(selectedFeature, splitPoint, chainage, deduct))
                    {
                        CalculateNodeListViaSplit(selectedFeature, firstLineNodes, secondLineNodes, chainage, deduct, currentChain, splitPoint);
                        sJsonString = _JSONSplitFeatureOne;
                    }
                    else
                    {
                        CalculateNodeListViaSplit(unSelectedFeature, firstLineNodes, secondLineNodes, chainage, deduct, currentChain, splitPoint);
                        sJsonString = _JSONSplitFeatureTwo;
                    }

                }

                // Each piece gets a JSON record built from the original's full source data and the
                // piece's geometry.
                _JSONSplitFeatureOne = SelteTia.KMTUserFeatures.CompileJsonDataOSplitFeatures(CurrentJob(), SelteTia.SelteTia.PTStoWKT(firstLineNodes, false), _SelectedFeature.GetFullSourceData(CurrentJob()),true);
                _JSONSplitFeatureTwo = SelteTia.KMTUserFeatures.CompileJsonDataOSplitFeatures(CurrentJob(), SelteTia.SelteTia.PTStoWKT(secondLineNodes, false), _SelectedFeature.GetFullSourceData(CurrentJob()),true);

                if (bSplittingToThree == false)
                {
                    SelteTia.SelteTia.DeleteFeature(CurrentJob(), _SelectedFeature.sFoid, _SelectedFeature.sClass);
                    _bSplitFeature = false;
                    SaveLineDrawable(_iMapType, false, false, "", true);
                }
                else if (bSplittingToThree == true)
                {
                    if (_iSplitCount == 1)
                    {
                        _iSplitCount = 2;

                        string FOID = SelteTia.SelteTia.ExtractJSONfield("_FOID", _JSONSplitFeatureOne);

                        string CLASS = SelteTia.SelteTia.ExtractJSONfield("_CLASS", _JSONSplitFeatureTwo);

                    }
                    else if (_iSplitCount == 2)
                    {
                        _bSplitFeature = false;
                        _bSplitFeatureThree = false;
                        _iSplitCount = 1;

                        
                        SaveLineDrawable(_iMapType, false, false, "", true);
                        SelteTia.SelteTia.DeleteFeature(CurrentJob(), _SelectedFeature.sFoid, _SelectedFeature.sClass);

                        string FOID = SelteTia.SelteTia.ExtractJSONfield("_FOID", sJsonString);

                        string CLASS = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sJsonString);

                        SelteTia.SelteTia.DeleteFeature(CurrentJob(), FOID, CLASS);

                    }
                }
            }
        }

        /// <summary>
        /// Projects the tap onto the straight line from the first to the last node and accepts it
        /// when its chainage lies between 0 and that straight length; inner nodes are ignored. The
        /// chainage and deduct parameters are copies, so callers see no change.
        /// </summary>
        private bool CheckIfSelectionIsOnTheLine(List<PT3D> nodeList, PT3D splitPoint ,double chainage ,double deduct)
        {
            double chainTotal = KMTMaths.GetDist(nodeList.First().x, nodeList.First().y, nodeList.Last().x, nodeList.Last().y);
            KMTMaths.CalcChainageBetween2points(splitPoint, nodeList.First(), nodeList.Last(), ref chainage, ref deduct);
            if (chainage < 0)
            {
                return false;
            }
            else if (chainage > chainTotal)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cuts a polyline at the tap. The first node always goes into the first list, and later
        /// nodes go there while their chainage is before the cut. At the first node past the cut,
        /// the cut point is added to the end of the first list and the start of the second, so both
        /// pieces meet. Nodes at 0, 10 and 20 cut at 14 give 0, 10, 14 and 14, 20.
        /// </summary>
        private void CalculateNodeListViaSplit(List<PT3D> SelectedFeatureNodeList, List<PT3D> firstLineNodes, List<PT3D> secondLineNodes, double chainage, double deduct, double currentChain, PT3D splitPoint)
        {
            KMTMaths.CalcChainageDownLine(SelectedFeatureNodeList, splitPoint, ref chainage, ref deduct);
            PT3D center = KMTMaths.CalcXYDownLine(SelectedFeatureNodeList, chainage, 0);
            foreach (var node in SelectedFeatureNodeList)
            {
                KMTMaths.CalcChainageDownLine(SelectedFeatureNodeList, node, ref currentChain, ref deduct);
                if (currentChain < chainage || firstLineNodes.Count == 0)
                {
                    firstLineNodes.Add(node);
                }
                else
                {
                    if (secondLineNodes.Count == 0)
                    {
                        firstLineNodes.Add(center);
                        secondLineNodes.Add(center);
                        secondLineNodes.Add(node);
                    }
                    else
                    {
                        secondLineNodes.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// In combine mode the tap is consumed: a chooser opens if several features are there,
        /// otherwise Combine runs at once; true tells the caller to add no node. On an exception
        /// bComineWithSelf is set, so the caller adds no node either.
        /// </summary>
        private bool CombiningAssets(ref bool bComineWithSelf)
        {
            try
            {
                if (_bSelectAssetToCombine == true)
                {
                    duplicatePosFeatures = _jobRender.getSamePosFeatures();
                    if (duplicatePosFeatures.Count > 1)//Check if there is more than one objects selected
                    {
                        ExtractSelectedFeatures(duplicatePosFeatures);
                    }
                    else
                    {
                        Combine();
                    }
                    return true;
                }
            }
            catch
            {
                bComineWithSelf = true;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Builds the merged record from the first asset's fields: the merged geometry, a fresh
        /// FOID, Length set to 0, and everything else copied. Newlines become (CR) so the record
        /// stays on one line of the job file, and it is appended with the trailing comma that job
        /// records use.
        /// </summary>
        private void CombineBothAssets(string sFirstAssetData, string sFirstAssetGeom, string sSecondAssetGeom)
        {

            string sFeature2Data = "{";
            foreach (string fieldName in SelteTia.SelteTia.ExtractJSONFieldNames(sFirstAssetData))
            {
                if (fieldName == "_GEOM")

                {
                    sFeature2Data = sFeature2Data + SelteTia.SelteTia.MKJsonPair("_GEOM", GenerateNewCombinedGeom(sFirstAssetGeom, sSecondAssetGeom)) + ",";
                }
                else if (fieldName == "_FOID")
                {
                    // The combined feature gets a new FOID, because both source features are
                    // deleted once it is appended.
                    sFeature2Data = sFeature2Data + SelteTia.SelteTia.MKJsonPair("_FOID", SelteTia.SelteTia.RandomString(3) +"-"+ SelteTia.SelteTia.RandomNumber() + "-" + SelteTia.SelteTia.RandomString(3)) + ",";
                }
                else if (fieldName == "Length")
                {
                    sFeature2Data = sFeature2Data + SelteTia.SelteTia.MKJsonPair(fieldName, "0") + ",";
                }
                else
                {
                    sFeature2Data = sFeature2Data + SelteTia.SelteTia.MKJsonPair(fieldName, SelteTia.SelteTia.ExtractJSONfield(fieldName, sFirstAssetData)) + ",";
                }
            }
            sFeature2Data = sFeature2Data.Replace("\n", "(CR)");
            sFeature2Data = sFeature2Data.TrimEnd(',');
            sFeature2Data += "},";
            SelteTia.SelteTia.AppendLine(CurrentJob(), sFeature2Data);
        }

        /// <summary>
        /// Joins two polylines at their closest pair of ends, reversing as needed so the first list
        /// ends where the second begins. Start-to-start reverses the first, start-to-end reverses
        /// both, end-to-start keeps both as they are, and end-to-end reverses the second. The
        /// comparisons are strict, so on a tie neither list is reversed.
        /// </summary>
        private string GenerateNewCombinedGeom(string sFirstAssetGeom, string sSecondAssetGeom)
        {
            List<PT3D> sFirstNodeList = new List<PT3D>();
            SelteTia.SelteTia.WKTtoPTS(sFirstAssetGeom, sFirstNodeList);

            List<PT3D> sSecondNodeList = new List<PT3D>();
            SelteTia.SelteTia.WKTtoPTS(sSecondAssetGeom, sSecondNodeList);

            double outDst1 = KMTMaths.GetDist(sFirstNodeList.First().x, sFirstNodeList.First().y, sSecondNodeList.First().x, sSecondNodeList.First().y);
            double outDst2 = KMTMaths.GetDist(sFirstNodeList.First().x, sFirstNodeList.First().y, sSecondNodeList.Last().x, sSecondNodeList.Last().y);
            double outDst3 = KMTMaths.GetDist(sFirstNodeList.Last().x, sFirstNodeList.Last().y, sSecondNodeList.First().x, sSecondNodeList.First().y);
            double outDst4 = KMTMaths.GetDist(sFirstNodeList.Last().x, sFirstNodeList.Last().y, sSecondNodeList.Last().x, sSecondNodeList.Last().y);

            List<PT3D> Result = new List<PT3D>();

            if (outDst1 < outDst2 && outDst1 < outDst3 && outDst1 < outDst4)
            {
                sFirstNodeList.Reverse();
            }
            else if (outDst2 < outDst1 && outDst2 < outDst3 && outDst2 < outDst4)
            {
                sFirstNodeList.Reverse();
                sSecondNodeList.Reverse();
            }
            else if (outDst3 < outDst1 && outDst3 < outDst2 && outDst3 < outDst4)
            {
            }
            else if (outDst4 < outDst1 && outDst4 < outDst2 && outDst4 < outDst3)
            {
                sSecondNodeList.Reverse();
            }
            Result.AddRange(sFirstNodeList);
            Result.AddRange(sSecondNodeList);
            return SelteTia.SelteTia.PTStoWKT(Result, false);
        }

        /// <summary>
        /// Cuts a polyline between two tapped points. Both points are projected to chainages, put
        /// in order, and turned into points on the line; two walks then find the node indices past
        /// each chainage, and the nodes between them are kept. Nodes at chainage 0, 10, 20 and 30
        /// trimmed at 5 and 25 give k = 2 and l = 4, so the result is the point at 5, the nodes at
        /// 10 and 20, and the point at 25.
        /// </summary>
        private string TrimLinearFeature(string sGeom, string sPt1, string sPt2)
        {
            List<PT3D> nodeList = new List<PT3D>();
            SelteTia.SelteTia.WKTtoPTS(sGeom,nodeList);
            PT3D dPt1 = SelteTia.SelteTia.WKTtoPT(sPt1);
            PT3D dPt2 = SelteTia.SelteTia.WKTtoPT(sPt2);

            double firstChainage = 0;
            double secondChainage = 0;
            double firstDeduct = 10;
            double secondDeduct = 10;
            KMTMaths.CalcChainageDownLine(nodeList, dPt1, ref firstChainage, ref firstDeduct);
            KMTMaths.CalcChainageDownLine(nodeList, dPt2, ref secondChainage, ref secondDeduct);
            PT3D alpha = null;
            PT3D omega = null;

            if(secondChainage < firstChainage)
            {
                double tmpChain = firstChainage;
                firstChainage = secondChainage;
                secondChainage = tmpChain;
            }
            PT3D firstpt = KMTMaths.CalcXYDownLine(nodeList, firstChainage, 0);
            PT3D lastpt = KMTMaths.CalcXYDownLine(nodeList, secondChainage, 0);

            double currentChain = 0;
            int k = 1;
            while (currentChain < firstChainage && k < nodeList.Count)
            {
                alpha = nodeList[k - 1];
                omega = nodeList[k];
                currentChain += SelteTia.SelteTia.GetDist(alpha.x, alpha.y, omega.x, omega.y);
                k = k + 1;
            }

            int l = 1;
            currentChain = 0;
            while ((currentChain < secondChainage) && l < nodeList.Count)
            {
                alpha = nodeList[l - 1];
                omega = nodeList[l];
                currentChain = currentChain + SelteTia.SelteTia.GetDist(alpha.x, alpha.y, omega.x, omega.y);
                l = l + 1;
            }

            List<PT3D> Result = new List<PT3D>();
            Result.Add(firstpt);// add 0 chain as has been calculated to the posistions in the function

            //add nodes inbetween the line
            for (int m = k; m < l; m++)
            {
                Result.Add(nodeList[m - 1]);
            }


            Result.Add(lastpt);// add 0 chain as has been calculated to the posistions in the function

            return SelteTia.SelteTia.PTStoWKT(Result, false);
            
        }

        /// <summary>
        /// Appends one record per node to the Node string in NodeList.preferences, separated by CR
        /// LF. Each record holds a random FOID, the point as WKT, the class "&lt;feature&gt;
        /// Line_Node", a red style, the edited FOID as PARENTID and the capture time.
        /// </summary>
        private void RecordLinearNodes(PT3D p)
        {
            ISharedPreferences input = this.GetSharedPreferences("NodeList.preferences", FileCreationMode.Private);
            ISharedPreferencesEditor SharedPrefEditor = input.Edit();
            string lines;
            lines = input.GetString("Node", "");
            if (lines != "") { lines += "\r\n"; }
            List<string> features = File.ReadAllLines(CurrentJob()).ToList();
            lines += "{";
            lines += SelteTia.SelteTia.MKJsonPair("_FOID", SelteTia.SelteTia.RandomString(3) + "-" + SelteTia.SelteTia.RandomNumber());
            lines += "," + SelteTia.SelteTia.MKJsonPair("_GEOM", p.AsWKT());
            lines += "," + SelteTia.SelteTia.MKJsonPair("_CLASS", _sFeatureName + " Line_Node");
            lines += "," + SelteTia.SelteTia.MKJsonPair("_STYLE", "Red,3");
            lines += "," + SelteTia.SelteTia.MKJsonPair("PARENTID", _SFOID);
            lines += "," + SelteTia.SelteTia.MKJsonPair("CAPDATE", DateTime.Now.ToString());
            lines += "}";
            SharedPrefEditor.PutString("Node", lines);
            SharedPrefEditor.Commit();
        }

        /// <summary>
        /// Draws a faint rounded box at the bottom-left corner as the background for the length
        /// text that UpdateDynoLength draws.
        /// </summary>
        private void DisplayDynoLength(Bitmap bmp)
        {
            Canvas c = new Canvas(bmp);
            int midpointX = c.Width / 2;
            int midpointY = c.Height / 2;
            string sAnswer = "";
            Paint whitePenBackrgound = new Paint();
            whitePenBackrgound.SetStyle(Paint.Style.Fill);
            whitePenBackrgound.SetARGB(32, 0, 0, 0);

            RectF borderRound = new RectF((_mapRender.ResolutionIndependeantWidth(-20)), c.Height - _mapRender.ResolutionIndependeantWidth(30), _mapRender.ResolutionIndependeantWidth(80), (c.Height) + _mapRender.ResolutionIndependeantWidth(10));
            c.DrawRoundRect(borderRound, _mapRender.ResolutionIndependeantWidth(10), _mapRender.ResolutionIndependeantWidth(10), whitePenBackrgound);

        }

        /// <summary>
        /// Writes the total length of the current line nodes at the bottom left, or &lt;Length&gt;
        /// when there are none.
        /// </summary>
        private void UpdateDynoLength(Bitmap bmp)
        {
            Canvas c = new Canvas(bmp);
            string sAnswer = "<Length>";
            double totalChain = 0.0;
            Paint black_pen = new Paint();
            black_pen.SetARGB(255, 0, 0, 0);
            black_pen.SetStyle(Paint.Style.Fill);
            black_pen.TextSize = _mapRender.ResolutionIndependeantWidth(15);
            black_pen.StrokeWidth = _mapRender.ResolutionIndependeantWidth(1);

            if (_jobRender.LineNodes().Count != 0)
            {
                totalChain = totalChain + SelteTia.SelteTia.CalcTotalLength(_jobRender.LineNodes(), false);


                sAnswer = SelteTia.SelteTia.NiceDistance(totalChain);
                c.DrawText(sAnswer, _mapRender.ResolutionIndependeantWidth(10), c.Height - _mapRender.ResolutionIndependeantWidth(10), black_pen);
            }
            else
            {
                c.DrawText(sAnswer, _mapRender.ResolutionIndependeantWidth(10), c.Height - _mapRender.ResolutionIndependeantWidth(10), black_pen);
            }
        }

        private void ExtractSelectedFeatures(List<kmtFeature> duplicatePosFeatures)
        {
            DisplaySelectedFeatures(duplicatePosFeatures);
        }

        /// <summary>
        /// Lists the features at the tapped spot that are not of an ignored kind. positions keeps
        /// each listed feature's index in the full list, so the dialog's choice maps back to the
        /// right feature. One listed feature is selected at once; several open a chooser whose
        /// cancel reaches OnCancel; none does nothing.
        /// </summary>
        private void DisplaySelectedFeatures(List<kmtFeature> duplicatePosFeatures)
        {
            List<String> features = new List<string>();
            List<int> positions = new List<int>();
            foreach (kmtFeature feature in duplicatePosFeatures)
            {
                if (!SelteTia.SelteTia.IgnoreSelectedFeature(feature.sClass))//Ingore some features
                {
                    positions.Add(duplicatePosFeatures.IndexOf(feature));
                    //Access the file then add the feature to the features string list
                    String fullSourceData = feature.GetFullSourceData(CurrentJob());
                    string hotZone1Descriptio = _jobRender.GetMapAnnoText(1, feature.sClass, fullSourceData, true);
                    string selectMsg = feature.sClass + System.Environment.NewLine + feature.sFoid + System.Environment.NewLine + hotZone1Descriptio + System.Environment.NewLine;
                    features.Add(selectMsg);
                }

            }
            // positions holds the index in the full list of each listed (non-ignored) feature.
            if (features.Count == 1)//Check if there is only one features that has been selected
            {
                if (!SelteTia.SelteTia.IgnoreSelectedFeature(duplicatePosFeatures[positions[0]].sClass))//Ingore features
                {
                    SetSelectedRecord(positions[0]);
                }
            }
            else if (features.Count > 1)//Check if there is more than one feature that has been selected then display pop up to user to select one feature to highlight
            {

                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetTitle("Select Your Feature");
                alert.SetItems(features.ToArray(), (sender, e) =>
                {
                    SetSelectedRecord(positions[e.Which]);
                });
                alert.SetOnCancelListener(this);
                alert.Create().Show();

            }
        }

        /// <summary>
        /// Makes the chosen feature the only selection, then runs Combine and Split. Each of those
        /// acts only if its mode is armed; with split off, Split just shows the selection.
        /// </summary>
        private void SetSelectedRecord(int pos)
        {
            try
            {
                // pos indexes duplicatePosFeatures, the full list of features at the tapped position.
                _jobRender.setSelectedFeature(duplicatePosFeatures[pos].sClass, duplicatePosFeatures[pos].sFoid);
                _sSelectedRecord = _jobRender.getSelectedFeature(true);
                _SelectedFeature = _jobRender.GetSelectedFeatureType();
                kmtFeature selected = duplicatePosFeatures[pos];
                _jobRender.ClearSelectedFeatureList();
                _jobRender.AddSelectedItem(selected);
                Combine();
                Split();
            }
            catch { }
        }

        /// <summary>
        /// Merges the tapped feature into the one being edited. Both checks run, so a wrong pick
        /// can show two messages. The edited feature's saved record supplies the fields, its
        /// current line nodes give the first geometry, and the tapped feature gives the second.
        /// </summary>
        private void Combine()
        {
            bool bcannotCombine = false;
            if (_bSelectAssetToCombine == true)
            {

                if (_jobRender.GetSelectedFeatureType().sFoid == _SFOID)
                {
                    Android.Widget.Toast.MakeText(this, "Cannot combine with self", ToastLength.Short).Show();
                    bcannotCombine = true;
                }
                if (_jobRender.GetSelectedFeatureType().sClass != _sFeatureName)
                {
                    Android.Widget.Toast.MakeText(this, "Can only combine with same feature type", ToastLength.Short).Show();
                    bcannotCombine = true;
                }

                if (bcannotCombine == false)
                {
                    string sData = "";
                    List<kmtFeature> featureList = _jobRender.KMTFeatures();
                    foreach (kmtFeature o in featureList)
                    {
                        if (o.sFoid == _SFOID)
                        {
                            sData = o.GetFullSourceData(CurrentJob());
                        }
                    }
                    // A feature not yet saved has no record in the job to combine into.
                    if (sData == "")
                    {
                        _bSelectAssetToCombine = false;
                        Android.Widget.Toast.MakeText(this, "Save the feature before combining", ToastLength.Short).Show();
                        return;
                    }

                    string sFirstAssetGeom = SelteTia.SelteTia.PTStoWKT(_jobRender.LineNodes(), false);

                    string sSecondAssetGeom = SelteTia.SelteTia.PTStoWKT(_jobRender.GetSelectedFeatureType().nodeList, false);

                    _bSelectAssetToCombine = false;
                    // The merged record is written before both originals are deleted, so a
                    // failure in the merge leaves both features in the job.
                    CombineBothAssets(sData, sFirstAssetGeom, sSecondAssetGeom);
                    // Both originals are removed by FOID and class, and the screen ends with the
                    // entry marked complete.
                    SelteTia.SelteTia.DeleteFeature(CurrentJob(), _SFOID, _sFeatureName);
                    SelteTia.SelteTia.DeleteFeature(CurrentJob(), _jobRender.GetSelectedFeatureType().sFoid, _jobRender.GetSelectedFeatureType().sClass);
                    SaveLineDrawable(_iMapType, false, false, "", true);
                }
            }
        }

        /// <summary>
        /// With split off, it redraws and shows the selection. With split on, it splits at the
        /// saved tap point if the picked feature is the edited one, then clears that point.
        /// </summary>
        private void Split()
        {
            if (_bSplitFeature == false)
            {
                MapZoom(1);
                Android.Widget.Toast.MakeText(this, _sSelectedRecord, ToastLength.Long).Show();
            }
            else if (_bSplitFeature == true)
            {
                _SelectedFeature = _jobRender.GetSelectedFeatureType();
                if (_SelectedFeature.sFoid == _SFOID)
                {
                    SplittingAsset(_dSelectedNodeToSplit, _bSplitFeatureThree);
                    _dSelectedNodeToSplit = new PT3D(0, 0, 0);
                }
                else
                {
                    Android.Widget.Toast.MakeText(this, "Wrong feature selected", ToastLength.Short).Show();
                }
            }
        }

        //When user cancel the select button
        public void OnCancel(IDialogInterface arg0)
        {
            // Cancelling the chooser clears the renderer's selection list.
            Android.Widget.Toast.MakeText(this, "No feature", ToastLength.Long).Show();
            _jobRender.ClearSelectedFeatureList();
        }

        protected void AlertShow(string title)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetNegativeButton("Ok", (c, d) =>
            {

            });
            alert.SetTitle(title);
            RunOnUiThread(() =>
            {
                alert.Show();
            });

        }

        #region instigating methods
        /// <summary>
        /// Saves the centre, scale and GPS-follow flag to Location.preferences, which
        /// RestoreOldMapCentre reads on the next start. The change listener also fires for these
        /// keys but ignores them.
        /// </summary>
        protected void StoreNewMapCentre()
        {
            ISharedPreferencesEditor SharedPrefEditor = this._prefs.Edit();
            SharedPrefEditor.PutString("PreviousEasting", _dMapX.ToString());
            SharedPrefEditor.PutString("PreviousNorthing", this._dMapY.ToString());
            SharedPrefEditor.PutString("PreviousZoom", this._dMapScale.ToString());
            SharedPrefEditor.PutBoolean("CenterGPS", this._bCentreOnGPS);
            SharedPrefEditor.Commit();
        }

        /// <summary>
        /// Reads the saved view. With nothing saved the scale comes back 0, which OnCreate
        /// replaces, and GPS following defaults to on.
        /// </summary>
        protected void RestoreOldMapCentre()
        {
            _prefs.Edit();
            _dMapX = SelteTia.SelteTia.ToDouble(_prefs.GetString("PreviousEasting", ""));
            _dMapY = SelteTia.SelteTia.ToDouble(_prefs.GetString("PreviousNorthing", ""));
            _dMapScale = SelteTia.SelteTia.ToDouble(_prefs.GetString("PreviousZoom", ""));
            _bCentreOnGPS = _prefs.GetBoolean("CenterGPS", true);
        }

        /// <summary>
        /// Stores the chosen point and redraws so its marker moves.
        /// </summary>
        protected void StoreNewPosition(double x, double y, double z)
        {
            this._tempNewY = y;
            this._tempNewX = x;
            this._tempNewZ = z;
            SetImgToBitMap();
        }
        #endregion

        protected void CentreCurrentLocation()
        {
            // A zero coordinate means there is no position yet, so the user is told instead of the
            // map moving to 0,0.
            if (_GPSX == 0 || _GPSY == 0)
            {
                AlertNoFix();
            }
            else
            {
                _dMapX = _GPSX;
                _dMapY = _GPSY;
                MapZoom(1);
            }
        }

        protected void AlertNoFix()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetNegativeButton("Ok", (c, d) =>
            {

            });
            alert.SetTitle("Currently No GPS Fix");
            RunOnUiThread(() =>
            {
                alert.Show();
            });

        }

        #region Services
        protected override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// The activity listens to both the Location and MapSync preferences, so keys are told
        /// apart only by name. SyncCount means the tiles changed and the map is redrawn; GPSTime
        /// with a usable position (PositionCount 10 or less) loads the new position.
        /// </summary>
        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            System.Console.WriteLine("Preference Changed: " + key);
            if (key == "SyncCount")
            {
                this.MapZoom(1.0);
            }
            else if (key == "GPSTime" && sharedPreferences.GetInt("PositionCount", 0) <= 10)
            {
                LoadPreferences(key);
            }
        }

        /// <summary>
        /// Reads the GPS position and then, in order, updates navigation, offers the position as a
        /// node, refreshes the table and redraws. Any failure is logged and that update is skipped.
        /// </summary>
        private void LoadPreferences(string key)
        {
            try
            {
                this._GPSX = SelteTia.SelteTia.ToDouble(_prefs.GetString("Easting", ""));
                this._GPSY = SelteTia.SelteTia.ToDouble(_prefs.GetString("Northing", ""));
                this._GPSZ = SelteTia.SelteTia.ToDouble(_prefs.GetString("Level", ""));

                if (_bUpdateNavigationWindow == true)
                {
                    this.SetGPS(this._GPSX, this._GPSY, this._GPSZ, SelteTia.SelteTia.ToDouble(_prefs.GetString("Bearing", "")));
                }

                if (_bNextGpsPosition)
                {
                    this.AddNextGpsPoint(this._GPSX, this._GPSY, this._GPSZ);
                }

                UpdateTabularView();

                SetImgToBitMap();
            }
            catch(Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("LoadPreferences Fail: " + ex);
            }
        }

        /// <summary>
        /// Refreshes the table only while it is shown, and only after moving more than 10 units
        /// from the last refresh point. The first call just records the position.
        /// </summary>
        public void UpdateTabularView()
        {
            if (_bTabularVisabile)
            {
                PT3D ptCoord = new PT3D(_GPSX, _GPSY, _GPSZ);
                if(prevCoord == null) { prevCoord = new PT3D(_GPSX, _GPSY, _GPSZ); }
                if(KMTMaths.GetDist(prevCoord.x, prevCoord.y, ptCoord.x, ptCoord.y) > 10)
                {
                    ProccessTabularData(new PT3D(_GPSX, _GPSY, _GPSZ));
                    prevCoord = new PT3D(_GPSX, _GPSY, _GPSZ);
                }
                
            }
        }
        #endregion

        #region processes
        /// <summary>
        /// Converts pixels to map coordinates about the view centre. X grows to the right, and Y is
        /// flipped because screen Y grows downward. With a 1000 by 800 image, scale 0.5 and centre
        /// 5000,2000, a tap at 700,300 gives 5100,2050. It returns null while _bmp does not exist
        /// yet.
        /// </summary>
        private PT3D p2m(PointF p)
        {
            try
            {
                PT3D res = new PT3D(0, 0, 0);
                res.x = this._dMapX + Convert.ToDouble(p.X - this._bmp.Width / 2) * this._dMapScale;
                res.y = this._dMapY - Convert.ToDouble(p.Y - this._bmp.Height / 2) * this._dMapScale;
                return res;
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("P2M :" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Converts a pixel length to a map length at the current scale.
        /// </summary>
        protected double PixToM(float pix)
        {
            return pix * this._dMapScale;
        }
        #endregion

        #region Map Rendering and Output
        /// <summary>
        /// Reads MapManager.txt, where each line is an overlay name followed by five True/False
        /// flags, one per map level.
        /// </summary>
        protected void LoadExistingMapLayers()
        {
            string sMapManagerPath = SelteTia.SelteTia.GetKMTFolder() + "/MapManager.txt";
            if (File.Exists(sMapManagerPath))
            {
                string[] sOverlayNames = File.ReadAllLines(sMapManagerPath);

                foreach (var sOverlay in sOverlayNames)
                {
                    string[] sOverlayA = sOverlay.Split(',');
                    string sOverlayTemp;
                    sOverlayTemp = SelteTia.SelteTia.GetOSFolder();
                    _lMapManagerOverlayData.Add(new MapManagerOverlay() { Heading = sOverlayA[0], CheckOne = Convert.ToBoolean(sOverlayA[1]), CheckTwo = Convert.ToBoolean(sOverlayA[2]), CheckThree = Convert.ToBoolean(sOverlayA[3]), CheckFour = Convert.ToBoolean(sOverlayA[4]), CheckFive = Convert.ToBoolean(sOverlayA[5]) });
                }
            }
        }

        /// <summary>
        /// Central redraw. It multiplies the scale by Scale, makes sure _bmp matches the view size,
        /// renders the enabled overlays and then the job into it, and composites the result.
        /// Callers use MapZoom(1) to redraw at the current view.
        /// </summary>
        public void MapZoom(double Scale)
        {
            this._dMapScale = this._dMapScale * Scale;
            double mapLevel5 = 0.5;
            int iMapLevel = 0;

            string sOverlayPath = SelteTia.SelteTia.GetKMTFolder() + "/MapManager.txt";

            try
            {
                if (this._bmp != null)
                {
                    // A size change, for example after rotation or when the table panel opens,
                    // replaces the bitmap.
                    if (this._bmp.Width != this.mapView.Width || this._bmp.Height != this.mapView.Height) 
                    {
                            this._bmp.Dispose();
                            this._bmp = null;
                    }
                }
             
                if (this._bmp == null)
                {
                    this._bmp = Bitmap.CreateBitmap(mapView.Width, mapView.Height, Bitmap.Config.Argb8888);
                }
            }
            catch(Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("MapZoom: " + ex.Message);
            }
            this._bmp.EraseColor(Android.Graphics.Color.White);
            // The renderer needs the new centre and scale before any overlay is drawn.
            this._mapRender.intialiseMapCenter(this._bmp, this._dMapX, this._dMapY, this._dMapScale);
           
            // Scale bands give the map level: below 0.5 is 0, below 2 is 1, below 8 is 2, below 32
            // is 3, and anything else is 4. The starting scale of 0.125 gives level 0; a scale of
            // 4 gives level 2.
            if (_dMapScale < mapLevel5)
            //5m
            {
                iMapLevel = 0;
            }
            else if (_dMapScale < (mapLevel5 * 4))
            //20m
            {
                iMapLevel = 1;
            }
            else if (_dMapScale < (mapLevel5 * 16))
            //80m
            {
                iMapLevel = 2;
            }
            else if (_dMapScale < (mapLevel5 * 64))
            //320m
            {
                iMapLevel = 3;
            }
            else
            //1280m
            {
                iMapLevel = 4;
            }
            _iMapLevel = iMapLevel;
            if (File.Exists(sOverlayPath))
            {
                List<string> sOverlayNames = File.ReadAllLines(sOverlayPath).ToList(); //Re-order list - overlays need to be rendered from bottom of list.
                sOverlayNames.Reverse();
                foreach (string sOverlay in sOverlayNames)
                {
                    try
                    {
                        string[] sOverlayA = sOverlay.Split(',');
                        // Columns 1 to 5 hold the on/off flags in reverse level order: level 0
                        // reads column 5 and level 4 reads column 1. A line of the form
                        // name,True,False,False,False,False is drawn only at level 4.
                        if (sOverlayA[5 - iMapLevel] == "True")//reversing the map level
                        {
                            string sGroupPath = SelteTia.SelteTia.GetOSFolder() + "/" + sOverlayA[0];
                            string sRasterOverlayPath = sGroupPath + "/Index.INX";
                            // Group folders with several children, the first of which has /WMS in
                            // its path, are narrowed to one tile level before drawing.
                            List<string> sChildPaths = Directory.GetDirectories(sGroupPath).ToList();
                            if (sChildPaths.Count > 1)
                            {
                                if (sChildPaths.First().Contains("/WMS"))
                                {
                                    AcceptSingleBestTileLevel(sChildPaths, iMapLevel);
                                    sRasterOverlayPath = sGroupPath + sChildPaths.First() + "/Index.INX";
                                }
                            }

                            // A group with its own raster index draws that and moves on. Otherwise
                            // each child folder is drawn, as a vector overlay from its first .GRP
                            // file or else as a raster from its Index.INX.
                            if (File.Exists(sRasterOverlayPath))
                            {
                                this._mapRender.DrawRasterOverlay(this._bmp, sRasterOverlayPath, this._dMapX, this._dMapY, this._dMapScale, true);
                                continue;
                            }
                            else
                            {
                                if (sChildPaths.Count > 1)
                                {
                                    if (sChildPaths.First().Contains("/WMS"))
                                    {
                                        AcceptSingleBestTileLevel(sChildPaths, iMapLevel);
                                    }
                                }
                                foreach (string sChildPath in sChildPaths)
                                {
                                    string sGRPPath = GetFirstGrpFile(sChildPath);
                                    if (sGRPPath != "")
                                    {
                                        this._mapRender.DrawVectorOverlay(this._bmp, sGRPPath, this._dMapX, this._dMapY, this._dMapScale, true);
                                    }
                                    else
                                    {
                                        sRasterOverlayPath = sChildPath + "/Index.INX";
                                        if (File.Exists(sRasterOverlayPath))
                                        {
                                            this._mapRender.DrawRasterOverlay(this._bmp, sRasterOverlayPath, this._dMapX, this._dMapY, this._dMapScale, true);
                                        }
                                    }
                                }

                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        SelteTia.SelteTia.WriteToDebug("---------------------------------------");
                        SelteTia.SelteTia.WriteToDebug(DateTime.Now.ToString());
                        SelteTia.SelteTia.WriteToDebug("MapZoom: " + ex.Message);
                        // A bad overlay line or folder is logged and skipped, so the other
                        // overlays still draw.
                        continue;
                    }

                }
            }

            // The job and the screen refresh happen whether or not MapManager.txt exists.
            if (_bDisplayJobsAtZoom == false)
            {
                // With jobs hidden at zoom, the job is drawn only at level 0.
                if (iMapLevel != 1 && iMapLevel != 2 && iMapLevel != 3 && iMapLevel != 4)
                {
                    this._jobRender.DrawJob(this._bmp, this._dMapX, this._dMapY, this._dMapScale, _bInspectionMode);
                }
            }
            else
            {
                this._jobRender.DrawJob(this._bmp, this._dMapX, this._dMapY, this._dMapScale, _bInspectionMode);
            }

            SetImgToBitMap();
        }

        /// <summary>
        /// Narrows a WMS child list to the folder whose path contains WMS followed by twice the map
        /// level, for example WMS4 for level 2. If several match, the last one wins; with no match
        /// the list is left unchanged.
        /// </summary>
        void AcceptSingleBestTileLevel(List<string> sTiles, int iLevel)
        {
            string sSelectedTile = "";
            iLevel *= 2;
            if (KMTMaths.isOdd(iLevel))
            {
                iLevel--;
            }
            foreach (string sTile in sTiles)
            {
                if (sTile.Contains("WMS"+(iLevel).ToString()))
                {
                    sSelectedTile = sTile;
                }
            }
            if (sSelectedTile == "")
            {
                return;
            }
            sTiles.Clear();
            sTiles.Add(sSelectedTile);
        }

        /// <summary>
        /// Closes any open dialog and shows the new one on the UI thread, since callers include
        /// timer and async code.
        /// </summary>
        private void ShowProgress(string msg)
        {
            _progressDialog?.Dismiss();
            RunOnUiThread(() =>
            {
                _progressDialog = ProgressDialog.Show(this, "", msg + "...");
            });
        }

        private void HideProgress()
        {
            _progressDialog?.Dismiss();
        }

        /// <summary>
        /// Returns the first .GRP file in the folder, or an empty string when there is none.
        /// </summary>
        protected string GetFirstGrpFile(string sDir)
        {
            string[] sResults = Directory.GetFiles(sDir, "*.GRP");
            if (sResults.Length == 0) { return ""; }
            return sResults[0];
        }
        
        protected string GetMapOverlayFolder(string sOverlay, bool bMasteMap)
        {
            if (bMasteMap)
            {
                return SelteTia.SelteTia.GetOSFolder() + "/" + sOverlay;
            }
            else
            {
                return SelteTia.SelteTia.GetOSFolder() + "/" + sOverlay + "/Index.INX";
            }

        }

        /// <summary>
        /// Builds the shown image. It sizes _TempBmp to the view and, if GPS following has lost the
        /// position off screen, recentres and re-renders; that re-render calls this method again,
        /// and the outer call then paints once more. It then copies _bmp and paints, in order, the
        /// GPS marker, chosen point, navigation panel, chainage panel, zoom slider, accuracy, scale
        /// distance, line length, line nodes in green and trim points in orange.
        /// </summary>
        private void SetImgToBitMap()
        {
            try
            {
                if (this._TempBmp == null)
                {
                    System.GC.Collect();    //force the garbage collection - mono does string manipulation 
                    // fixing out of memory exception
                    this._TempBmp = Bitmap.CreateBitmap(this.mapView.Width, this.mapView.Height, Bitmap.Config.Argb8888);
                }
                // device rotation destroys the bitmap
                if (_TempBmp.Height != mapView.Height)
                {
                    _TempBmp = Bitmap.CreateBitmap(this.mapView.Width, this.mapView.Height, Bitmap.Config.Argb8888);
                }
                if (this._GPSX != 0 || this._GPSY != 0)
                {
                    if (this._mapRender != null)
                    {
                        // Recentres only when the position leaves the screen, so the map jumps in
                        // steps rather than moving on every reading.
                        if (this._bCentreOnGPS && !this._mapRender.IsCoordOnScreen(this._GPSX, this._GPSY))
                        {
                            this._dMapX = this._GPSX;
                            this._dMapY = this._GPSY;
                            if (_bDynamicWMSEnabled) { MapTileDownload(); }
                            this.MapZoom(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("---------------------------------------");
                SelteTia.SelteTia.WriteToDebug(DateTime.Now.ToString());
                SelteTia.SelteTia.WriteToDebug("SetImgToBitMap Fail: " + ex.Message);
            }
            try
            {

                mainC = new Android.Graphics.Canvas(_TempBmp);

                mainRect = new Android.Graphics.Rect(0, 0, _bmp.Width, _bmp.Height);
                Paint p1 = new Paint();
                p1.SetARGB(255, 255, 255, 0);
                p1.SetStyle(Paint.Style.Stroke);
                p1.StrokeWidth = 1;

                _TempBmp.EraseColor(Android.Graphics.Color.White);
                mainC.DrawBitmap(_bmp, mainRect, mainRect, p1);

                // The GPS marker needs both a usable position count and a non-zero X.
                if (_prefs.GetInt("PositionCount", 0) <= 10 && this._GPSX != 0)
                {
                    this._mapRender.DisplayCurrentPosition(this._TempBmp, this._GPSX, this._GPSY);
                }

                // Shown only once a point has been chosen in point-picking mode.
                if (this._tempNewX != 0)
                {
                    this._mapRender.DisplayRecordPosition(_TempBmp, this._tempNewX, this._tempNewY);
                }

                // Recalling navigation upon tapping the feature
                if (this._bUpdateNavigationWindow == true)
                {
                    picNav_Paint(this._TempBmp);
                }

                if (this._bChainageMode == true)
                {
                    chainage_Paint(this._TempBmp);
                }
                // Zoom to indicator
                if (this._bZooming == true)
                {

                    this._mapRender.DrawZoomIndicators(_TempBmp, iZoomCoordx, iZoomCoordy);
                    this._mapRender.DisplayHighlightedZoomIndicator(_TempBmp, iZoomSliderX, iZoomSliderY, true);
                }
                else if (this._bZooming == false)
                {
                    this._mapRender.DisplayHighlightedZoomIndicator(_TempBmp, iZoomSliderX, iZoomSliderY, false);
                }

                this._mapRender.DisplayGpsAccuracy(_TempBmp, SelteTia.SelteTia.NiceDistance(SelteTia.SelteTia.ToDouble(_prefs.GetString ("Accuracy",""))));

                this._mapRender.DisplayDistance(this._TempBmp);

                if (SelteTia.SelteTia.GetConfigSetting("DYNOLENGTH") == "Yes")
                {
                    DisplayDynoLength(_TempBmp);
                    UpdateDynoLength(_TempBmp);
                }

                this._jobRender.DisplayLineNodes(this._TempBmp, Android.Graphics.Color.Rgb(0, 255, 0), null);
                this._jobRender.DisplayLineNodes(this._TempBmp, Android.Graphics.Color.Orange, _TrimmingPoints);
                // The view is updated on the UI thread, whichever thread ran the drawing.
                RunOnUiThread(() => mapView.SetImageBitmap(_TempBmp));
                mainC.Dispose();
                mainRect.Dispose();
            }
            catch (System.Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("---------------------------------------");
                SelteTia.SelteTia.WriteToDebug(DateTime.Now.ToString());
                SelteTia.SelteTia.WriteToDebug("SetImgToBitMap Fail: " + ex);
            }
            
        }

        /// <summary>
        /// Path of the current job file, &lt;mobile data folder&gt;/&lt;job&gt;/&lt;job&gt;.JFL; a
        /// job named J1 gives .../J1/J1.JFL. The job name is read from Job.preferences on each
        /// call.
        /// </summary>
        protected string CurrentJob()
        {
            string sCurrentJob = this.GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
            string sMobileFolder = SelteTia.SelteTia.GetMobileDataFolder();
            return sMobileFolder + "/" + sCurrentJob + "/" + sCurrentJob + ".JFL";
        }
        #endregion

        // Reapply - is called when we rotate the device
        // as OnCreate stops getting called due android framework
        // we need to reapply here decreasing our chances for exceptions - Galaxy Tab bug.
        public override async void OnWindowFocusChanged(bool hasFocus)
        {
            // Losing focus, for example to a dialog or another screen, does nothing.
            if (!hasFocus)
                return;

            try
            {
                SelteTia.SelteTia.WriteToDebug("Finding Map Files");
                this.mapView = (ImageView)FindViewById(Resource.Id.mapView1);
                this.width = this.mapView.Width;
                this.height = this.mapView.Height;

                // The map renderer and group paths are set up only on the first focus.
                if (this._mapRender == null)
                {
                    this._mapRender = new map.MapRender.clsVectorRender(_fDen);
                    _sVectorGroup = SelteTia.SelteTia.GetOSFolder() + "/MasterMap";
                    _sRasterGroup = SelteTia.SelteTia.GetOSFolder() + "/StreetView/Index.INX";
                    _sRasterGroup2 = SelteTia.SelteTia.GetOSFolder() + "/VectorMap/Index.INX";
                }
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("OnWindowsFocusChanged Fail: " + ex);
                SelteTia.SelteTia.WriteToDebug("** Most likely cannot find vector, rasta index or folders");
            }

            try
            {
                SelteTia.SelteTia.WriteToDebug("Receiving densitiy value and rendering current jobs");
                // The flag is set before the await, so a focus event that arrives during the load
                // does not start another one.
                if ((this._jobRender == null) && (_bRenderingJobs == false))
                {
                    _bRenderingJobs = true;
                    // Show progress as we are rendering large map objects
                    if (SelteTia.SelteTia.GetFileLength(CurrentJob()) > 3000000)
                    {
                        // Job files over 3,000,000 bytes get a Loading Data dialog.
                        ShowProgress("Loading Data");
                    }
                    //Work Around for Race Condtion
                    await Task.Run(() => this._jobRender = new JobRender(CurrentJob(), _fDen));
                    // Called with zeros before any existing geometry is restored. Turning
                    // navigation off and the green calculation use the same call before new nodes
                    // are added.
                    this._jobRender.AddNewLineNode(0, 0, 0, 0);

                    //splitting logic - null check as it is not always present
                    if (_sExisitingGeom != "")
                    {
                        // Loads the edited feature's geometry as the current line nodes.
                        this._jobRender.RestoreNodeList(_sExisitingGeom);
                    }

                    // First draw; then the dialog closes and any record chosen from a list is
                    // highlighted.
                    MapZoom(1);
                    HideProgress();
                    HighlightSelectedRecordFromDataList();
                    
                }

            }
            catch(Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Receiving densitiy value or rendering current jobs: " + ex.Message);
            }

            // Zoom control on map start point, thresholds for detection
            int localiZoomCoordx, localiZoomCoordy;
            // The slider sits a sixteenth of the width in from the right edge, at half the height,
            // with a 50-pixel hit margin. A 1080 by 1600 view puts it at 1013,800, with a hit box
            // of 963–1063 by 750–850.
            localiZoomCoordx = this.mapView.Width - (this.mapView.Width / 16);
            localiZoomCoordy = this.mapView.Height >> 1;
            this.iZoomCoordx = localiZoomCoordx;
            this.iZoomCoordy = localiZoomCoordy;
            startYThresh = localiZoomCoordy - 50;
            countYThresh = localiZoomCoordy + 50;
            startXThresh = localiZoomCoordx - 50;
            countXThresh = localiZoomCoordx + 50;
            iZoomSliderX = localiZoomCoordx;
            iZoomSliderY = localiZoomCoordy;

            // On first focus this runs after the awaited load, so the renderer exists. The session
            // file is deleted once read, so later focuses find nothing to resume.
            ResumeNavigationSession();

            SolvaLin.Droid.Class.Bluetooth_Connector.InitialiseBluetooh(this, 3);
        }

        /// <summary>
        /// With GoToRecord, snaps at the map centre (the record's position) with zero tolerance to
        /// select the record, then redraws and previews it.
        /// </summary>
        private void HighlightSelectedRecordFromDataList()
        {
            if (_bHighlightDataListSelection == true)
            {
                PT3D navMid = new PT3D(_dMapX, _dMapY, 0);
                _jobRender.SnapToFeature(ref navMid.x, ref navMid.y, false, 0);
                MapZoom(1);                             
                DisplaySelectedRecordPreview();
            }
        }

        #region event hooks
        /// <summary>
        /// Returns to the caller so it can open a form. The Location listener is removed, the
        /// navigation text is saved to the cache, and the result carries FormName, bRecord and
        /// PenOrRecord 1. The Record button passes an empty form name.
        /// </summary>
        protected void Record(string sFormName)
        {
            this.GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
            SaveNavInstruction();
            Intent intent = new Intent();
            intent.PutExtra("FormName", sFormName);
            intent.PutExtra("bRecord", true);
            intent.PutExtra("PenOrRecord", 1);
            base.SetResult(Result.Ok, intent);
            SaveCurrentNavigationSession();
            Finish();
        }

        /// <summary>
        /// Returns to the caller to edit the selected record. It needs a selection and a form file
        /// named &lt;class&gt;.JSN, and the result carries Class, Foid and PenOrRecord 2.
        /// </summary>
        protected void PenEdit()
        {
            string sTempFeature = this._jobRender.getSelectedFeature(true);
            string[] sSelectedFeature = sTempFeature.Split('/');
            // An empty string or a bare slash means nothing is selected.
            if (sTempFeature == "" || sTempFeature == "/")
            {
                AlertShow("No Feature Selected");
                return;
            }

            //if can't find the form file
            if (!File.Exists(SelteTia.SelteTia.GetFormsFolder() + "/" + sSelectedFeature[0] + ".JSN"))
            {
                AlertShow("No form can be found for this");
                return;
            }

            Intent intent = new Intent();
            intent.PutExtra("bPenEdit", true);
            intent.PutExtra("Class", sep(sTempFeature, false));
            intent.PutExtra("Foid", sep(sTempFeature, true));
            intent.PutExtra("PenOrRecord", 2);
            this.GetSharedPreferences("MapSync.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
            this.GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
            base.SetResult(Result.Ok, intent);
            SaveCurrentNavigationSession();
            Finish();
        }

        /// <summary>
        /// Splits "Class/FOID" at the first slash, returning the part before it when bIsFoid is
        /// false and the part after it when true. "A/B-1" gives "A" or "B-1"; no slash, or a slash
        /// at the start, gives an empty string.
        /// </summary>
        protected string sep(string s, bool bIsFoid)
        {
            if (!bIsFoid)
            {
                int iSlashIndex = s.IndexOf("/");
                if (iSlashIndex > 0)
                {
                    return s.Substring(0, iSlashIndex);
                }
            }
            else
            {
                int iSlashIndex = s.IndexOf("/");
                if (iSlashIndex > 0)
                {
                    return s.Substring(iSlashIndex + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// Yes stops Bluetooth nodes, removes both listeners and ends the screen with no result; No
        /// just closes the dialog.
        /// </summary>
        protected void CancelLocationPen()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle("Are you sure you want to cancel?");
            alert.SetNegativeButton("No", (c, d) =>
            {
                alert.Dispose();
            });
            alert.SetPositiveButton("Yes", (c, d) =>
            {
                SolvaLin.Droid.Class.Bluetooth_Connector.SetAddingNodes(false);
                this.GetSharedPreferences("MapSync.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
                this.GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
                Finish();
            });
            alert.Show();
        }

        /// <summary>
        /// Returns the chosen point as East, North and a POINT WKT, and refuses when none has been
        /// chosen.
        /// </summary>
        protected void SaveLocationGEOM()
        {
            if (this._tempNewX == 0 && this._tempNewY == 0)
            {
                AlertDialog.Builder saveAlert = new AlertDialog.Builder(this);
                saveAlert.SetTitle("No location has been seleceted");
                saveAlert.SetNegativeButton("Okay", (c, d) =>
                {
                    saveAlert.Dispose();
                });

                saveAlert.Show();
                return;
            }
            SolvaLin.Droid.Class.Bluetooth_Connector.SetAddingNodes(false);
            this.GetSharedPreferences("MapSync.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
            this.GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
            Intent intent = new Intent();
            intent.PutExtra("East", this._tempNewX);
            intent.PutExtra("North", this._tempNewY);
            PT3D dPoint = new PT3D(_tempNewX, _tempNewY, _tempNewZ);
            intent.PutExtra("ReturnedGEOM", dPoint.AsWKT());

            base.SetResult(Result.Ok, intent);
            SaveCurrentNavigationSession();
            Finish();
        }

        /// <summary>
        /// Ends a line entry. The geometry is the trimmed WKT when one is given; otherwise it is
        /// the line nodes, open for type 2 and closed for type 3, and empty for any other type. The
        /// result also carries the start and end geometry and the suspend, segmentation, trim and
        /// complete flags.
        /// </summary>
        protected void SaveLineDrawable(int iMapType, bool bSuspend, bool bSegmentation, string sTrimmmedGeom, bool bentryFinished)
        {
            
            Intent intent = new Intent();
            string sNodeList = "";
            bool btrimmed = false;
            if (sTrimmmedGeom!="")
            {
                sNodeList = sTrimmmedGeom;
                btrimmed = true;
            }
            else if (iMapType == 2)//Linked Feature
            {
                sNodeList = this._jobRender.GetNewLineNodesAsWkt(false);
            }
            else if (iMapType == 3)//Polygonal Feature
            {
                sNodeList = this._jobRender.GetNewLineNodesAsWkt(true);
            }


            // The location listener is removed before finishing so no further GPS updates reach
            // this closing screen, and Bluetooth shots stop being taken as nodes.
            this.GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
            SolvaLin.Droid.Class.Bluetooth_Connector.SetAddingNodes(false);
            intent.PutExtra("startGEOM", Convert.ToString(this._jobRender.getStartGeom()));
            intent.PutExtra("endGEOM", Convert.ToString(this._jobRender.getEndGeom()));
            intent.PutExtra("ReturnedGEOM", sNodeList);
            intent.PutExtra("IsSegmentation", bSegmentation);
            intent.PutExtra("Suspended", bSuspend);
            intent.PutExtra("Trimming", btrimmed);
            intent.PutExtra("entryComplete", bentryFinished);
            base.SetResult(Result.Ok, intent);
            SaveCurrentNavigationSession();
            Finish();
        }

        protected void RemoveLastLine()
        {
            // Drops the newest line node and redraws.
            _jobRender.RemoveLastLine();
            SetImgToBitMap();
        }

        /// <summary>
        /// Decides whether a GPS reading becomes a line node. During segmentation it adds the
        /// reading and ends the screen. Otherwise a forced reading is always added and clears the
        /// force, spacing 0 adds every reading, and any other spacing requires the reading to be
        /// farther than that from the last kept node, which it then replaces. With spacing 5 and
        /// the last node at 100,100, a reading at 103,104 (exactly 5 away) is skipped, while
        /// 104,104 (5.66 away) is added.
        /// </summary>
        protected void AddNextGpsPoint(double dNextPointX, double dNextPointY, double dNextPointZ)
        {
            PT3D dptNext = new PT3D(dNextPointX, dNextPointY, dNextPointZ);

            bool bAddPoint = false;

            if (_bSegmentateAfterNextNode == true)
            {
                _jobRender.AddNewLineNode(1, dptNext.x, dptNext.y, dptNext.z);

                if (SelteTia.SelteTia.GetConfigSetting("RECORDNODES") == "Yes")
                {
                    RecordLinearNodes( dptNext);
                }

                SaveLineDrawable(_iMapType,false, true,"",false);
                return;
            }
            else
            {
                if (_bIgnoreRecordDistance == false)
                {
                    if (_iAutoRecordDistance == 0)
                    {
                        bAddPoint = true;
                    }
                    else if (KMTMaths.GetDist(dptNext.x, dptNext.y, dptLastAutoRecordedPoint.x, dptLastAutoRecordedPoint.y) > _iAutoRecordDistance)
                    {
                        bAddPoint = true;
                        dptLastAutoRecordedPoint = dptNext;
                    }
                }
                else
                {
                    bAddPoint = true;
                    _bIgnoreRecordDistance = false;
                }
                if (bAddPoint == true)
                {
                    _jobRender.AddNewLineNode(1, dptNext.x, dptNext.y, dptNext.z);
                    if (SelteTia.SelteTia.GetConfigSetting("DYNOLENGTH") == "Yes")
                    {
                        UpdateDynoLength(_TempBmp);
                    }
                    if (SelteTia.SelteTia.GetConfigSetting("RECORDNODES") == "Yes")
                    {
                        RecordLinearNodes( dptNext);
                    }

                    SetImgToBitMap();
                }

            }
            // Outside auto recording one reading is enough, so further readings stop coming here.
            if (_bAutoLinear == false)
            {
                _bNextGpsPosition = false;
            }
        }

        public async Task LineartoolsHandler(ImageButton showPopupMenu)
        {
            // Menu items are matched by their exact title text, so a title changed in the layout
            // must also be changed here.
            showPopupMenu.Click += (s, arg) =>
            {
                Android.Widget.PopupMenu menu = new Android.Widget.PopupMenu(this, showPopupMenu);
                menu.Inflate(Resource.Layout.LineTools);
                menu.MenuItemClick += (s1, arg1) =>
                {
                    string sMenuItemName = arg1.Item.TitleFormatted.ToString();
                    switch (sMenuItemName)
                    {
                        case "Cancel":
                            this.CancelLocationPen();
                            break;
                        case "Auto record: start":
                            dptLastAutoRecordedPoint.x = 0;
                            dptLastAutoRecordedPoint.y = 0;
                            AutoLinearRecord(true);
                            menu.Menu.GetItem(1).SetTitle("Auto Record: Pause");
                            break;
                        case "Auto record: pause":
                            AutoLinearRecord(false);
                            menu.Menu.GetItem(1).SetTitle("");
                            arg1.Item.SetTitle("Auto Record: Start");
                            break;
                        case "Enable pen entry":
                            _bDisableLinearPenEntry = false;
                            break;
                        case "Clear GPS nodes":
                            ClearGPSNodes();
                            break;
                        case "Add GPS node":
                            _bIgnoreRecordDistance = true;
                            _bNextGpsPosition = true;
                            break;
                        case "Linear features":
                            LinearFeatures(showPopupMenu);
                            break;
                    }
                };

                menu.DismissEvent += (s2, arg2) =>
                {
                    Console.WriteLine("menu dismissed");
                };
                menu.Show();
            };

        }

        private void ClearGPSNodes()
        {
            // Empties the node list; the map reflects it at the next redraw.
            _jobRender.LineNodes().Clear();
        }

        /// <summary>
        /// Shows the linear tools menu. Its items are also matched by exact title text.
        /// </summary>
        private void LinearFeatures(View v)
        {
            Android.Widget.PopupMenu menu = new Android.Widget.PopupMenu(this, v);
            menu.Inflate(Resource.Layout.LinearFeatures);
            menu.MenuItemClick += (s1, arg1) =>
            {
                string sMenuItemName = arg1.Item.TitleFormatted.ToString();
                switch (sMenuItemName)
                {
                    case "Suspend linear feature":
                        SuspendLinearFeature();
                        break;
                    case "Segmentate":
                        SegmentateRecord();
                        break;
                    case "Trim feature":
                        TrimFeature();
                        break;
                    case "Split feature":
                        PromptSplitFeature();
                        break;
                    case "Combine feature":
                        CombineFeature();
                        break;
                    case "Split into Three":
                        PromptSplitFeatureIntoThree();
                        break;
                    case "Trim to Length":
                        TrimToLength();
                        break;
                }
            };

            menu.DismissEvent += (s2, arg2) =>
            {
                Console.WriteLine("menu dismissed");
            };
            menu.Show();
        }


        private void UpdateOrientationValue()
        {
            // Combines the latest accelerometer and magnetometer readings into a rotation matrix
            // and orientation angles. Angle 0 is the azimuth in radians.
            Android.Hardware.SensorManager.GetRotationMatrix(_fRotationMatrix, null, _fAccelerometerReading, _fMagnetometerReading);
            Android.Hardware.SensorManager.GetOrientation(_fRotationMatrix, _fOrientationAngles);
            bearing = _fOrientationAngles[0];
            System.Console.WriteLine(bearing.ToString());
        }

        private void GetDeviceOrientation()
        {
            // Starts both sensors at UI rate. TrimToLength unregisters them once the length has
            // been chosen.
            _sensorManager = (SensorManager)GetSystemService(Context.SensorService);
            _accelerometerSensor = _sensorManager.GetDefaultSensor(SensorType.Accelerometer);
            _magnecticSensor = _sensorManager.GetDefaultSensor(SensorType.MagneticField);

            _sensorManager.RegisterListener(this, _accelerometerSensor, SensorDelay.Ui);
            _sensorManager.RegisterListener(this, _magnecticSensor, SensorDelay.Ui);
        }

        public void OnSensorChanged(Android.Hardware.SensorEvent e)
        {
            if (e.Sensor.Type == SensorType.Accelerometer)
            {
                // Copies the first three values of whichever sensor fired, then recomputes the
                // heading from the latest readings of both.
                System.Array.Copy(e.Values.ToArray(), _fAccelerometerReading, 3);
            }
            if (e.Sensor.Type == SensorType.MagneticField)
            {
                System.Array.Copy(e.Values.ToArray(), _fMagnetometerReading, 3);
            }
            System.Console.WriteLine(e.Sensor.Type + "Fired");
            UpdateOrientationValue();
        }

        public void OnAccuracyChanged(Sensor sensor, [Android.Runtime.GeneratedEnum] SensorStatus accuracy)
        {
        }

        /// <summary>
        /// Trims the edited feature to a length measured from where the user stands, in the
        /// direction the device faces. It finds the user's chainage on the line, asks for a length,
        /// projects a point that far along the compass bearing, and keeps whichever end (chainage
        /// plus or minus the length) lies nearer to that point. At chainage 40 with length 10,
        /// facing up the line, the end at 50 wins and 40 to 50 becomes the new line nodes. A length
        /// of 0 cancels.
        /// </summary>
        private async void TrimToLength()
        {
            GetDeviceOrientation();
            List<PT3D> editbleGeom = new List<PT3D>();
            PT3D currentGeom = new PT3D(_GPSX, _GPSY, _GPSZ);
            PT3D ptLookingAt = new PT3D(0, 0, 0);
            PT3D selectedStop = new PT3D(0, 0, 0);
            SelteTia.SelteTia.WKTtoPTS(_sExisitingGeom, editbleGeom);
            double dChn = 0;
            double dDist = 0;
            KMTMaths.CalcChainageDownLine(editbleGeom, currentGeom, ref dChn, ref dDist);
            double dTrimLength = await DisplayTrimInputList();
            KMTMaths.BrgDistCalc2D(currentGeom.x, currentGeom.y, bearing, dTrimLength, ref ptLookingAt.x, ref ptLookingAt.y);
            // The sensors are released before the cancel check, so they stop even when nothing is
            // trimmed.
            UnregisterCompassSensors();
            if (dTrimLength == 0)
            {
                return;
            }
            PT3D forwardChain = KMTMaths.CalcXYDownLine(editbleGeom, dChn + dTrimLength, 0);
            PT3D BackwardChain = KMTMaths.CalcXYDownLine(editbleGeom, dChn - dTrimLength, 0);

            double forwardLengthValue = KMTMaths.GetDist(ptLookingAt.x, ptLookingAt.y, forwardChain.x, forwardChain.y);
            double backwardLengthValue = KMTMaths.GetDist(ptLookingAt.x, ptLookingAt.y, BackwardChain.x, BackwardChain.y);

            if (forwardLengthValue < backwardLengthValue)
            {
                selectedStop = forwardChain;
            }
            else
            {
                selectedStop = BackwardChain;
            }

            PT3D currentGeomPt = KMTMaths.CalcXYDownLine(editbleGeom, dChn, 0);

            string sCurrentFeature = TrimLinearFeature(SelteTia.SelteTia.PTStoWKT(editbleGeom,false), currentGeomPt.AsWKT() , selectedStop.AsWKT());

            _jobRender.RestoreNodeList(sCurrentFeature);
            MapZoom(1);
        }

        private void UnregisterCompassSensors()
        {
            _sensorManager.UnregisterListener(this);
            _sensorManager.UnregisterListener(this);
        }

        /// <summary>
        /// Returns a task that the dialog's buttons complete: btnNo completes it with the typed
        /// number and btnYes with 0. The dialog cannot be dismissed any other way, so the task
        /// completes through one of the buttons.
        /// </summary>
        private Task<double> DisplayInputBox()
        {
            var tcs = new TaskCompletionSource<double>();

            View customPopView = LayoutInflater.Inflate(Resource.Layout.LengthSelector, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(customPopView);

            AlertDialog inputAlert = null;

            var bNo = customPopView.FindViewById<Button>(Resource.Id.btnNo);
            bNo.Click += (sender, e) =>
            {
                string userInput = customPopView.FindViewById<EditText>(Resource.Id.inputTxt).Text;
                inputAlert.Cancel();
                builder.Dispose();
                tcs.SetResult(SelteTia.SelteTia.ToDouble(userInput));
                return;
            };

            var bYes = customPopView.FindViewById<Button>(Resource.Id.btnYes);
            bYes.Click += (sender, e) =>
            {
                inputAlert.Cancel();
                builder.Dispose();
                tcs.SetResult(0);
            };

            builder.SetCancelable(false);
            inputAlert = builder.Create();
            inputAlert.Show();

            return tcs.Task;

        }

        /// <summary>
        /// Lets the user pick 5, 10 or Other; Other opens DisplayInputBox for a typed value. The
        /// first item is preselected, Cancel gives 0, and the dialog cannot be dismissed any other
        /// way.
        /// </summary>
        private Task<double> DisplayTrimInputList()
        {
            var tcs = new TaskCompletionSource<double>();
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            List<string> inputLength = new List<string>() { "5", "10", "Other" };
            int iAns = 0;
            alert.SetTitle("Would you like to record a child feature ?");
            alert.SetSingleChoiceItems(inputLength.ToArray(), 0, (sender, e) =>
            {
                iAns = e.Which;
            });
            alert.SetPositiveButton("Confirm", async (s, e) =>
            {
                double inputResult = 0;
                if (iAns == inputLength.Count - 1)
                {
                    inputResult = await DisplayInputBox();
                }
                else
                {
                    inputResult = SelteTia.SelteTia.ToDouble(inputLength[iAns]);
                }
                tcs.SetResult(inputResult);
            });
            alert.SetNegativeButton("Cancel", (senderAlert, args) =>
            {
                tcs.SetResult(0);
            });
            alert.SetCancelable(false);
            RunOnUiThread(() =>
            {
                alert.Show();
            });
            return tcs.Task;
        }

        private void PromptSplitFeature()
        {
            // Arms split mode, so the next tap on the edited feature cuts it.
            _bSplitFeature = true;
            Android.Widget.Toast.MakeText(this, "Select the feature to split.", ToastLength.Long).Show();


        }

        private void PromptSplitFeatureIntoThree()
        {
            _bSplitFeature = true;
            _bSplitFeatureThree = true;
            Android.Widget.Toast.MakeText(this, "Select the first point to split into three", ToastLength.Long).Show();


        }

        private void CombineFeature()
        {
            Android.Widget.Toast.MakeText(this, "Select feature to combine", ToastLength.Short).Show();
            _bSelectAssetToCombine = true;
        }

        private void TrimFeature()
        {
            _bTrimming = true;
        }

        /// <summary>
        /// Needs at least one node. Then the next GPS reading becomes the last node, and the screen
        /// returns with segmentation set.
        /// </summary>
        private void SegmentateRecord()
        {
            if (_jobRender.LineNodes().Count == 0)
            {
                AlertShow("Currently no nodes to segmentate");
            }
            else
            {
                _bSegmentateAfterNextNode = true;
                _bNextGpsPosition = true;

            }
        }

        protected void SuspendLinearFeature()
        {
            // Writes the edited FOID to <temp folder>/<feature>.SUS, then returns the current
            // nodes with Suspended set.
            File.WriteAllText(SelteTia.SelteTia.GetTempFolder() + "/" + _sFeatureName + ".SUS", _SFOID);
            SaveLineDrawable(_iMapType, true,false,"",false);
        }

        /// <summary>
        /// Turning it on sends every GPS reading to AddNextGpsPoint; turning it off stops that.
        /// </summary>
        protected void AutoLinearRecord(bool bActive)
        {

            if (bActive == true)
            {
                _bAutoLinear = true;
                _bNextGpsPosition = true;
            }
            if (bActive == false)
            {
                _bAutoLinear = false;
                _bNextGpsPosition = false;
            }
        }
        
        public async Task toolsHandler(ImageButton showPopupMenu)
        {
            showPopupMenu.Click += (s, arg) =>
            {
                Android.Widget.PopupMenu menu = new Android.Widget.PopupMenu(this, showPopupMenu);
                // The menu layout is picked each time the menu opens: one for a selected point
                // record whose Prefix is G, one for a selected feature of type 2, and the default
                // otherwise.
                if (CheckSelectedItemToDuplicate())
                {
                    menu.Inflate(Resource.Layout.ToolsDuplicateSelect);
                }
                else if (_SelectedFeature != null && _SelectedFeature.iFeatureType == 2)
                {
                    menu.Inflate(Resource.Layout.ToolsPolygon);
                }
                else
                {
                    menu.Inflate(Resource.Layout.Tools);
                }
                menu.MenuItemClick += (s1, arg1) =>
                {
                    string sMenuItemName = arg1.Item.TitleFormatted.ToString();
                    switch (sMenuItemName)
                    {
                        case "Map overlays":

                            // Request code 10 is handled in OnActivityResult, which may zoom to an
                            // overlay.
                            StartActivityForResult(typeof(MapManager), 10);
                            break;
                        case "Filter":
                            FilterFeatures();
                            break;
                        case "Duplicate record":
                            PromptDuplicatedRecord();
                            break;
                        case "Delete feature":
                            if (_sSelectedRecord == "")
                            {
                                AlertShow("No Feature Selected");
                            }
                            else
                            {
                                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                                // Here Ok is the negative button and performs the delete, while
                                // Cancel does nothing. With SECONDFEA, the -Edge, -Crown and
                                // -Edge-Centre records with the same FOID are deleted too.
                                alert.SetNegativeButton("Ok", (c, d) =>
                                {
                                    string[] sSelectedDelRecord = _sSelectedRecord.Split('/');
                                    if (sSelectedDelRecord.Length > 1)
                                    {
                                        SelteTia.SelteTia.DeleteFeature(CurrentJob(), sSelectedDelRecord[1], sSelectedDelRecord[0]);

                                        if (SelteTia.SelteTia.GetConfigSetting("SECONDFEA") == "Yes")
                                        {
                                            SelteTia.SelteTia.DeleteFeature(CurrentJob(), sSelectedDelRecord[1], sSelectedDelRecord[0] + "-Edge");
                                            SelteTia.SelteTia.DeleteFeature(CurrentJob(), sSelectedDelRecord[1], sSelectedDelRecord[0] + "-Crown");
                                            SelteTia.SelteTia.DeleteFeature(CurrentJob(), sSelectedDelRecord[1], sSelectedDelRecord[0] + "-Edge-Centre");
                                        }
                                    }
                                    else
                                    {
                                        // A selection with no slash is deleted by FOID with an
                                        // empty class.
                                        SelteTia.SelteTia.DeleteFeature(CurrentJob(), sSelectedDelRecord[0],"");
                                    }
                                    
                                    _TempBmp.EraseColor(Android.Graphics.Color.White);
                                    RunOnUiThread(() =>
                                    {
                                        this.mapView.SetImageBitmap(_TempBmp);
                                    });
                                    // The job is reloaded so the map no longer shows the deleted
                                    // record.
                                    _jobRender = new JobRender(CurrentJob(), _fDen);
                                    this._jobRender.AddNewLineNode(0, 0, 0, 0);
                                    MapZoom(1);
                                });
                                alert.SetPositiveButton("Cancel", (c, d) => { });
                                alert.SetTitle("Delete " + _sSelectedRecord);
                                RunOnUiThread(() =>
                                {
                                    alert.Show();
                                });
                            }
                            break;
                        case "Navigation":
                            // Works as an off switch while navigation is running; otherwise a
                            // selection is needed.
                            if (_bUpdateNavigationWindow)
                            {
                                _bUpdateNavigationWindow = false;
                                _jobRender.AddNewLineNode(0, 0, 0, 0);
                               _iNavigateMode = NAV_MODES.NONE;
                            }
                            else if (_sSelectedRecord == "" || _sSelectedRecord == null)
                            {
                                AlertShow("No Feature Selected");
                            }
                            else
                            {
                                LocationAlert();
                            }
                            break;
                        case "Select from background":
                            if (_bSelectFromBackground) // If background selection is enabled
                            {
                                _bSelectFromBackground = false; // Disable it
                                SelteTia.SelteTia.SetConfigSetting("SELECTBACKGROUND", _bSelectFromBackground.ToString());

                                Android.Widget.Toast.MakeText(this, "Background selection disabled", ToastLength.Short).Show();
                            }
                            else if (!_bSelectFromBackground) // If background selection is disabled
                            {
                                _bSelectFromBackground = true; // Enable it
                                SelteTia.SelteTia.SetConfigSetting("SELECTBACKGROUND", _bSelectFromBackground.ToString());

                                Android.Widget.Toast.MakeText(this, "Background selection enabled", ToastLength.Short).Show();
                            }

                            break;
                        case "Zoom job extents":
                            ZoomTotalExtents();
                            break;
                        case "Split feature":
                            PromptSplitFeature();
                            break;
                        case "Split into Three":
                            PromptSplitFeatureIntoThree();
                            break;
                    }
                };
                menu.DismissEvent += (s2, arg2) =>
                {
                    Console.WriteLine("menu dismissed");
                };
                menu.Show();

            };
        }
        // Filter assets by fields in the job file
        public async void FilterFeatures()
        {
            // Choosing a group or form filter opens the prompt again. Cancel ends it, and any
            // other non-empty answer redraws with the filter applied.
            string sAnswer = await SelteTia.KMTUserFeatures.FilterPromptAsync(this);
            if(sAnswer == "Cancel")
            {
                return;
            }
            if (sAnswer.Contains("Filter by groups") || (sAnswer.Contains("Filter Form")))
            {
                FilterFeatures();
            }
            else
            {
                if (sAnswer != "")
                {
                    _jobRender.DrawJob(_bmp, _dMapX, _dMapY, _dMapScale, _bInspectionMode);
                    MapZoom(1);
                }
            }
        }

        private async void FilterByAsset()
        {
            // Same as FilterFeatures, but for the group prompt and without re-prompting.
            string sAnswer = await SelteTia.KMTUserFeatures.FilterByGroup(this);
            if (sAnswer == "Cancel")
            {
                return;
            }
            if (sAnswer != "")
            {
                _jobRender.DrawJob(_bmp, _dMapX, _dMapY, _dMapScale, _bInspectionMode);
                MapZoom(1);
            }

        }

        // Duplicating Features
        private bool CheckSelectedItemToDuplicate()
        {
            // True when the selected record is a POINT whose Prefix field is G. A selection with
            // no slash is treated as a bare FOID. Finding the record reads each feature's full
            // source until the FOID matches.
            if (_sSelectedRecord == "")
            {
                return false;
            }

            string[] sTempStringArray = _sSelectedRecord.Split('/'); //Split the _sSelectedRecord name with the_sSelectedRecord foid
            string foid = "";
            if (sTempStringArray.Length == 1)
            {
                foid = sTempStringArray[0];
            }
            else
            {
                foid = sTempStringArray[1];
            }

            string sFeature = "";
            foreach (kmtFeature f in _jobRender.KMTFeatures())
            {
                string data = f.GetFullSourceData(CurrentJob());
                if (SelteTia.SelteTia.ExtractJSONfield("_FOID", data) == foid)
                {
                    sFeature = data;
                    break;
                }
            }
            string geom = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sFeature);
            string Prefix = SelteTia.SelteTia.ExtractJSONfield("Prefix", sFeature);
            if (geom.Contains("POINT") && Prefix == "G")
            {
                return true;
            }
            return false;
        }
        private void PromptDuplicatedRecord()
        {
            // Arms duplication for the next tap and remembers the selection for repeats.
            if (_sSelectedRecord == "")
            {
                AlertShow("No Feature Selected");
            }
            else
            {
                Android.Widget.Toast.MakeText(this, "Tap on the map to duplicate at that position", ToastLength.Short).Show();
                _bDuplicateRecord = true;
                _sDuplicateRecord = _sSelectedRecord;

            }
        }
        private async void CreateDuplicatedRecord(PT3D dPoint, List<PT3D> dPoints, string sSelectedDuplicateRecord)
        {
            // Copies the selected record to a new geometry. The class's form must exist, the
            // record is found by FOID in the job file, Prefix becomes DUP if present, and geometry
            // and FOID are swapped by exact text replacement, so the pairs built by MKJsonPair
            // must match the stored text. The new FOID is a GUID when USEGUID is True.
            string[] sTempArray = _sSelectedRecord.Split('/');
            string geom = "";
            if (dPoint != null)
            {
                geom = dPoint.AsWKT();
            }
            else
            {
                geom = SelteTia.SelteTia.PTStoWKT(dPoints, false);
            }
            //keep all of the attributes of the first feature
            string sFormSelected = SelteTia.SelteTia.GetFormsFolder() + "/" + sTempArray[0] + ".JSN";
            if (!File.Exists(sFormSelected))
            {
                AlertShow("No " + sTempArray[0] + " Form can be found");
            }
            else
            {
                string sFormData = File.ReadAllText(sFormSelected);
                string sLineData;
                string sSelectedFeatureData = "";
                System.IO.StreamReader file = new System.IO.StreamReader(CurrentJob());
                while ((sLineData = file.ReadLine()) != null)
                {
                    if (SelteTia.SelteTia.ExtractJSONfield("_FOID",sLineData) == sTempArray[1])
                    {
                        sSelectedFeatureData = sLineData;
                        break;
                    }
                }
                file.Close();
                file.Dispose();
                if(sSelectedFeatureData.Contains("Prefix:"))
                {
                    sSelectedFeatureData = SelteTia.SelteTia.OverwriteDefaultValue(sSelectedFeatureData, "Prefix", "DUP");
                }
                string sOldGeom = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sSelectedFeatureData);
                string sOldFoid = SelteTia.SelteTia.ExtractJSONfield("_FOID", sSelectedFeatureData);
                string secondaryFOID = "";
                if (SelteTia.SelteTia.GetConfigSetting("USEGUID") == "True")
                {
                    secondaryFOID = System.Guid.NewGuid().ToString();
                }
                else
                {
                    secondaryFOID = SelteTia.SelteTia.RandomString(3) + "-" + SelteTia.SelteTia.RandomNumber() + "-" + SelteTia.SelteTia.RandomString(3);
                }
                sSelectedFeatureData = sSelectedFeatureData.Replace(SelteTia.SelteTia.MKJsonPair("_GEOM", sOldGeom), SelteTia.SelteTia.MKJsonPair("_GEOM", geom));
                sSelectedFeatureData = sSelectedFeatureData.Replace(SelteTia.SelteTia.MKJsonPair("_FOID", sOldFoid), SelteTia.SelteTia.MKJsonPair("_FOID", secondaryFOID));
                SelteTia.SelteTia.AppendLine(CurrentJob(), sSelectedFeatureData);
                // With SECONDFEA, the secondary records for the copy are created as well.
                if (SelteTia.SelteTia.GetConfigSetting("SECONDFEA") == "Yes")
                {
                
                    string JobName = this.GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
                    SelteTia.KMTUserFeatures.CreateSecondaryFeatures(SelteTia.SelteTia.ExtractJSONfield("_FOID", sSelectedFeatureData),
                            SelteTia.SelteTia.ExtractJSONfield("_GEOM", sSelectedFeatureData),
                            SelteTia.SelteTia.ExtractJSONfield("_CLASS", sSelectedFeatureData), sSelectedFeatureData,
                            true, JobName, SelteTia.SelteTia.ExtractJSONfield("_STYLE", sSelectedFeatureData), secondaryFOID);

                }

            }
            // The job is reloaded off the UI thread, the edited geometry is restored and the map
            // redrawn before asking about another copy.
            _bDuplicateRecord = false;
            await Task.Run(() => this._jobRender = new JobRender(CurrentJob(), _fDen));
            this._jobRender.AddNewLineNode(0, 0, 0, 0);

            //splitting logic - null check as it is not always present
            if (_sExisitingGeom != "")
            {
                this._jobRender.RestoreNodeList(_sExisitingGeom);
            }

            MapZoom(1);

            ConfirmSecondDupSelection();
        }
        private void ConfirmSecondDupSelection()
        {

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            // Yes restores the saved selection and arms the next copy; No forgets the saved
            // selection.
            alert.SetPositiveButton("Yes", (c, d) => {
                alert.Dispose();
                _sSelectedRecord = _sDuplicateRecord;
                PromptDuplicatedRecord();
            });
            alert.SetNegativeButton("No", (c, d) => {
                _sDuplicateRecord = "";
                alert.Dispose();
            });
            alert.SetTitle("Do you wish to record another duplication?");
            RunOnUiThread(() =>
            {
                alert.Show();
            });
        }

        // Imperial distance and level descriptions
        private string ImperialLevelDescription(double dDist)
        {
            string sTextString = "";
            // Scales metres by the feet-per-metre factor, with one decimal below 10 ft and a +
            // sign for zero or above. 1.5 gives +4.9ft and -4 gives -13ft.
            dDist = dDist * 3.28083990;

            if (Math.Abs(dDist) < 10)
            {
                sTextString = dDist.ToString("0.0") + "ft";
            }
            else
            {
                sTextString = dDist.ToString("0") + "ft";
            }

            if (dDist >= 0)
            {
                sTextString = "+" + sTextString;
            }

            return sTextString;
        }

        private string asYards(double dDist)
        {
            string sTextString = "";
            // Scales by the yards-per-metre factor: 5 gives 5.47y and 100 gives 109.4y.
            dDist = dDist * 1.0936133;

            if (Math.Abs(dDist) < 10)
            {
                sTextString = dDist.ToString("0.00") + "y";
            }
            else
            {
                sTextString = dDist.ToString("0.0") + "y";
            }

            return sTextString;
        }

        #region MapSelect stuff


        /// <summary>
        /// Crosses the segment pt1–pt2 with every edge of the outline and returns, in dptIntersect,
        /// the crossing farthest from pt1; it returns false when there is none. An outline whose
        /// ends are more than 0.1 apart is closed by appending its first node to the list passed
        /// in, so later calls find it already closed.
        /// </summary>
        private bool FindLastIntersection(List<PT3D> nodesArea, PT3D dptPt1, PT3D dptPt2, ref PT3D dptIntersect)
        {
            int intersectCount = 0;
            if (KMTMaths.GetDist(nodesArea.Last().x, nodesArea.Last().y, nodesArea.First().x, nodesArea.First().y) > 0.1)
            {
                nodesArea.Add(nodesArea.First());
            }

            PT3D intersect = new PT3D(0, 0, 0);
            PT3D pt1 = dptPt1;
            PT3D pt2 = dptPt2;
            double dMaxDist = 0;
           
            for (int i = 1; i <= (nodesArea.Count - 1); i++)
            {
                PT3D nodeOne = nodesArea[i - 1];
                PT3D nodeTwo = nodesArea[i];

                if (KMTMaths.real_intersect(nodeOne, nodeTwo, pt1, pt2, ref intersect))
                {
                    // The distance is taken from pt1, and the crossing furthest from that point
                    // wins.
                    double dDist = KMTMaths.GetDist(pt1.x, pt1.y, intersect.x, intersect.y);
                    // The first crossing always counts; later ones count only when farther away.
                    // The single | evaluates both sides and gives the same result as ||.
                    if(intersectCount == 0 | dDist > dMaxDist)
                    {
                        dptIntersect.x = intersect.x;
                        dptIntersect.y = intersect.y;
                        dptIntersect.z = intersect.z;
                        dMaxDist = dDist;
                    }
                    intersectCount++;
                }
            }
            if (intersectCount == 0) { return false; }
            
            return true;
        }

        /// <summary>
        /// Fills _sDistanceLabel for the golf modes. BOT_FOG reports the first and last target
        /// points; BOT_2FOG the first, the second-to-last (FoG-L) and the last (FoG-R); BOT_ONLY
        /// the first; and BOT_QUAD all four. Each value is a distance in yards plus a height
        /// difference in feet.
        /// </summary>
        private void CalcNavigateToGolfInstructions(double dX, double dY, double dZ)
        {
            double iDistance = 0;
            double iDistanceFOG = 0;
            double iDistanceFOGR = 0;
            double iDistanceBOGR = 0;
            _myNavigateInfo.bShowArrow = false;
            if (_iNavigateMode == NAV_MODES.BOT_FOG)
            {
                iDistance = GetNavDist(dX, dY, dZ, _NavigateFeature[0].x, _NavigateFeature[0].y, _NavigateFeature[0].z);
                iDistanceFOG = GetNavDist(dX, dY, dZ, _NavigateFeature.Last().x, _NavigateFeature.Last().y, _NavigateFeature.Last().z);
                _sDistanceLabel = "BoT:\n"+ asYards(iDistance) + ImperialLevelDescription(dZ - _NavigateFeature[0].z) + "\n" + "FoG:\n" + asYards(iDistanceFOG) + ImperialLevelDescription(dZ - _NavigateFeature.Last().z);
            }
            else if (_iNavigateMode == NAV_MODES.BOT_2FOG)
            {
                iDistance = GetNavDist(dX, dY, dZ, _NavigateFeature[0].x, _NavigateFeature[0].y, _NavigateFeature[0].z);
                iDistanceFOG = GetNavDist(dX, dY, dZ, _NavigateFeature[_NavigateFeature.Count - 2].x, _NavigateFeature[_NavigateFeature.Count - 2].y, _NavigateFeature[_NavigateFeature.Count - 2].z);
                iDistanceFOGR = GetNavDist(dX, dY, dZ, _NavigateFeature.Last().x, _NavigateFeature.Last().y, _NavigateFeature.Last().z);
                _sDistanceLabel = "BoT:\n" + asYards(iDistance) + ImperialLevelDescription(dZ - _NavigateFeature[0].z) + "\n" + "FoG-L:\n" + asYards(iDistanceFOG) + ImperialLevelDescription(dZ - _NavigateFeature[_NavigateFeature.Count - 2].z) + "\n" + "FoG-R:\n" + asYards(iDistanceFOGR) + ImperialLevelDescription(dZ - _NavigateFeature.Last().z);
            }
            else if (_iNavigateMode == NAV_MODES.BOT_ONLY)
            {
                iDistance = GetNavDist(dX, dY, dZ, _NavigateFeature[0].x, _NavigateFeature[0].y, _NavigateFeature[0].z);
                
                _sDistanceLabel = "BoT:\n" + asYards(iDistance) + ImperialLevelDescription(dZ - _NavigateFeature[0].z);
            }
            // Detect if on greens
            else if (_iNavigateMode == NAV_MODES.BOG_GREEN)
            {
                // For BOG_GREEN the targets are the FOG and BOG points. The user is projected onto
                // the line between them; before its start, past its end or more than 100 to the
                // side counts as not on the green. Otherwise the label gives the chainage (FoG),
                // the rest of the line (BoG), and the distance to the green's edge found along a
                // 100-unit perpendicular towards the user's side.
                double ioutChain = 0;
                double ioutDeviation = 0;
                PT3D dPoint = new PT3D(dX, dY, dZ);
                double greenLength = KMTMaths.GetDist(_NavigateFeature.First().x, _NavigateFeature.First().y, _NavigateFeature.Last().x, _NavigateFeature.Last().y);
                KMTMaths.CalcChainageBetween2points(dPoint, _NavigateFeature.First(), _NavigateFeature.Last(), ref ioutChain, ref ioutDeviation);
                if(ioutChain < 0)
                {
                    _sDistanceLabel = "Not on \n Green(1)";
                }
                else if (ioutChain > greenLength)
                {
                    _sDistanceLabel = "Not on \n Green(2)";
                }
                else if (Math.Abs(ioutDeviation) > 100)
                {
                    _sDistanceLabel = "Not on \n Green(3)";
                }
                else
                {
                    double iBOG = greenLength - ioutChain;
                    PT3D ptFOGPT = new PT3D(0, 0, 0);
                    PT3D ptEdgeBase = new PT3D(0, 0, 0);
                    PT3D ptIntersectEdge = new PT3D(0, 0, 0);
                    ptFOGPT = KMTMaths.CalcXYDownLine(_NavigateFeature, ioutChain,0);
                    double offSetClamp = 100;
                    if (ioutDeviation < 0)
                    {
                        offSetClamp = -offSetClamp;
                    }
                    ptEdgeBase = KMTMaths.CalcXYDownLine(_NavigateFeature, ioutChain, offSetClamp);
                    double iDistToEdge = -999;
                    if (_NavigateGreen != null)
                    {
                        if (!FindLastIntersection(_NavigateGreen, ptFOGPT, ptEdgeBase, ref ptIntersectEdge))
                        {
                            Console.WriteLine("No Intersect");
                            _sDistanceLabel = "No \n Intersect";
                            return;
                        }
                        else
                        {
                            List<PT3D> ptdebug = new List<PT3D>();
                            ptdebug.Add(_NavigateFeature.First());
                            ptdebug.Add(ptFOGPT);
                            ptdebug.Add(ptIntersectEdge);
                            Console.WriteLine(KMTMaths.PolyLinetoWKT(ptdebug, false));
                            // The line from FOG through the foot point to the edge is placed as
                            // line nodes so it is drawn on the map.
                            _jobRender.AddNewLineNode(0, 0, 0, 0);
                            _jobRender.AddNewLineNode(1, _NavigateFeature.First().x, _NavigateFeature.First().y, 0);
                            _jobRender.AddNewLineNode(1, ptFOGPT.x, ptFOGPT.y, 0);
                            _jobRender.AddNewLineNode(1, ptIntersectEdge.x, ptIntersectEdge.y, 0);
                            iDistToEdge = KMTMaths.GetDist(dX, dY, ptIntersectEdge.x, ptIntersectEdge.y);
                        }
                    }
                    _sDistanceLabel = "FoG:\n" + asYards(ioutChain) + "\nBoG:\n" + asYards(iBOG) + "\nEdge:\n" + asYards(iDistToEdge);
                }
            }
            // Quadpoint integration
            else if (_iNavigateMode == NAV_MODES.BOT_QUAD)
            {
                PT3D ptToObject = new PT3D(dX, dY, dZ);
                iDistance = GetNavDist(dX, dY, dZ, _NavigateFeature[0].x, _NavigateFeature[0].y, _NavigateFeature[0].z);
                iDistanceFOG = GetNavDist(dX, dY, dZ, _NavigateFeature[1].x, _NavigateFeature[1].y, _NavigateFeature[1].z);
                iDistanceFOGR = GetNavDist(dX, dY, dZ, _NavigateFeature[2].x, _NavigateFeature[2].y, _NavigateFeature[2].z);
                iDistanceBOGR = GetNavDist(dX, dY, dZ, _NavigateFeature[3].x, _NavigateFeature[3].y, _NavigateFeature[3].z);
                string sDistanceDescypt = "BoT:" + System.Environment.NewLine + asYards(iDistance) + ImperialLevelDescription(dZ - _NavigateFeature[0].z) + System.Environment.NewLine;
                sDistanceDescypt += "FC:\n" + asYards(iDistanceFOG) + ImperialLevelDescription(dZ - _NavigateFeature[1].z) + "\n";
                sDistanceDescypt += "FL:\n" + asYards(iDistanceFOGR) + ImperialLevelDescription(dZ - _NavigateFeature[2].z) + "\n";
                sDistanceDescypt += "FR:\n" + asYards(iDistanceBOGR) + ImperialLevelDescription(dZ - _NavigateFeature[3].z) + "\n";
                _sDistanceLabel = sDistanceDescypt;
                List<PT3D> ptdebug = new List<PT3D>();
                ptdebug.Add(_NavigateFeature[0]);
                ptdebug.Add(ptToObject);
                ptdebug.Add(_NavigateFeature[1]);
                ptdebug.Add(ptToObject);
                ptdebug.Add(_NavigateFeature[2]);
                ptdebug.Add(ptToObject);
                ptdebug.Add(_NavigateFeature[3]);

            }
        }
        /// <summary>
        /// Scans all features, and for each class the last match wins. sP1 gives the first point.
        /// sP2 features go to the right slot when their source data contains Right and to the left
        /// slot otherwise, while ptUNKNOWN holds the last sP2 of either kind. Points with |x| of 1
        /// or less count as missing. BOT_FOG adds the last sP2, BOT_2FOG adds left then right,
        /// other modes add only the sP1 point, and the caller checks the count.
        /// </summary>
        private List<PT3D> FindLastGolfPoints(string sP1, string sP2, int iMode)
        {
            List<PT3D> designateNodeList = new List<PT3D>();
            PT3D ptBOT = new PT3D(0, 0, 0);
            PT3D ptFOG = new PT3D(0, 0, 0);
            PT3D ptFOGR = new PT3D(0, 0, 0);
            PT3D ptUNKNOWN = new PT3D(0, 0, 0);
            foreach (kmtFeature o in _jobRender.KMTFeatures())
            {
                if (o.sClass.ToUpper() == sP1)
                {
                    ptBOT = o.nodeList.First();
                }
                if (o.sClass.ToUpper() == sP2)
                {
                    ptUNKNOWN = o.nodeList.First();
                    if (o.GetFullSourceData(CurrentJob()).Contains("Right"))
                    {
                        ptFOGR = ptUNKNOWN;
                    }
                    else
                    {
                        ptFOG = ptUNKNOWN;
                    }
                }
            }
            if (Math.Abs(ptBOT.x) > 1) 
            { 
                designateNodeList.Add(ptBOT); 
            }
            if (iMode == NAV_MODES.BOT_FOG)
            {
                if (Math.Abs(ptUNKNOWN.x) > 1)
                { 
                    designateNodeList.Add(ptUNKNOWN);
                }
            }
            else if (iMode == NAV_MODES.BOT_2FOG)
            {
                if (Math.Abs(ptFOG.x) > 1)
                {
                    designateNodeList.Add(ptFOG);
                }
                if (Math.Abs(ptFOGR.x) > 1)
                {
                    designateNodeList.Add(ptFOGR);
                }

            }
            return designateNodeList;
        }
        // Detect if on greens
        private List<PT3D> FindLastGolfGreen(string sP1)
        {
            // Returns the node list of the last feature whose class matches, ignoring case, or an
            // empty list.
            List<PT3D> designateNodeList = new List<PT3D>();
            PT3D ptBOT = new PT3D(0, 0, 0);
            PT3D ptFOG = new PT3D(0, 0, 0);
            PT3D ptFOGR = new PT3D(0, 0, 0);
            PT3D ptUNKNOWN = new PT3D(0, 0, 0);
            foreach (kmtFeature o in _jobRender.KMTFeatures())
            {
                if (o.sClass.ToUpper() == sP1.ToUpper())
                {
                    designateNodeList = o.nodeList;
                }
            }
            return designateNodeList;
        }
        // Mode_QUAD - Bot, FCentre, LEdge, RightEdge
        #endregion

        private void NavigateToSelectedFeature()
        {
            // Advanced modes are offered only for one COMPANY value. The choice index maps to
            // modes: 0 BOT only, 1 BOT & FOG, 2 BOT & 2FOG, and 3 to green or quad, depending on
            // which entry was added to the list.
            int iNavMode = NAV_MODES.NONE;
            if (SelteTia.SelteTia.GetConfigSetting("COMPANY").ToUpper() == "FENLAVIK")
            {  
                string sGolfList = "BOT only,BOT & FOG,BOT & 2FOG";
                string Company = SelteTia.SelteTia.GetConfigSetting("COMPANY").ToUpper();
                if (Company == "FENLAVIK"){ sGolfList += ",FOG/BOG & Green";  }
                if (Company.StartsWith("LONGSHOT")){ sGolfList += ",FOG/BOG & Green"; }
                // Quad point can run as a normal navigation task
                if (Company == "LANVALIA") { sGolfList += ",Quad Point";  } 
                int iAns = -1;
                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetTitle("Select Navigation Mode");
                alert.SetSingleChoiceItems(sGolfList.Split(','), -1, (sender, e) =>
                {
                    iAns = e.Which;
                });
                alert.SetPositiveButton("Okay", (s, e) =>
                {
                    if (iAns == 0)
                    {
                        iNavMode = NAV_MODES.BOT_ONLY;
                    }
                    if (iAns == 1)
                    {
                        iNavMode = NAV_MODES.BOT_FOG;
                    }
                    if (iAns == 2)
                    {
                        iNavMode = NAV_MODES.BOT_2FOG;
                    }
                    if (iAns == 3)
                    {
                        if (sGolfList.Contains("Green"))
                        {
                            iNavMode = NAV_MODES.BOG_GREEN;
                        }
                        if (sGolfList.Contains("Quad"))
                        {
                            iNavMode = NAV_MODES.BOT_QUAD;
                        }
                    }
                    AdvancedNavigationSetup(iAns, iNavMode);
                });
                alert.SetNegativeButton("Cancel", (s, e) =>
                {
                    alert.Dispose();
                });
                RunOnUiThread(() =>
                {
                    alert.Show();
                });
            }
        }

        private void AdvancedNavigationSetup(int iAns, int iNavMode)
        {
            // Checks that enough targets exist before starting navigation: 1 for BOT only, 2 for
            // BOT & FOG and 3 for 2FOG; the two line ends plus a green outline of at least 3 nodes
            // for the green mode; two pairs for quad. Otherwise a toast names what is missing.
            if (iNavMode == NAV_MODES.BOT_ONLY | iNavMode == NAV_MODES.BOT_FOG | iNavMode == NAV_MODES.BOT_2FOG)
            {
                List<PT3D> bfList = FindLastGolfPoints("BOT", "FOG", iNavMode);
                if (iNavMode == NAV_MODES.BOT_FOG & bfList.Count < 2)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find BOT / FOG", ToastLength.Short).Show();
                    return;
                }
                else if (iNavMode == NAV_MODES.BOT_2FOG & bfList.Count < 3)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find BOT / 2FOG", ToastLength.Short).Show();
                    return;
                }
                else if (iNavMode == NAV_MODES.BOT_ONLY & bfList.Count < 1)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find BOT", ToastLength.Short).Show();
                    return;
                }
                else
                {
                    SetNavigationFeature(bfList, iNavMode);
                }
            }
            else if (iNavMode == NAV_MODES.BOG_GREEN)
            {
                List<PT3D> bfList = FindLastGolfPoints("FOG", "BOG",NAV_MODES.BOT_FOG);
                if (bfList.Count < 2)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find FOG / BOG", ToastLength.Short).Show();
                    return;
                }
                List<PT3D> ptGreen = FindLastGolfGreen("GREEN_OUTLINE");
                if (ptGreen.Count < 3)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find Green", ToastLength.Short).Show();
                    return;
                }
                Android.Widget.Toast.MakeText(this, "Ready to go", ToastLength.Short).Show();
                SetNavigationFeatureEX(bfList, ptGreen, iNavMode);
            }
            else if (iNavMode == NAV_MODES.BOT_QUAD)
            {
                // Quad targets are ordered BOT, FC, FL, FR, as CalcNavigateToGolfInstructions
                // expects.
                List<PT3D> BOTFOG = FindLastGolfPoints("BOT", "FC", NAV_MODES.BOT_FOG);
                List<PT3D> BOGGreen = FindLastGolfPoints("FL", "FR", NAV_MODES.BOT_FOG);
                if (BOTFOG.Count < 2)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find primary points", ToastLength.Short).Show();
                    return;
                }
                if (BOGGreen.Count < 2)
                {
                    Android.Widget.Toast.MakeText(this, "Unable To Find secondary points", ToastLength.Short).Show();
                    return;
                }
                Android.Widget.Toast.MakeText(this, "Ready to go", ToastLength.Short).Show();
                BOTFOG.Add(BOGGreen.First());
                BOTFOG.Add(BOGGreen.Last());
                SetNavigationFeature(BOTFOG, NAV_MODES.BOT_QUAD);
            }
        }

        private kmtFeature GetSelectedFeature(string sSelected, List<kmtFeature> list)
        {
            
            // Returns the first feature with that FOID, or null.
            foreach (kmtFeature s in list)
            {
                if (s.sFoid == sSelected)
                {
                    return s;
                }
                    
            }
            
            return null;
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == 10) //Code to seperate what ever this file is doing from other returns
            {
                // The overlay screen returns the folder to zoom to, or an empty
                // string for none.
                if (resultCode == Result.Ok)
                {
                    // Only an OK result is read, so data is not touched for any other result.
                    string sDir = data.GetStringExtra("ZoomExtents");

                    if (sDir != "")
                    {
                        ZoomToOverlayExtents(sDir);
                    }
                }
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Centres on each overlay file found in the folder, so the last .GRP or .INX processed
        /// sets the final view. A .GRP centres on its bounding box at scale 4; an .INX uses the
        /// centre it reports and its level as the scale.
        /// </summary>
        private void ZoomToOverlayExtents(string sZoomExtents)
        {
            double dMinX = 0;
            double dMaxX = 0;
            double dMinY = 0;
            double dMaxY = 0;
            PT3D center = new PT3D(0, 0, 0);
            int iLevel = 0;
            foreach (string file in Directory.GetFiles(sZoomExtents))
            {
                if (file.ToUpper().Contains(".GRP"))
                {
                    _mapRender.GetOverlayExtents(file, ref dMinX, ref dMinY, ref dMaxX, ref dMaxY);

                    _dMapX = ((dMinX + dMaxX) / 2);
                    _dMapY = ((dMinY + dMaxY) / 2);

                    this._dMapScale = 4;

                    MapZoom(1);
                }

                if (file.ToUpper().Contains(".INX"))
                {
                    _mapRender.GetINXExtents(file, ref center, ref iLevel);

                    this._dMapScale = iLevel;
                    this._dMapX = center.x;
                    this._dMapY = center.y;

                    MapZoom(1);
                }
            }
        }

     


        public void SetNavigationFeature(List<PT3D> pts, int iFeatureMode)
        {
            // Golf targets replace any single target point, and the panel turns on.
            _NavigatePoint = null;
            _NavigateFeature = pts;
            _iNavigateMode = iFeatureMode;
            _bUpdateNavigationWindow = true;
        }

        public void SetNavigationFeatureEX(List<PT3D> ptsFOGBOG, List<PT3D> ptsGreen, int iFeatureMode)
        {
            _NavigatePoint = null;
            _NavigateFeature = ptsFOGBOG;
            _NavigateGreen = ptsGreen;
            _iNavigateMode = iFeatureMode;
            _bUpdateNavigationWindow = true;
        }

        private void ModifyExtents(PT3D pt, ref PT3D dptBL, ref PT3D dptTR)
        {
            // Grows the bottom-left and top-right corners so they include pt.
            if ((pt.x) < dptBL.x)
            {
                dptBL.x = pt.x;
            }
            if ((pt.y) < dptBL.y)
            {
                dptBL.y = pt.y;
            }

            if ((pt.x) > dptTR.x)
            {
                dptTR.x = pt.x;
            }
            if ((pt.y) > dptTR.y)
            {
                dptTR.y = pt.y;
            }

        }

        private double CalcBestScale(PT3D dptBL, PT3D dptTR, int iMapPixWidth)
        {
            // Picks the first scale in 0.5, 2, 8, ... (times 4 each step) at which the view width
            // in pixels covers the extent width; the height is not considered. With 1000 pixels
            // and a width of 3000 units, 0.5 gives 500 and 2 gives 2000, so 8 (giving 8000) is
            // chosen. After ten steps it returns 0.5 × 4^10.
            double dExtentWidth = Math.Abs(dptTR.x - dptBL.x);
            double dExtentHeight = Math.Abs(dptTR.y - dptBL.y);

            double dResult = 0.5;
            for (int k = 1; k <= 10; k++)
            {
                if (iMapPixWidth * dResult > dExtentWidth)
                {
                    return dResult;
                }
                dResult = dResult * 4;
            }
            return dResult;
        }

        public void ZoomTotalExtents()
        {
            //Zooming to total extents of given job
            PT3D dptBottomLeft = new PT3D(9999999, 9999999, 0);
            PT3D dptTopRight = new PT3D(-9999999, -9999999, 0);
            int iNodeCount = 0;

            // Only the first node of each feature with |x| above 1 is used. The corners start at
            // ±9999999, so if no feature qualifies, the top-right X stays below -999999 and the
            // view is left unchanged.
            foreach (kmtFeature o in _jobRender.KMTFeatures())
            {
                if ((o.nodeList.Count > 0) && (Math.Abs(o.nodeList[0].x) > 1))
                {
                    iNodeCount += 1;
                    ModifyExtents(new PT3D(o.nodeList[0].x, o.nodeList[0].y, 0), ref dptBottomLeft, ref dptTopRight);
                }
            }
            if (dptTopRight.x < -999999) { return; }
            _dMapScale = CalcBestScale(dptBottomLeft, dptTopRight, this._bmp.Width);
            _dMapX = (dptTopRight.x + dptBottomLeft.x) / 2;
            _dMapY = (dptTopRight.y + dptBottomLeft.y) / 2;
            MapZoom(1);
        }

        protected void LocationAlert()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);            
            // With GOOGLEMAPS set to Yes, the dialog offers Google Maps or the arrow, plus
            // advanced navigation for one COMPANY value. Without it, that COMPANY value gets the
            // arrow or advanced navigation, and all others toggle the arrow directly. Turning the
            // arrow on sets FEATURE mode; turning it off sets NONE.
            if (SelteTia.SelteTia.GetConfigSetting("GOOGLEMAPS") == "Yes")
            {
                alert.SetNegativeButton("Google Maps", (c, d) =>
                {
                    GoogleMapsLocation();
                });
                alert.SetPositiveButton("Navigational Arrow", (c, d) =>
                {
                    if (_bUpdateNavigationWindow)
                    {
                        _bUpdateNavigationWindow = false;
                        _iNavigateMode = NAV_MODES.NONE;
                    }
                    else if (!_bUpdateNavigationWindow)
                    {
                        _bUpdateNavigationWindow = true;
                        _iNavigateMode = NAV_MODES.FEATURE;
                    }
                });
                if (SelteTia.SelteTia.GetConfigSetting("COMPANY").ToUpper() == "FENLAVIK")
                {
                    alert.SetNeutralButton("Advanced Navigation", (c, d) =>
                    {
                        NavigateToSelectedFeature();
                    });
                }                
                alert.SetTitle("Do you wish to use Google Maps or navigational arrow?");
                RunOnUiThread(() => {alert.Show();});
                
            }
            else if (SelteTia.SelteTia.GetConfigSetting("GOOGLEMAPS") != "Yes" && (SelteTia.SelteTia.GetConfigSetting("COMPANY").ToUpper() == "FENLAVIK"))
                
            {
                alert.SetPositiveButton("Navigational Arrow", (c, d) =>
                {
                    if (_bUpdateNavigationWindow)
                    {
                        _bUpdateNavigationWindow = false;
                        _iNavigateMode = NAV_MODES.NONE;
                    }
                    else if (!_bUpdateNavigationWindow)
                    {
                        _bUpdateNavigationWindow = true;
                        _iNavigateMode = NAV_MODES.FEATURE;
                    }
                });
                alert.SetNeutralButton("Advanced Navigation", (c, d) =>
                {
                    NavigateToSelectedFeature();
                });
                alert.SetTitle("Please select a navigation type");
                RunOnUiThread(() => { alert.Show(); });
            }
            else
            {
                if (_bUpdateNavigationWindow)
                {
                    _bUpdateNavigationWindow = false;
                    _iNavigateMode = NAV_MODES.NONE;
                }
                else if (!_bUpdateNavigationWindow)
                {
                    _bUpdateNavigationWindow = true;
                    _iNavigateMode = NAV_MODES.FEATURE;
                }
            }
            
        }

        protected void GoogleMapsLocation()
        {
            double dToLat = 0;
            double dToLong = 0;
            double dFromLat = 0;
            double dFrotLong = 0;
            double dAlt = 0;
            double dFromAlt = 0;
            // Finds the selected record's geometry in the job file (the last match wins) and
            // converts it, along with the current GPS easting, northing and level, to latitude and
            // longitude using the configured projection and hemisphere code. It then opens
            // directions in the Google Maps app, but only if the app can handle the intent.
            string sSelectedRecordFoid = this._jobRender.getSelectedFeature(false);
            string sSelectedRecordData = "";

            string sCurrentEasting = _prefs.GetString("Easting", "");

            string sCurrentNorthing = _prefs.GetString("Northing", "");

            string sCurrentAlt = _prefs.GetString("Level", "");

            string JobName = this.GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");

            string sLineData;
            System.IO.StreamReader file = new System.IO.StreamReader(SelteTia.SelteTia.GetMobileDataFolder() + "/" + JobName + "/" + JobName + ".JFL");
            while ((sLineData = file.ReadLine()) != null)
            {
                if (SelteTia.SelteTia.ExtractJSONfield("_FOID",sLineData) == sSelectedRecordFoid)
                {
                    sSelectedRecordData = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLineData);
                }
            }
            file.Close();
            file.Dispose();
            PT3D sInitialPointENZ = SelteTia.SelteTia.WKTtoPT(sSelectedRecordData);

            UKCoordSys opOSSolution = new UKCoordSys();
            string sHem = SelteTia.SelteTia.GetConfigSetting("HEMCODE");
            opOSSolution.SetCoordSystem(SelteTia.SelteTia.GetConfigSetting("PROJECTION"), SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");
            opOSSolution.ENZToLatLngAlt(sInitialPointENZ.x, sInitialPointENZ.y, sInitialPointENZ.z, out dToLat, out dToLong,out dAlt, sHem);
            opOSSolution.ENZToLatLngAlt(SelteTia.SelteTia.ToDouble(sCurrentEasting), SelteTia.SelteTia.ToDouble(sCurrentNorthing), SelteTia.SelteTia.ToDouble(sCurrentAlt), out dFromLat, out dFrotLong,out dFromAlt, sHem);

            // Invariant culture keeps a decimal point in the coordinates whatever the device
            // locale.
            var uri = Android.Net.Uri.Parse(String.Format(System.Globalization.CultureInfo.InvariantCulture, "http://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", dFromLat, dFrotLong, dToLat, dToLong));
            var intent = new Intent(Android.Content.Intent.ActionView, uri);
            intent.SetPackage("com.google.android.apps.maps");
            if (intent.ResolveActivity(this.PackageManager) != null)
            {
                // calling start activity, everytime you call google maps activity, you will get new navigation to your destination.
                this.StartActivity(intent);
            }
        }

        /// <summary>
        /// Updates the navigation instructions for the current GPS position
        /// </summary>
        /// <param name="dX"></param>
        /// <param name="dY"></param>
        /// <param name="dZ"></param>
        /// <param name="dBrgDegs"></param>
        public void SetGPS(double dX, double dY, double dZ, double dBrgDegs)
        {
            string currentJob = this.GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
            string fullpath = SelteTia.SelteTia.GetMobileDataFolder() + "/" + currentJob + "/" + currentJob + ".JFL";
            string lastSelectedFeature = _sSelectedRecord;
            // The selection is re-read from the renderer on every reading, so a new tap changes
            // the target.
            _sSelectedRecord = this._jobRender.getSelectedFeature(false);

            // The GPS bearing in degrees becomes radians; a zero bearing leaves the last heading
            // in place.
            if (dBrgDegs > 0)
            {
                _LastBrg = SelteTia.KMTMaths.asRads(dBrgDegs);
            }
            
            // The job file is searched only when there is no geometry yet or the selection has
            // changed.
            if (_sNavGeom == "" || lastSelectedFeature != _sSelectedRecord)
            {
                _sNavGeom = FindFeatureValueByFieldSearch(_sSelectedRecord, "_FOID", "_GEOM");
            }

            // The point is re-parsed only when the geometry text differs from the current point.
            if (_NavigatePoint == null || _sNavGeom != _NavigatePoint.AsWKT())
            {
                this._NavigatePoint = SelteTia.SelteTia.WKTtoPT(_sNavGeom);
            }
            if (_iNavigateMode == NAV_MODES.FEATURE && this._NavigatePoint != null)
            {
                CalcNavigateToPointInstructions(dX, dY, dZ);
            }
            else if (_iNavigateMode == NAV_MODES.BOT_ONLY || _iNavigateMode == NAV_MODES.BOT_FOG || _iNavigateMode == NAV_MODES.BOT_2FOG || _iNavigateMode == NAV_MODES.BOG_GREEN||_iNavigateMode == NAV_MODES.BOT_QUAD)//GOLF
            {
                CalcNavigateToGolfInstructions(dX, dY, dZ);
            }
        }
        private string FindFeatureValueByFieldSearch(string sValueToCompare, string sTagToCompare, string sTagReturnValue)
        {
            // Scans the whole job file. The last record whose sTagToCompare equals the value
            // supplies the result, or an empty string if none matches.
            string returnValue = "";
            //Search in the JFL file to find the requested tag for the matching field
            string sLineData;

            System.IO.StreamReader file = new System.IO.StreamReader(this.CurrentJob());

            while ((sLineData = file.ReadLine()) != null)
            {
                if (SelteTia.SelteTia.ExtractJSONfield(sTagToCompare, sLineData) == sValueToCompare)
                {
                    returnValue = SelteTia.SelteTia.ExtractJSONfield(sTagReturnValue, sLineData);
                }
            }
            file.Close();
            file.Dispose();
            return returnValue;
        }

        public void SetNavigationPoint(PT3D pt, int iNavMode)
        {
            // Targets a single point: it turns the panel on and clears the golf targets.
            _iNavigateMode = iNavMode;
            _NavigateFeature = null;
            _NavigatePoint = pt;
            _bUpdateNavigationWindow = true;
            
        }

        private void CalcNavigateToPointInstructions(double dX, double dY, double dz)
        {
            // With no forced mode, a target more than 5 units away shows the arrow and one 5 or
            // less away shows the bullseye. The forced modes pick one regardless of distance.
            double dBrgToNavPoint = SelteTia.KMTMaths.GetBearing(dX, dY, _NavigatePoint.x, _NavigatePoint.y);
            double dDistToNavpoint = GetNavDist(dX, dY, dz, _NavigatePoint.x, _NavigatePoint.y, _NavigatePoint.z);

            _dCourseTol = 5;
            // Force navigation mode
            if (_iForcedNavMode == 0)
            {
                if (dDistToNavpoint > _dCourseTol)
                {
                    ArrowLogic(dBrgToNavPoint, dDistToNavpoint);
                }
                else 
                {
                    BullsEyeLogic(dX, dY);
                }
            }
            else if (_iForcedNavMode ==1)
            {
                ArrowLogic(dBrgToNavPoint, dDistToNavpoint);
            }
            else if(_iForcedNavMode==2)
            {
                BullsEyeLogic(dX, dY);
            }
        }

        private void ArrowLogic(double dBrgToNavPoint,double dDistToNavpoint)        
        {
            // Relative bearing: the bearing to the target minus the heading. With a target bearing
            // of π/2 and a heading of π/3 it is π/6, which RotateArrow turns clockwise on screen
            // because screen Y grows downward.
            _dArrowBrg = dBrgToNavPoint - _LastBrg;
            _myNavigateInfo.bShowArrow = true;
            _sDistanceLabel = BestDistanceDescription(dDistToNavpoint) + " to go";
        }

        private void BullsEyeLogic(double dX, double dY)
        {
            // The heading is frozen on the first bullseye update after an arrow, so the view stays
            // steady while the user turns. deltaY holds the easting difference and detaX the
            // northing difference, both user minus target, and they are rotated by that heading.
            _myNavigateInfo.bShowArrow = false;
            if (_dBullsEyeOrientation == -1)
            {
                _dBullsEyeOrientation = _LastBrg;
            }
            
            double sinT = Math.Sin(_dBullsEyeOrientation);
            double cosT = Math.Cos(_dBullsEyeOrientation);
            double detaX;
            double deltaY;
            deltaY = dX - _NavigatePoint.x;
            detaX = dY - _NavigatePoint.y;

            _myNavigateInfo.dptRotatedDeltas.y = deltaY * sinT + detaX * cosT;
            _myNavigateInfo.dptRotatedDeltas.x = deltaY * cosT - detaX * sinT;

            _sDistanceLabel = TargetInsructions(_myNavigateInfo.dptRotatedDeltas.x, _myNavigateInfo.dptRotatedDeltas.y);
        }

        private string TargetInsructions(double x, double y) //x is left right y is forward back
        {
            // Because the deltas are user minus target, y above zero reads Back and x at or above
            // zero reads Left. Each axis is in tolerance when under NAVACC, and leaving tolerance
            // on either axis resets the tone flag. With NAVACC 0.1, x = -0.05 and y = 0.3 give
            // "30cm Back / 5cm Right", with only left-right in tolerance.
            bool isLeft = x < 0;
            bool isForward = y > 0;
            string ans = "";
            string fb = "";

            double dTargetNavAcc = SelteTia.SelteTia.ToDouble(_sTargetNavAcc);

            if (!isForward)
            {
                fb = "Forward";
            }
            else
            {
                fb = "Back";
            }

            ans = BestDistanceDescription(Math.Abs(y)) + " " + fb;

            if (!isLeft)
            {
                fb = "Left";
            }
            else
            {
                fb = "Right";

            }

            if (Math.Abs(y) < dTargetNavAcc) { _bForwardBackInTol = true; }
            else { _bForwardBackInTol = false; _bNotifyAudioTol = false; }

            if (Math.Abs(x) < dTargetNavAcc) { _bLeftRightInTol = true; }
            else { _bLeftRightInTol = false; _bNotifyAudioTol = false; }

            ans = ans + " / " + BestDistanceDescription(Math.Abs(x)) + " " + fb;

            return ans;
        }

        /// <summary>
        /// Uses 3D distance when _b3dNav is set and plan distance otherwise.
        /// </summary>
        private double GetNavDist(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dDist = 0;
            if (_b3dNav == true)
            {
                dDist = SelteTia.KMTMaths.GetDist3d(x1, y1, z1, x2, y2, z2);
            }
            else
            {
                dDist = SelteTia.KMTMaths.GetDist(x1, y1, x2, y2);
            }
            return dDist;
        }

        private string BestDistanceDescription(double r)
        {
            // Chooses units by size: 7200 gives 7Km, 1500 gives 1.5Km, 120 gives 120m, 3.27 gives
            // 3.3m and 0.42 gives 42cm.
            if (r > 5000)
            {
                return (r / 1000).ToString("0") + "Km";
            }
            if (r > 1000)
            {
                return (r / 1000).ToString("0.0") + "Km";
            }
            if (r > 50)
            {
                return (r).ToString("0") + "m";
            }
            if (r > 1)
            {
                return (r).ToString("0.0") + "m";
            }
            return (r * 100).ToString("0") + "cm";

        }

        #region in use
        /// <summary>
        /// Paints the navigation panel in a 250dp square at the top left. The background and
        /// bullseye arrows appear only for modes at or below NAV_MODES.POINT, and the arrow
        /// whenever bShowArrow is set. A multi-line label is written line by line with a
        /// translucent box sized to it; a single-line label sits at the bottom of the square; an
        /// empty label shows No Fix.
        /// </summary>
        private void picNav_Paint(Bitmap bmp)
        {
            float fRectWidth = SelteTia.SelteTia.dpToPx(250, this);
            float fRectHeight = SelteTia.SelteTia.dpToPx(250, this);
            Canvas c = new Canvas(bmp);
            int cx = (int)fRectWidth / 2;
            int cy = (int)fRectHeight / 2;

            if (_iNavigateMode <= NAV_MODES.POINT)
            {
                DrawBackGroundSqaure(c, fRectWidth, fRectHeight);
            }

            if (_myNavigateInfo.bShowArrow)
            {
                DrawArrow(c, fRectHeight, cx, cy);
            }
            else if (_iNavigateMode <= NAV_MODES.POINT)
            {
                DrawBullsEyeArrows(c, fRectWidth, fRectHeight);
            }
            Paint textStyle = paint(Paint.Style.FillAndStroke, SelteTia.SelteTia.dpToPx(19, this),Android.Graphics.Color.Black);

            if (_sDistanceLabel != "")
            {
                float iLeftMargin = SelteTia.SelteTia.dpToPx(10, this);
                float iTopMargin = SelteTia.SelteTia.dpToPx(50, this);
                if (_sDistanceLabel.Contains("\n"))
                {
                    foreach (string sa in _sDistanceLabel.Split(new string[] { "\n" },StringSplitOptions.None))
                    {
                        c.DrawText(sa, iLeftMargin, fRectHeight / 5 + iTopMargin, textStyle);
                        iTopMargin += (textStyle.Descent() - textStyle.Ascent());

                    }

                    Paint whitePen = paint(Paint.Style.Fill,SelteTia.SelteTia.dpToPx(15, this), Android.Graphics.Color.Argb(125, 255, 255,255));
                     
                    fRectWidth = c.Width * 0.3f;
                    fRectHeight = iTopMargin + _mapRender.ResolutionIndependeantWidth(10);
                    c.DrawRect(0, 0, fRectWidth, fRectHeight, whitePen);
                }
                else
                {
                    c.DrawText(_sDistanceLabel, _mapRender.ResolutionIndependeantWidth(10), fRectHeight - _mapRender.ResolutionIndependeantWidth(10), textStyle);
                }
            }
            else
            {
                c.DrawText("No Fix", _mapRender.ResolutionIndependeantWidth(30), fRectHeight - _mapRender.ResolutionIndependeantWidth(10), textStyle);

            }

        }

        private Paint paint(Android.Graphics.Paint.Style fillstyle, int textSize, Android.Graphics.Color color)
        {
            Paint paint = new Paint();
            paint.SetStyle(fillstyle);
            paint.Color = color;
            paint.TextSize = textSize;
            return paint;

        }

        /// <summary>
        /// Lights arrows from the bullseye label. Each part between slashes must read
        /// "&lt;distance&gt; &lt;direction&gt;", and the direction sets a flag. An axis in
        /// tolerance lights both of its arrows, and when both axes are in tolerance and TRACKAUDIO
        /// is Enabled, a tone plays once. Each of the four 80dp images is drawn opaque when the
        /// flag paired with it is set and faint otherwise, and is then recycled.
        /// </summary>
        private void DrawBullsEyeArrows(Android.Graphics.Canvas e, float fRectWidth, float fRectHeight)
        {

            float iLeft = 0;
            float iTop = 0;
            bool bshouldDrawLeft = false;
            bool bshouldDrawRight = false;
            bool bshouldDrawUp = false;
            bool bshouldDrawDown = false;

            foreach (string s in _sDistanceLabel.Split('/'))
            {
                string[] ss = s.Trim().Split(' ');
                string distStr = ss[0];
                string dirStr = ss[1];
                switch (dirStr)
                {
                    case "Right":
                        bshouldDrawRight = true;
                        break;
                    case "Left":
                        bshouldDrawLeft = true;
                        break;
                    case "Forward":
                        bshouldDrawUp = true;
                        break;
                    case "Back":
                        bshouldDrawDown = true;
                        break;
                }

            }

            if (_bLeftRightInTol) { bshouldDrawLeft = true; bshouldDrawRight = true; }
            if (_bForwardBackInTol) { bshouldDrawUp = true; bshouldDrawDown = true; }
            if (_bLeftRightInTol && _bForwardBackInTol && _bNotifyAudioTol == false && SelteTia.SelteTia.GetConfigSetting("TRACKAUDIO") == "Enabled")
            {
                // The player releases itself when the tone ends.
                Android.Media.MediaPlayer notifyTone = Android.Media.MediaPlayer.Create(this, Resource.Raw.AlertSlow);
                notifyTone.Completion += (s, a) => notifyTone.Release();
                notifyTone.Start();
                _bNotifyAudioTol = true;
            }
            
            Paint greyUnselectedPen = paint(Paint.Style.Fill,0 ,Android.Graphics.Color.Argb(30, 255, 255, 255));
            Paint greySelectedPen = paint(Paint.Style.Fill,0, Android.Graphics.Color.Argb(255, 255, 255, 255));

            Android.Graphics.Bitmap decodedImageArrow = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ArrowLeft);
            Android.Graphics.Bitmap scaledBitmap_Arrow = Android.Graphics.Bitmap.CreateScaledBitmap(decodedImageArrow, SelteTia.SelteTia.dpToPx(80, this), SelteTia.SelteTia.dpToPx(80, this), false);
            iLeft = 0;
            iTop = (fRectHeight - scaledBitmap_Arrow.Height) / 2f;
            e.DrawBitmap(scaledBitmap_Arrow, iLeft, iTop, bshouldDrawRight ? greySelectedPen : greyUnselectedPen);
            RecycleBitmaps(ref decodedImageArrow, ref scaledBitmap_Arrow);

            Android.Graphics.Bitmap decodedImageArrow_Right = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ArrowRight);
            Android.Graphics.Bitmap scaledImageArrow_Right = Android.Graphics.Bitmap.CreateScaledBitmap(decodedImageArrow_Right, SelteTia.SelteTia.dpToPx(80, this), SelteTia.SelteTia.dpToPx(80, this), false);
            iLeft = fRectWidth - scaledImageArrow_Right.Height;
            iTop = (fRectHeight - scaledImageArrow_Right.Height) / 2f;
            e.DrawBitmap(scaledImageArrow_Right, iLeft, iTop, bshouldDrawLeft ? greySelectedPen : greyUnselectedPen);
            RecycleBitmaps(ref decodedImageArrow_Right, ref scaledImageArrow_Right);

            Android.Graphics.Bitmap decodedImage_ForBack = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ArrowForward);
            Android.Graphics.Bitmap scaledImage_ForBack = Android.Graphics.Bitmap.CreateScaledBitmap(decodedImage_ForBack, SelteTia.SelteTia.dpToPx(80, this), SelteTia.SelteTia.dpToPx(80, this), false);
            iLeft = (fRectWidth - scaledImage_ForBack.Width) / 2f;
            iTop = 0;
            e.DrawBitmap(scaledImage_ForBack, iLeft, iTop, bshouldDrawDown ? greySelectedPen : greyUnselectedPen);
            RecycleBitmaps(ref decodedImage_ForBack, ref scaledImage_ForBack);

            Android.Graphics.Bitmap decodedImageArrowBack = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ArrowBack);
            Android.Graphics.Bitmap scaledImage_ArrowBack = Android.Graphics.Bitmap.CreateScaledBitmap(decodedImageArrowBack, SelteTia.SelteTia.dpToPx(80, this), SelteTia.SelteTia.dpToPx(80, this), false);
            iLeft = (fRectWidth - scaledImage_ArrowBack.Width) / 2f;
            iTop = fRectHeight - scaledImage_ArrowBack.Height - SelteTia.SelteTia.dpToPx(30, this);
            e.DrawBitmap(scaledImage_ArrowBack, iLeft, iTop, bshouldDrawUp ? greySelectedPen : greyUnselectedPen);
            RecycleBitmaps(ref decodedImageArrowBack, ref scaledImage_ArrowBack);
        }
            
        /// <summary>
        /// Frees the native memory of both bitmaps and nulls the caller's references.
        /// </summary>
        private void RecycleBitmaps(ref Android.Graphics.Bitmap decoded, ref Android.Graphics.Bitmap scaled)
        {
            if (decoded != null)
            {
                decoded.Recycle();
                decoded = null;
            }

            if (scaled != null)
            {
                scaled.Recycle();
                scaled = null;
            }
        }

        private void DrawBackGroundSqaure(Android.Graphics.Canvas e, float fRectWidth, float fRectHeight)
        {
            Paint painter = new Paint();
            painter.SetStyle(Paint.Style.Fill);
            painter.SetARGB(125, 255, 255, 255);
            //X Y W H
            e.DrawRect(0, 0, fRectWidth, fRectHeight, painter);
        }

        /// <summary>
        /// Builds a seven-point arrow around the origin with its tip at (0, -size), where size is a
        /// quarter of the panel height; a 500-pixel panel gives a size of 125 and a shaft
        /// half-width of 31. The arrow is rotated, moved to the panel centre, filled and outlined.
        /// Setting the bullseye heading to -1 makes the next bullseye capture a fresh heading.
        /// </summary>
        private void DrawArrow(Android.Graphics.Canvas e, float fRectHeight, int cx, int cy)
        {
            int arrowSize = (int)fRectHeight >> 2;
            int arrowSizeP4 = arrowSize >> 2;
            System.Drawing.Point[] aryPointList = new System.Drawing.Point[7]{new System.Drawing.Point(-arrowSizeP4, arrowSize),
                                                        new System.Drawing.Point(-arrowSizeP4, -(arrowSize >> 2)),
                                                        new System.Drawing.Point(-(arrowSizeP4 * 3), -(arrowSize >> 2)),
                                                        new System.Drawing.Point(0, -arrowSize),
                                                        new System.Drawing.Point((arrowSizeP4 * 3), -(arrowSize >> 2)),
                                                        new System.Drawing.Point(arrowSizeP4, -(arrowSize >> 2)),
                                                        new System.Drawing.Point(arrowSizeP4, arrowSize)};

            RotateArrow(ref aryPointList, _dArrowBrg); //Rotate relative to centre point
            for (int k = 0; k <= aryPointList.Length - 1; k++)
            {
                aryPointList[k].X += cx;
                aryPointList[k].Y += cy;
            }

            Paint greenPen = new Paint();
            greenPen.Color = Android.Graphics.Color.Blue;
            greenPen.SetStyle(Paint.Style.Stroke);
            greenPen.StrokeWidth = 1;
            map.MapRender.CanvasFillPolly(e, aryPointList, Android.Graphics.Color.Rgb(255, 80, 0), true, 1.0f);
            map.MapRender.CanvasFillPolly(e, aryPointList, Android.Graphics.Color.Black, false, 1);
            _dBullsEyeOrientation = -1;
        }
        #endregion

        /// <summary>
        /// Draws a panel over the bottom 30% of the map showing the chainage and offset of the GPS
        /// position along the first feature in the job; a negative offset reads left. With decimal
        /// chainage, a start plus measured chainage of 1234.6 shows 1+234.6 and an offset of -2.37
        /// shows 2.4 m left; otherwise they show 1+235 and 2 m left.
        /// </summary>
        private void chainage_Paint(Bitmap bmp)
        {     
            Canvas c = new Canvas(bmp);
            float fwidth = c.Width;
            float fheight = c.Height * 0.7f;
            double dChainage = 0;
            double dDeduct = 0;
            string sDirection = "";
            List<kmtFeature> _currentNodes = _jobRender.KMTFeatures();

            PT3D dPolyPt = new PT3D(_GPSX, _GPSY, _GPSZ);
            Paint myPen = new Paint();
            myPen.SetStyle(Paint.Style.Fill);
            myPen.Color = Android.Graphics.Color.Argb(220, 255, 255, 255);
            //X Y W H
            c.DrawRect(0, fheight, fwidth, c.Height, myPen);

            myPen.Color = Android.Graphics.Color.Argb(125, 0, 0, 0);
            myPen.SetStyle(Paint.Style.Stroke);
            //X Y W H
            c.DrawRect(0, fheight, fwidth, c.Height, myPen);


            // Draw lines
            myPen.Color = Android.Graphics.Color.Argb(255, 0, 0, 0);
            c.DrawLine(0, fheight * 1.2f, fwidth, fheight * 1.2f, myPen);
            c.DrawLine(fwidth * 0.3f, fheight, fwidth * 0.3f, c.Height, myPen);

            Paint textStyle = new Paint();
            textStyle.SetARGB(255, 0, 0, 0);
            textStyle.SetStyle(Android.Graphics.Paint.Style.Fill);
            textStyle.TextSize = _mapRender.ResolutionIndependeantWidth(25);
            textStyle.StrokeWidth = _mapRender.ResolutionIndependeantWidth(1);

            
            c.DrawText("chn", fwidth * 0.06f, fheight * 1.125f, textStyle);
            c.DrawText("offset", fwidth * 0.06f, fheight * 1.325f, textStyle);

            KMTMaths.CalcChainageDownLine(_currentNodes[0].nodeList, dPolyPt, ref dChainage, ref dDeduct);

            if (dDeduct < 0)
            {
                sDirection = "left";
                dDeduct = Math.Abs(dDeduct);
            }
            else
            {
                sDirection = "right";
            }

            textStyle.TextSize = _mapRender.ResolutionIndependeantWidth(35);

            // dChainage = chn, dDeduct = offset
            string sChnMask = "";
            string sOfMask = "";
            if (SelteTia.SelteTia.ToDouble(SelteTia.SelteTia.GetConfigSetting("TARGETACC")) < 2 && SelteTia.SelteTia.ToDouble(SelteTia.SelteTia.GetConfigSetting("TARGETACC")) != 0)
            {
                sChnMask = string.Format("{0:#+###.###}", _dStartChainage + dChainage);
                sOfMask = "0.0";
            }
            else
            {
                sChnMask = string.Format("{0:#+###}", _dStartChainage + dChainage);
                sOfMask = "0";
            }
            c.DrawText(sChnMask + " m", fwidth * 0.4f, fheight * 1.125f, textStyle);
            c.DrawText(dDeduct.ToString(sOfMask) + " m " + sDirection, fwidth * 0.4f, fheight * 1.325f, textStyle);

        }

        private void DrawFilledCircle(Android.Graphics.Canvas g, Android.Graphics.Color c, System.Drawing.Point pixPt, int iDiamater)
        {
            Paint BP = new Paint();
            BP.Color = Android.Graphics.Color.Black;
            BP.SetStyle(Paint.Style.Stroke);
            BP.StrokeWidth = 1;
            g.DrawCircle(pixPt.X - (iDiamater >> 1), pixPt.Y - (iDiamater >> 1), 10, BP);
        }

        //rotate the icon
        public void RotateArrow(ref System.Drawing.Point[] nList, double brg)
        {
            double sinT = 0;
            double cosT = 0;
            int k = 0;
            System.Drawing.Point np;

            sinT = Math.Sin(brg); //rotation matrix
            cosT = Math.Cos(brg);

            for (k = 0; k <= nList.Length - 1; k++)
            {
                np = nList[k];
                // np is a copy of the point (a struct), so the new Y uses the original X. The
                // results are truncated to integers.
                nList[k].X = (int)(np.X * cosT - np.Y * sinT);
                nList[k].Y = (int)(np.Y * cosT + np.X * sinT);
            }

        }
#endregion

        #region JFL / Job Cache File Write Out 
        // Record and store golf navigation instructions
        private void SaveNavInstruction()
        {
            // With navigation off, all instruction files are removed from the job cache.
            if (_iNavigateMode == NAV_MODES.NONE)
            {
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/NavInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/BotInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogRInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/BogInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/EdgeInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogCInstruction.TXT");
                SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogLInstruction.TXT");
            }
            else
            {
                string sDispStr = _sDistanceLabel;
                // Point and feature navigation save the whole label.
                if (_iNavigateMode == NAV_MODES.POINT || _iNavigateMode == NAV_MODES.FEATURE)
                {
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/NavInstruction.TXT", sDispStr);
                }
                else if (_iNavigateMode == NAV_MODES.BOT_ONLY || _iNavigateMode == NAV_MODES.BOT_FOG || _iNavigateMode == NAV_MODES.BOT_2FOG)
                {
                    // Golf labels become comma lists with the tags removed: "BoT:\nA\nFoG:\nB"
                    // becomes ",A,,B". The tags leave empty fields that alternate with the values,
                    // and getCSVField is asked for fields 1, 3 and 5 (and 7 for quad).
                    sDispStr = sDispStr.Replace("\n", ",").Replace("FoG:", "").Replace("FoG-L:", "").Replace("BoT:", "").Replace("FoG-R:", "");
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/BotInstruction.TXT", SelteTia.SelteTia.getCSVField(1, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogInstruction.TXT", SelteTia.SelteTia.getCSVField(3, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogRInstruction.TXT", SelteTia.SelteTia.getCSVField(5, sDispStr, ","));
                }
                else if (_iNavigateMode == NAV_MODES.BOG_GREEN)
                {
                    sDispStr = sDispStr.Replace("\n", ",").Replace("FoG:", "").Replace("BoG:", "").Replace("Edge:", "");
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogInstruction.TXT", SelteTia.SelteTia.getCSVField(1, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/BogInstruction.TXT", SelteTia.SelteTia.getCSVField(3, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/EdgeInstruction.TXT", SelteTia.SelteTia.getCSVField(5, sDispStr, ","));
                }
                // Quadpoint integration
                else if (_iNavigateMode == NAV_MODES.BOT_QUAD)
                {
                    sDispStr = sDispStr.Replace("\n", ",").Replace("BoT:", "").Replace("FC:", "").Replace("FL:", "").Replace("FR:", "");
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/BotInstruction.TXT", SelteTia.SelteTia.getCSVField(1, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogCInstruction.TXT", SelteTia.SelteTia.getCSVField(3, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogLInstruction.TXT", SelteTia.SelteTia.getCSVField(5, sDispStr, ","));
                    SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/FogRInstruction.TXT", SelteTia.SelteTia.getCSVField(7, sDispStr, ","));
                }
            }

        }

        /// <summary>
        /// When navigation is on, saves NavMode, the selection and the target point as JSON pairs
        /// to NavSession.TXT in the job cache. It also saves the tile sync switch as MapsOn when
        /// that feature is configured.
        /// </summary>
        private void SaveCurrentNavigationSession()
        {
            if (_iNavigateMode != NAV_MODES.NONE)
            {

                string sTempSelectedFeature = _sSelectedRecord;
                string sNavigationSession = SelteTia.SelteTia.MKJsonPair("NavMode", _iNavigateMode.ToString());
                sNavigationSession += "," + SelteTia.SelteTia.MKJsonPair("SelectedFeature", sTempSelectedFeature);
                if (_NavigatePoint != null)
                {
                    sNavigationSession += "," + SelteTia.SelteTia.MKJsonPair("WKT", _NavigatePoint.AsWKT());
                }
                
                SelteTia.SelteTia.WriteCompleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/NavSession.TXT", sNavigationSession);

            }
            if (_bDynamicWMS)
            {
                _prefs.Edit().PutBoolean("MapsOn", _bDynamicWMSEnabled).Commit();
            }
        }

        /// <summary>
        /// Reads the saved session once and then deletes it. Feature navigation restores the
        /// selection (from the current feature if known, otherwise by looking up the class for the
        /// saved FOID), finds the target geometry, selects it with zero tolerance, previews it and
        /// redraws. Golf modes rerun their setup from the current job.
        /// </summary>
        private void ResumeNavigationSession()
        {
            string sNaviagtionSession = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/NavSession.TXT";
            if (File.Exists(sNaviagtionSession))
            {
                string sSessionData = File.ReadAllText(sNaviagtionSession);
                string sTempRecord = SelteTia.SelteTia.ExtractJSONfield("SelectedFeature", sSessionData);
                int iNavMode = SelteTia.SelteTia.ToInt(SelteTia.SelteTia.ExtractJSONfield("NavMode", sSessionData));
                string sWKT = SelteTia.SelteTia.ExtractJSONfield("WKT", sSessionData);
                
                string sNavMapFieldValue = "";
                if (iNavMode != NAV_MODES.NONE)
                {
                    List<PT3D> TempPath = new List<PT3D>();
                    if (iNavMode == NAV_MODES.FEATURE)
                    {
                        _NavigatePoint = null;
                        _iNavigateMode = iNavMode;
                        _bUpdateNavigationWindow = true;
                        if(_SelectedFeature == null)
                        {
                            _sSelectedRecord = sTempRecord;
                            sNavMapFieldValue = FindFeatureValueByFieldSearch(_sSelectedRecord, "_FOID", "_CLASS");
                        }
                        else
                        {
                            _sSelectedRecord = _SelectedFeature.sFoid;
                            sNavMapFieldValue = _SelectedFeature.sClass;
                        }
                        _jobRender.setSelectedFeature(sNavMapFieldValue, sTempRecord);
                        _sNavGeom = FindFeatureValueByFieldSearch(_sSelectedRecord, "_FOID", "_GEOM");
                        PT3D navTarget = SelteTia.SelteTia.WKTtoPT(_sNavGeom);
                        try
                        {
                            _jobRender.SnapToFeature(ref navTarget.x, ref navTarget.y,_bDuplicateRecord, 0);
                            DisplaySelectedRecordPreview();
                        }
                        catch { }
                        MapZoom(1);

                    }
                    
                    else if (iNavMode == NAV_MODES.BOT_ONLY || iNavMode == NAV_MODES.BOT_FOG || iNavMode == NAV_MODES.BOT_2FOG || iNavMode == NAV_MODES.BOG_GREEN)//GOLF
                    {
                        AdvancedNavigationSetup(0, iNavMode);
                    }
                    else if(iNavMode == NAV_MODES.BOT_QUAD)
                    {
                        AdvancedNavigationSetup(0, iNavMode);
                    }

                }
                SelteTia.SelteTia.DeleteFile(sNaviagtionSession);
            }
        }
        #endregion
        // Error handling
        protected void ConfirmBackGroundSelection(string sMessage)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetNegativeButton("Okay", (c, d) =>
            {

            });
            alert.SetTitle(sMessage);
            RunOnUiThread(() =>
            {
                alert.Show();
            });
        }

        private void Bluetooth_Connector_AddNodeEvent(object sender, SolvaLin.Droid.Class.AddNodeArgs e)
        {
            // Line modes take the shot as a new node at height 0; other modes take it as the
            // chosen point. Either way the map redraws.
            PT3D dNode = e._node;
            // linear recording from a bluetooth device
            if(_iMapType==3 || _iMapType==2)
            {
                _jobRender.AddNewLineNode(1, dNode.x, dNode.y, 0);
            }
            else
            {
                StoreNewPosition(dNode.x, dNode.y, 0);
            }
            SetImgToBitMap();
        }

        /// <summary>
        /// Searches the background vector overlays for a feature at X,Y: each group folder under
        /// the map folder, then the .GRP files in each subfolder, only for groups that are turned
        /// on. A hit opens a dialog listing its attributes one per line. OK selects the attributes,
        /// and Add Inspection also opens a form named from the file (Gully becomes Inspection, or
        /// FIXEDINSPECPTIONFEATURE is used), optionally saving the snapped geometry for a child
        /// form. A subfolder with no .GRP ends the search of that group. It returns false on every
        /// path.
        /// </summary>
        private bool SnapToAnyBackgroundFeature(double X, double Y, bool bSelectSnapedAttributes)
        {
            foreach (String path in Directory.GetDirectories(SelteTia.SelteTia.GetOSFolder()))
            {
                foreach (String subPath in Directory.GetDirectories(path))
                {
                    Toast.MakeText(this, "Looking for GRP:" + subPath, ToastLength.Short);
                    string[] fileD = Directory.GetFiles(subPath, "*.GRP");
                    foreach (string sGRP in fileD)
                    {
                        int iLineNum = 0;
                        
                        if ((SelteTia.SelteTia.IsOverlayTurnedOn(System.IO.Path.GetFileNameWithoutExtension(path))) && (_mapRender.SnaptoSpecificVectorOverlay(sGRP, X, Y, ref iLineNum, false)))
                        {
                            string sAttributes = _mapRender.GetVectorAttributes(sGRP, iLineNum, false);//Get attributes before modify by 
                            string sSnappedGeom = _mapRender._snappedNodeGeom;
                            _mapRender._snappedNodeGeom = "";

                            AlertDialog.Builder alert = new AlertDialog.Builder(this);
                            
                            alert.SetTitle("Overlay: " + System.IO.Path.GetFileNameWithoutExtension(sGRP));
                            
                            alert.SetMessage("Feature:"+iLineNum+System.Environment.NewLine+sAttributes.Replace(",", System.Environment.NewLine));
                            alert.SetPositiveButton("OK", (c, d) =>
                            {
                                if (bSelectSnapedAttributes && sAttributes != "")
                                {
                                    _mapRender.GetVectorAttributes(sGRP, iLineNum, true);
                                }
                            });
                            alert.SetNegativeButton("Cancel", (c, d) => { });
                            alert.SetNeutralButton("Add Inspection", (c, d) =>
                            {
                                if (bSelectSnapedAttributes && sAttributes != "")
                                {
                                    _mapRender.GetVectorAttributes(sGRP, iLineNum, true);
                                    string sInspectionForm = System.IO.Path.GetFileNameWithoutExtension(sGRP);
                                    sInspectionForm = sInspectionForm.Replace("Gully", "Inspection");
                                    string FIXEDINSPECPTIONFEATURE = SelteTia.SelteTia.GetConfigSetting("FIXEDINSPECPTIONFEATURE");
                                    if(FIXEDINSPECPTIONFEATURE != "")
                                    {
                                        sInspectionForm = FIXEDINSPECPTIONFEATURE;
                                    }
                                    string sFormSelected = SelteTia.SelteTia.GetFormsFolder() + "/" + sInspectionForm + ".JSN";
                                    if (File.Exists(sFormSelected))
                                    {
                                        if (SelteTia.SelteTia.GetConfigSetting("CHILDGEOMDUP") == "Yes")
                                        {
                                            ISharedPreferencesEditor SaveGeom = this.GetSharedPreferences("GEOM.preferences", FileCreationMode.Private).Edit();
                                            SaveGeom.PutString("ChildForm", "BackgroundMap");
                                            SaveGeom.PutString("GEOM", sSnappedGeom);
                                            SaveGeom.Commit();
                                        }
                                        Record(sInspectionForm);
                                    }
                                    else
                                    {
                                        AlertShow(sFormSelected + "does not exist");
                                    }
                                }
                            });
                            RunOnUiThread(() =>
                            {
                                alert.Show();
                            });
                        }
                    }
                    if (fileD.Count() == 0) { break; }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the preview text of a record from the preview tags of its form
        /// </summary>
        /// <param name="sClassbName"></param>
        /// <param name="sFormLine"></param>
        public string RealTimePreviewData(string sClassbName,string sFormLine)
        {
            // Reads the first line of the class's form, takes its Preview field as a comma list of
            // tags, and joins each tag's value from the record, each followed by a space. A
            // Preview of AssetID,XSP gives something like "A1 LE ". A missing form gives an empty
            // string.
            string sFormSelected = SelteTia.SelteTia.GetFormsFolder() + "/" + sClassbName + ".JSN";
            if (!File.Exists(sFormSelected))
            {
                return "";
            }
            else
            {
                string sPreview = "";
                //read the form file for the desired class
                string sLineData;
                System.IO.StreamReader file = new System.IO.StreamReader(sFormSelected);
                sLineData = file.ReadLine();
                string[] sPreviewTags = SelteTia.SelteTia.ExtractJSONfield("Preview", sLineData).Split(',');
                file.Close();

                foreach (string s in sPreviewTags)
                {
                    sPreview += SelteTia.SelteTia.ExtractJSONfield(s, sFormLine); //pull the Answers from the form
                    sPreview += " ";
                }
                return sPreview;
            }
        }
    }
}
