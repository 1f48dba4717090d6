using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Graphics.Drawables;

using SelteTia;

using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Text.Method;
using Android.Net;

using Android.Locations;
using Android.Gestures;

using map;

namespace SolvaLin.Droid
{
    [Activity(Label = "",  Theme = "@style/NoActionBarTheme")]

    public class MapController : Activity, View.IOnTouchListener,   ISharedPreferencesOnSharedPreferenceChangeListener
    {
        /// <summary>
        /// Base rendering of background layers plus job features at the current centre and scale,
        /// sized to mapView. Only MapZoom redraws it, so markers painted later on _TempBmp never
        /// have to be erased from it.
        /// </summary>
        private Bitmap _bmp;
        private ImageView mapView;
        /// <summary>
        /// Bitmap that is actually shown. It is rebuilt from _bmp plus the markers on each
        /// SetImgToBitMap call. While dragging it holds a shifted copy of _bmp.
        /// </summary>
        private Bitmap _TempBmp;
        /// <summary>
        /// Created lazily in OnWindowFocusChanged and null before then. MapZoom and SetImgToBitMap
        /// both draw through it.
        /// </summary>
        private map.MapRender.clsVectorRender _mapRender = null;
        /// <summary>
        /// Built in OnWindowFocusChanged from the current job file. It holds the job features, the
        /// selected feature and the node list of the line being drawn.
        /// </summary>
        private JobRender _jobRender = null;
        private List<Point> _kerbPoints = new List<Point>();
        private List<PT3D> dLinePoints = new List<PT3D>();
        /// <summary>
        /// Stroke paint that is rebuilt on every drag move event.
        /// </summary>
        private Paint p;

        private ImageButton bCentreLocation;

        /// <summary>
        /// Map centre in map units: _dMapX is the easting, _dMapY the northing.
        /// </summary>
        private double _dMapY = 0;
        private double _dMapX = 0;
        /// <summary>
        /// Map units per screen pixel, as p2m multiplies pixel offsets by it. A smaller value means
        /// more zoomed in: halving 0.125 to 0.0625 doubles the detail.
        /// </summary>
        private double _dMapScale = 0;

        /// <summary>
        /// Turns true once the finger moves more than 100 px on either axis after touching down,
        /// and back to false on release.
        /// </summary>
        private bool _bDragging = false;
        /// <summary>
        /// While true, SetImgToBitMap re-centres on the GPS fix whenever it leaves the screen.
        /// Dragging clears it, and the centre button sets it.
        /// </summary>
        private bool _bCentreOnGPS = false;
        /// <summary>
        /// Request for the next GPS update to add a line node. AddNextGpsPoint clears it again
        /// unless auto recording is on.
        /// </summary>
        private bool _bNextGpsPosition = false;

        /// <summary>
        /// Last GPS easting and northing read from Location.preferences. Zero is treated as no fix
        /// in CentreCurrentLocation and SetImgToBitMap.
        /// </summary>
        private double _GPSX = 0;
        private double _GPSY = 0;
        private double _GPSZ = 0;

        /// <summary>
        /// Position picked in mode 1, set by a tap or by the save location button. A zero X means
        /// nothing is picked and no marker is drawn. SaveLocationGEOM returns it.
        /// </summary>
        private double _tempNewY = 0;
        private double _tempNewX = 0;
        private double _tempNewZ = 0;

        /// <summary>
        /// Screen mode from the "MapType" intent extra; the code handles values 0 to 3.
        /// </summary>
        private int _iMapType = 0;

        private string _sRasterGroup = string.Empty;
        private string _sVectorGroup = string.Empty;
        private string _sRasterGroup2 = string.Empty;

        /// <summary>
        /// Selection string from a successful tap-snap in mode 0. An empty value makes Delete
        /// Feature and Navigation show "No Feature Selected".
        /// </summary>
        private string _sSelectedRecord = string.Empty;
        /// <summary>
        /// Text drawn under the navigation arrow. While it is empty the arrow box shows "No Fix".
        /// </summary>
        private string _sDistanceLabel = string.Empty;

        /// <summary>
        /// Density preference (default 1) passed to both renderers.
        /// </summary>
        private float _fDen = 0;

        /// <summary>
        /// While true, AddNextGpsPoint leaves _bNextGpsPosition set, so every GPS update adds a
        /// node.
        /// </summary>
        private bool _bAutoLinear = false;

        /// <summary>
        /// Filled by LoadExistingMapLayers from MapManager.txt, one entry per line.
        /// </summary>
        private List<MapManagerOverlay> _lMapManagerOverlayData = new List<MapManagerOverlay>();

        /// <summary>
        /// Navigation arrow switch. When set, each GPS update calls SetGPS and each redraw calls
        /// picNav_Paint.
        /// </summary>
        private bool _bUpDateNavigationArrow = false;

        private const int DRAWLINEVIEW = 1;
        private const int DEFAULTVIEW = 0;

        /// <summary>
        /// Angle, in radians, by which the arrow is rotated from screen-up: the bearing to the
        /// target minus _LastBrg.
        /// </summary>
        private double _dArrowBrg;
        /// <summary>
        /// Last positive GPS heading, converted to radians in SetGPS.
        /// </summary>
        private double _LastBrg;

        /// <summary>
        /// Geometry of the selected feature, parsed from the job file on each SetGPS call.
        /// </summary>
        private PT3D _NavigatePoint;
        /// <summary>
        /// SetGPS computes steering only when this is 1.
        /// </summary>
        private int _iNavigateMode = 1;
        private List<PT3D> _NavigateFeature = new List<PT3D>();

        private int _iNextGPSMode = 0;

        /// <summary>
        /// WKT geometry from the "ExistingGEOM" extra. When not empty, it is loaded into the job
        /// renderer's node list so an existing line can be extended.
        /// </summary>
        private String _sExisitingGeom = String.Empty;

        /// <summary>
        /// Chooses 3D or 2D distance in GetNavDist.
        /// </summary>
        private bool _b3dNav = false;

        private double _dCourseTol = 5.0; // +/ - 5m radius

        /// <summary>
        /// When true, CalcNavigateToPointInstructions widens the tolerance beyond 5 m and leaves
        /// the distance label unchanged.
        /// </summary>
        private bool _FixedOrient = false;
        private double _dBullsEyeOrientation = -1.0; // -1 denotes not set
        /// <summary>
        /// Feature name and FOID from the intent. SuspendLinearFeature uses the name for the .SUS
        /// file name and writes the FOID into that file.
        /// </summary>
        private String _sFeatureName = String.Empty;
        private String _SFOID = String.Empty;

        /// <summary>
        /// When set, the next tap in mode 0 also searches every background .GRP layer. A hit clears
        /// it.
        /// </summary>
        private bool _bSelectFromBackground = false;

        /// <summary>
        /// Screen position of the last Down event; every drag offset and the tap position threshold
        /// are measured from it.
        /// </summary>
        float xDown, yDown;
        /// <summary>
        /// Reads the intent extras, chooses the layout, restores or sets the map centre and wires
        /// the buttons. Nothing is drawn here because the view has no size yet; the first render
        /// happens in OnWindowFocusChanged.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                // If the extras are missing, the exception is logged and the fields keep their
                // defaults, so the screen opens in mode 0.
                _iMapType = Intent.Extras.GetInt("MapType");

                _sExisitingGeom = Intent.Extras.GetString("ExistingGEOM", String.Empty);
                _sFeatureName = Intent.Extras.GetString("FeatureName", String.Empty);
                _SFOID = Intent.Extras.GetString("FOID", String.Empty);
                SelteTia.SelteTia.WriteToDebug("Pulling through Intent Data");
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Pulling intent data: " + ex.Message);
            }
            SelteTia.SelteTia.WriteToDebug("Setting Map View");


            // Modes 2 and 3 share the line toolbar; the button wiring below must match the layout
            // chosen here.
            switch (_iMapType)
            {
                case 0:
                    SetContentView(Resource.Layout.MapPenAndRecordToolbar);
                    break;
                case 1:
                    SetContentView(Resource.Layout.MapLocationToolbar);
                    break;
                case 2:
                case 3:
                    SetContentView(Resource.Layout.MapLineToolbar);
                    break;
            }
            



            try
            {
                mapView = FindViewById<ImageView>(Resource.Id.picMap);
            
                // GoToRecord centres on the record's Easting and Northing in GEOM.preferences
                // instead of the last saved view, turns GPS following off and leaves the scale at
                // 0.
                bool bGotoRecord = Intent.Extras.GetBoolean("GoToRecord");
                
                var prefsRTK = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
                var prefsGEOM = GetSharedPreferences("GEOM.preferences", FileCreationMode.Private);
                SelteTia.SelteTia.WriteToDebug("Calling shared preferences and mapimage");
                if (bGotoRecord)
                {
                    _bCentreOnGPS = false;
                    
                    _dMapX = SelteTia.SelteTia.ToDouble(prefsGEOM.GetString("Easting", string.Empty));
                    _dMapY = SelteTia.SelteTia.ToDouble(prefsGEOM.GetString("Northing", string.Empty));
                    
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
            // A zero scale would put every pixel on the map centre in p2m, so 0.125 units per
            // pixel is used when nothing set a scale, as on the GoToRecord path.
            if (_dMapScale == 0)
            {
                _dMapScale = 0.125;// 1/8 zoom scale
            }

            ImageButton zoomIN_Button = FindViewById<ImageButton>(Resource.Id.btnZoomIn);
            zoomIN_Button.Click += delegate {
                // The argument multiplies _dMapScale, so 0.5 zooms in (0.125 becomes 0.0625) and
                // 2.0 below zooms out.
                MapZoom(0.5);
            };

            ImageButton zoomOUT_Button = FindViewById<ImageButton>(Resource.Id.btnZoomOut);
            zoomOUT_Button.Click += delegate {
                MapZoom(2.0);
            };

            try
            {
                SelteTia.SelteTia.WriteToDebug("Setting buttom handlers");
                // Each mode wires only its own toolbar's buttons. In modes 2 and 3 the
                // btnSaveLocation id arms the next GPS node and btnLocationSave returns the line,
                // while in mode 1 the same ids store the GPS fix and return the point.
                switch (_iMapType)
                {
                    case 0:
                        ImageButton btn_record = FindViewById<ImageButton>(Resource.Id.btnRecord);
                        btn_record.Click += delegate {
                            Record();
                        };
                        ImageButton btn_penEdit = FindViewById<ImageButton>(Resource.Id.btnEdit);
                        btn_penEdit.Click += delegate {
                            PenEdit();
                        };
                        ImageButton btn_cancelRecordEdit = FindViewById<ImageButton>(Resource.Id.btnCancelRecord);
                        btn_cancelRecordEdit.Click += delegate {
                            // Cancel starts MainController again after closing instead of
                            // returning a result to the caller.
                            Finish();
                            this.StartActivity(typeof(MainController));
                        };
                        ImageButton btn_mapManager = FindViewById<ImageButton>(Resource.Id.btnMapManager);
                        btn_mapManager.Click += delegate
                        {
                            this.StartActivity(typeof(MapManager));
                        };


                        break;
                       
                    case 1:
                        ImageButton btn_cancelLocationPen = FindViewById<ImageButton>(Resource.Id.btnExitLocationPen);
                        btn_cancelLocationPen.Click += delegate {
                            CancelLocationPen();
                        };
                        ImageButton btn_savelocation = FindViewById<ImageButton>(Resource.Id.btnSaveLocation);
                        btn_savelocation.Click += delegate {
                            // Stores the current GPS fix as the picked position and redraws,
                            // without returning it. SaveLocationGEOM returns it later.
                            StoreNewPosition(_GPSX, _GPSY,_GPSZ);
                        };
                        ImageButton btn_savelocationGEOM = FindViewById<ImageButton>(Resource.Id.btnLocationSave);
                        btn_savelocationGEOM.Click += delegate {
                            SaveLocationGEOM();
                        };
                        break;
                       
                    case 2:
                    case 3:
                        ImageButton btn_saveLineDrawable = FindViewById<ImageButton>(Resource.Id.btnLocationSave);
                        btn_saveLineDrawable.Click += delegate
                        {
                            SaveLineDrawable(_iMapType, false);
                        };

                        ImageButton showPopupMenu = FindViewById<ImageButton>(Resource.Id.btnGPSNext);
                        // Only attaches a click handler; the method contains no await, so the
                        // returned task has already completed.
                        LineartoolsHandler(showPopupMenu);

                        ImageButton removeLineButton = FindViewById<ImageButton>(Resource.Id.btnRemPoint);
                        removeLineButton.Click += delegate {
                            RemoveLastLine();
                        };

                        ImageButton btn_gpsNext = FindViewById<ImageButton>(Resource.Id.btnSaveLocation);
                        btn_gpsNext.Click += delegate
                        {
                            // One-shot request: the next GPS update that reaches LoadPreferences
                            // adds its position as a node.
                            _bNextGpsPosition = true;
                        };


                        break;
                        
                }
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Failed setting button handlers " + ex.Message);
            }

            bCentreLocation = FindViewById<ImageButton>(Resource.Id.btnGPSCenter);
            // Turns following on, updates the icon, re-centres and redraws on the fix (or warns
            // when there is no fix), then saves the view.
            bCentreLocation.Click += delegate {
                _bCentreOnGPS = true;
                SetIconImage();
                CentreCurrentLocation();
                StoreNewMapCentre();
            };
            ImageButton popupMenu_Button = FindViewById<ImageButton>(Resource.Id.btnMapTools);
            toolsHandler(popupMenu_Button);

            try
            {
                SelteTia.SelteTia.WriteToDebug("Setting on touch listner");
                mapView.SetOnTouchListener(this);

            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Setting on touch listener: "+ex.Message);
            }   
            // Brings the icon in line with the follow flag restored from preferences.
            SetIconImage();
        }

        /// <summary>
        /// Green icon while following GPS, plain icon otherwise.
        /// </summary>
        protected void SetIconImage()
        {
            try
            {
                SelteTia.SelteTia.WriteToDebug("Setting Icon images for centre on gps");
                if (_bCentreOnGPS)
                {
                    bCentreLocation.SetImageResource(SolvaLin.Droid.Resource.Drawable.iconCentreGpsGreen);
                }
                else
                {
                    bCentreLocation.SetImageResource(SolvaLin.Droid.Resource.Drawable.iconCentreGps);
                }
              
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Faled Setting Icon Images for centre on Gps: " + ex.Message);
            }
           
        }

        /// <summary>
        /// Single-finger state machine. Down records the start, Move slides the existing render
        /// once past the drag threshold, and Up either commits the pan and re-renders or treats the
        /// touch as a tap for the current mode. Returning true keeps Move and Up events coming for
        /// this gesture.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    this.xDown = e.GetX();
                    this.yDown = e.GetY();
                    
                     Console.WriteLine("FIRST TOUCH DOWN !!!!!!!");
                    break;

                case MotionEventActions.Move:
                    if(!_bDragging)
                    {
                        float dXX = e.GetX() - this.xDown;
                        float dYY = e.GetY() - this.yDown;

                        // The threshold applies per axis: a move of 60 px across and 120 px down
                        // starts a drag, while 60 by 80 still counts as a tap when released.
                        if (Math.Abs(dXX) > 100 || Math.Abs(dYY) > 100)
                            _bDragging = true;

                        // _TempBmp may not exist yet if nothing has been composed, so it is
                        // created at view size before the drag draws into it.
                        if (_TempBmp == null)
                            _TempBmp = Bitmap.CreateBitmap(mapView.Width, mapView.Height, Bitmap.Config.Argb8888);
                    }

                    if (_bDragging)
                    {
                        // Any drag stops GPS following, otherwise the next fix would pull the view
                        // back.
                        _bCentreOnGPS = false;
                        Canvas canvas = new Canvas(_TempBmp);
                        Android.Graphics.Rect src = new Android.Graphics.Rect(0, 0, _bmp.Width, _bmp.Height);
                        int ixx = Convert.ToInt32(e.GetX() - xDown);
                        int iyy = Convert.ToInt32(e.GetY() - yDown);
                        
                        p = new Android.Graphics.Paint();
                        p.SetARGB(255, 255, 255, 0);
                        p.SetStyle(Android.Graphics.Paint.Style.Stroke);
                        p.StrokeWidth = 1f;
              

                        // The whole _bmp is drawn shifted by the finger offset. The strip it
                        // leaves uncovered stays white from the erase, and nothing is re-rendered
                        // until release.
                        Android.Graphics.Rect dst = new Android.Graphics.Rect(ixx, iyy, _TempBmp.Width + ixx, _TempBmp.Height + iyy);

                        _TempBmp.EraseColor(Android.Graphics.Color.White);
                        canvas.DrawBitmap(_bmp, src, dst, p);

                        mapView.SetImageBitmap(_TempBmp);
                        
                        dLinePoints.Clear();
                        _kerbPoints.Clear();
                    }

                    
                    break;
                case MotionEventActions.Up:
                    float dX = e.GetX() - this.xDown;
                    float dY = e.GetY() - this.yDown;
                    if (_bDragging)
                    {
                        _bDragging = false;
                        // The drag offset moves the centre the opposite way. At scale 0.125,
                        // dragging 100 px right moves the centre 12.5 units west, and dragging 100
                        // px down raises the northing by 12.5 because screen y grows downward.
                        _dMapX -= PixToM(dX);
                        _dMapY += PixToM(dY);

                        // A factor of 1.0 re-renders at the new centre without changing the scale.
                        MapZoom(1.0);
                        StoreNewMapCentre();
                        SetIconImage();
                    }
                    else
                    {
                        Point pt = new Point(Convert.ToInt32(e.GetX()), Convert.ToInt32(e.GetY()));
                       
                        switch (_iMapType)
                        {
                            case 0:
                                // Mode 0: the tap is converted to map units. Background layers are
                                // searched first when requested, then SnapToFeature may move the
                                // point onto a job feature through its ref arguments.
                                PT3D ptSnap = p2m(pt);
                                if (_bSelectFromBackground)
                                {
                                    SnapToAnyBackgroundFeature(ptSnap.x, ptSnap.y, true);
                                }
                                    
                                bool bSnapped =  _jobRender.SnapToFeature(ref ptSnap.x, ref ptSnap.y);
                                if (bSnapped)
                                {
                                    // The snapped selection is kept for Delete Feature and
                                    // Navigation, and the map is redrawn so the renderer can show
                                    // it.
                                    _sSelectedRecord = _jobRender.getSelectedFeature(true);
                                    MapZoom(1);
                                    Toast.MakeText(this, _jobRender.getSelectedFeature(true), ToastLength.Long).Show();
                                }

                                break;
                            case 1:
                                PT3D pt2 = p2m(pt);
                                // Mode 1 stores the tapped position with height 0.
                                StoreNewPosition(pt2.x, pt2.y, 0);

                                break;
                            case 2:
                            case 3:
                                PT3D pt3 = p2m(pt);
                               
                                // Modes 2 and 3 append the tapped point with the same first
                                // argument used for GPS-driven nodes, then redraw only the
                                // overlays.
                                _jobRender.AddNewLineNode(1, pt3.x, pt3.y);
                                SetImgToBitMap();

                               
                                break;
                        }
                    }

                    break;
                // Second-pointer events are only logged; there is no pinch zoom.
                case MotionEventActions.PointerDown:
             
                    Console.WriteLine(e.RawX + " " + e.RawY);
                    break;
                case MotionEventActions.Pointer2Down:
                    Console.WriteLine(e.RawX + " " + e.RawY);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Simple titled alert with an Ok button. RunOnUiThread lets callers on other threads show
        /// it.
        /// </summary>
        protected void AlertShow(string title)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetNegativeButton("Ok", (c, e) =>
            {
            });
            alert.SetTitle(title);
            RunOnUiThread(() => alert.Show());
        }

        /// <summary>
        /// Saves the view to Location.preferences so RestoreOldMapCentre can reopen it. These keys
        /// are not "GPSTime", so the writes do not make the change listener reload.
        /// </summary>
        protected void StoreNewMapCentre()
        {
            var shared = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            
            var prefEditor = shared.Edit();
            
            prefEditor.PutString("PreviousEasting", _dMapX.ToString());
            prefEditor.PutString("PreviousNorthing", _dMapY.ToString());
            prefEditor.PutString("PreviousZoom", _dMapScale.ToString());
            prefEditor.PutBoolean("CenterGPS", _bCentreOnGPS);
            
            prefEditor.Commit();
        }

        protected void RestoreOldMapCentre()
        {
            var shared = GetSharedPreferences("Location.preferences", FileCreationMode.Private);

            var prefEditor = shared.Edit();

            _dMapX = SelteTia.SelteTia.ToDouble(shared.GetString("PreviousEasting", string.Empty));
            _dMapY = SelteTia.SelteTia.ToDouble(shared.GetString("PreviousNorthing", string.Empty));
            _dMapScale = SelteTia.SelteTia.ToDouble(shared.GetString("PreviousZoom", string.Empty));
            _bCentreOnGPS = shared.GetBoolean("CenterGPS", true);
        }

        /// <summary>
        /// Only sets the picked-position marker and redraws; SaveLocationGEOM later returns it to
        /// the caller.
        /// </summary>
        protected void StoreNewPosition(double x, double y, double z)
        {
            _tempNewY = y;
            _tempNewX = x;
            _tempNewZ = z;

            SetImgToBitMap();
        }

        protected void CentreCurrentLocation()
        {
            // Either coordinate being zero counts as no fix here.
            if(_GPSX == 0 || _GPSY == 0)
            {
                AlertNoFix();
            }
            else
            {
                _dMapX = _GPSX;
                _dMapY = _GPSY;

                // Re-renders at the fix without changing the scale.
                MapZoom(1.0);
            }
           
        }

        protected void AlertNoFix()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetNegativeButton("Ok", (c, e) =>
            {
            });
            alert.SetTitle("Currently No GPS Fix");
            RunOnUiThread(() => alert.Show());
        }

        /// <summary>
        /// Registers for GPS updates each time the screen resumes.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            try
            {
                var prefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
                prefs.RegisterOnSharedPreferenceChangeListener(this);
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("Failed loading current location preferences: "+ex.Message);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GetSharedPreferences("Location.preferences", FileCreationMode.Private).UnregisterOnSharedPreferenceChangeListener(this);
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            Console.WriteLine("Preference Changed: " + key);
            // Only a change to "GPSTime" triggers a reload: the location writer puts it with each
            // fix, together with Easting and Northing.
            if (key == "GPSTime")
            {
                LoadPreferences();
            }
        }

        /// <summary>
        /// Reads the latest fix, updates navigation when the arrow is on, recomposes the screen,
        /// and then adds a GPS line node if one was requested. The navigation step comes before the
        /// redraw so the arrow painted in SetImgToBitMap uses the new bearing.
        /// </summary>
        private void LoadPreferences()
        {
            try
            {
                var shared = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            
                // Contains checks keep the previous fix when a key has not been written yet.
                if (shared.Contains("Easting"))
                    _GPSX = SelteTia.SelteTia.ToDouble(shared.GetString("Easting", string.Empty));

                if (shared.Contains("Northing"))
                    _GPSY = SelteTia.SelteTia.ToDouble(shared.GetString("Northing", string.Empty));

                if (_bUpDateNavigationArrow)
                {
                    // SetGPS also needs the level and the heading, which are read from the same
                    // preferences.
                    SetGPS(SelteTia.SelteTia.ToDouble(shared.GetString("Easting", string.Empty)), SelteTia.SelteTia.ToDouble(shared.GetString("Northing", string.Empty)), SelteTia.SelteTia.ToDouble(shared.GetString("Level", string.Empty)), SelteTia.SelteTia.ToDouble(shared.GetString("Bearing", string.Empty)));
                }
                    

                SetImgToBitMap();

                if (_bNextGpsPosition)
                {
                    // AddNextGpsPoint redraws once more after adding the node.
                    AddNextGpsPoint(_GPSX, _GPSY);
                }
                  
            }
            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("LoadPreferences Fail: " + ex);
            }

        }

        /// <summary>
        /// Screen pixel to map coordinates around the bitmap centre; y is negated because screen y
        /// grows downward. Example: bitmap 1080x1920, tap (640, 860), scale 0.125 gives x = centre
        /// + 100*0.125 = +12.5 and y = centre - (-100)*0.125 = +12.5. It needs _bmp to exist, so it
        /// only works after MapZoom has run.
        /// </summary>
        PT3D p2m(Point p)
        {
            PT3D pt = new PT3D(0, 0, 0);

            pt.x = _dMapX + Convert.ToDouble((p.X - (_bmp.Width / 2))) * _dMapScale;
            pt.y = _dMapY + -Convert.ToDouble((p.Y - (_bmp.Height / 2))) * _dMapScale;
            
            return pt;
        }

       /// <summary>
       /// Converts a pixel distance to map units with no centre offset, as used for drag offsets.
       /// </summary>
       protected double PixToM(float pix)
        {
            return (pix * _dMapScale);

        }

       /// <summary>
       /// Parses MapManager.txt as comma-separated lines: a heading then five boolean flags. A line
       /// with fewer than six fields, or a flag that is not a boolean string, throws, and nothing
       /// here catches it.
       /// </summary>
       protected void LoadExistingMapLayers()
       {
           String filePath = SelteTia.SelteTia.GetKMTFolder() + "/MapManager.txt";

           if (File.Exists(filePath))
           {
               string[] allLines = File.ReadAllLines(filePath);
               foreach (String _sLine in allLines)
               {
                   String[] lineValues = _sLine.Split(',');
                   String sMapPath = SelteTia.SelteTia.GetOSFolder();

                   _lMapManagerOverlayData.Add(new MapManagerOverlay
                                                        {
                                                            Heading = lineValues[0],
                                                            CheckOne = Convert.ToBoolean(lineValues[1]),
                                                            CheckTwo = Convert.ToBoolean(lineValues[2]),
                                                            CheckThree = Convert.ToBoolean(lineValues[3]),
                                                            CheckFour = Convert.ToBoolean(lineValues[4]),
                                                            CheckFive = Convert.ToBoolean(lineValues[5])

                                                        });
               }
           }
       }

       /// <summary>
       /// Full re-render. It multiplies the scale, makes sure _bmp matches the view, clears it,
       /// points the vector renderer at the new centre, draws the enabled MapManager.txt layers for
       /// the current zoom band, draws the job, and then composes the screen. It depends on
       /// OnWindowFocusChanged having created both renderers.
       /// </summary>
       protected void MapZoom(double Scale)
       {
           // A factor of 1.0 re-renders at the current scale, which is how pans and GPS
           // re-centring redraw.
           _dMapScale *= Scale;

           double reso = 0.5;

           int index = 0;
           string sLayerFile = SelteTia.SelteTia.GetKMTFolder() + "/MapManager.txt";
           try
           {
               if (_bmp != null)
               {
                   // A size change, for example after rotation, drops the old bitmap so a new one
                   // is made at the current view size.
                   if (_bmp.Width != mapView.Width || _bmp.Height != mapView.Height)
                   {
                       _bmp.Dispose();
                       _bmp = null;
                   }
               }

               if (_bmp == null)
               {
                   _bmp = Android.Graphics.Bitmap.CreateBitmap(mapView.Width, mapView.Height, Android.Graphics.Bitmap.Config.Argb8888);
               }
           }
           catch (Exception ex)
           {
               SelteTia.SelteTia.WriteToDebug("MapZoom: " + ex.Message);
           }

           _bmp.EraseColor(Android.Graphics.Color.White);

           // The renderer is given the target bitmap, centre and scale before any layer is drawn
           // onto it.
           _mapRender.intialiseMapCenter( _bmp,  _dMapX,  _dMapY,  _dMapScale);

           

           // Zoom band from units per pixel: below 0.5 gives 0, below 2 gives 1, below 8 gives 2,
           // below 32 gives 3, and anything else gives 4. The default 0.125 is band 0 and 3.0 is
           // band 2. Each line's column 5 - index is then read, so band 0 checks the fifth flag
           // and band 4 the first.
           if (_dMapScale < reso)
           {
               index = 0;
           }
           else if (_dMapScale < reso * 4.0)
           {
               index = 1;
           }
           else if (_dMapScale < reso * 4.0 * 4.0)
           {
               index = 2;
           }
           else if (_dMapScale < reso * 4.0 * 4.0 * 4.0)
           {
               index = 3;
           }
           else
               index = 4;

           if (File.Exists(sLayerFile))
           {
               // Reversing the lines means the first line of MapManager.txt is drawn last, over
               // the layers below it.
               List<String> myList = File.ReadAllLines(sLayerFile).ToList();
               myList.Reverse();
               foreach (String sLine in myList)
               {
                   // Errors are caught per line, so one bad layer is logged and the rest still
                   // draw.
                   try
                   {
                       String[] lineValues = sLine.Split(',');
                       // The comparison is an exact string match, so only "True" enables a layer.
                       if (lineValues[5 - index] == "True")
                       {
                           // Layer resolution: an Index.INX in the layer folder is drawn as
                           // raster. Otherwise each subfolder draws its first .GRP as vector, or
                           // its own Index.INX as raster when it has no .GRP.
                           String sLayerFolder = SelteTia.SelteTia.GetOSFolder() + "/" + lineValues[0];
                           var sRasta = sLayerFolder + "/Index.INX";
                           if (File.Exists(sRasta))
                           {
                               _mapRender.DrawRasterOverlay(_bmp, sRasta, _dMapX, _dMapY, _dMapScale, true);
                           }
                           else
                           {
                               string[] allfolders = Directory.GetDirectories(sLayerFolder);
                               foreach (String _sdirLayerFolder in allfolders)
                               {
                                   String grp = GetFirstGrpFile(_sdirLayerFolder);
                                   if (grp != string.Empty)
                                   {
                                       _mapRender.DrawVectorOverlay(_bmp, grp, _dMapX, _dMapY, _dMapScale, true);
                                   }
                                   else
                                   {
                                       sRasta = _sdirLayerFolder + "/Index.INX";
                                       if (File.Exists(sRasta))
                                       {
                                           _mapRender.DrawRasterOverlay(_bmp, sRasta, _dMapX, _dMapY, _dMapScale, true);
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
                   }
               }
           }

           // The job features and the screen refresh happen whether or not MapManager.txt exists.
           _jobRender.DrawJob(_bmp, _dMapX, _dMapY, _dMapScale);
           // Composes GPS and line overlays over the fresh render and shows it.
           SetImgToBitMap();
       }

       /// <summary>
       /// Returns the first .GRP path that Directory.GetFiles lists, or an empty string when there
       /// is none. Only that one file per folder is drawn.
       /// </summary>
       protected string GetFirstGrpFile(string sDir)
       {
           String[] allfiles = Directory.GetFiles(sDir, "*.GRP");
           if (allfiles.Length > 0)
           {
               return allfiles[0];
           }
           else
           {
               return string.Empty;
           }
       }

       /// <summary>
       /// A MasterMap-style overlay is addressed by its folder and any other overlay by its
       /// Index.INX file, both under the OS folder.
       /// </summary>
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
       /// Composes the shown image. It first re-centres on GPS when following and the fix is off
       /// screen (that MapZoom call composes once itself), then copies _bmp 1:1 into _TempBmp and
       /// draws the GPS marker, picked position, navigation arrow and new line nodes on top. Only
       /// markers change here, so position updates avoid a full layer render.
       /// </summary>
       protected void SetImgToBitMap()
       {
           try
           {
               if (_TempBmp == null)
                   _TempBmp = Bitmap.CreateBitmap(mapView.Width, mapView.Height, Bitmap.Config.Argb8888);

               // Both coordinates at zero mean no fix, so following is skipped.
               if (_GPSX == 0 && _GPSY == 0)
               {
               }
               else if (_mapRender != null)
               {
                   if (_bCentreOnGPS)
                   {
                       // Re-centring happens only once the fix leaves the visible area, not on
                       // every update.
                       if (!_mapRender.IsCoordOnScreen(_GPSX, _GPSY))
                       {
                           _dMapX = _GPSX;
                           _dMapY = _GPSY;

                           MapZoom(1.0);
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
           try{
               Canvas canvas = new Canvas(_TempBmp);
               Android.Graphics.Rect src = new Android.Graphics.Rect(0, 0, _bmp.Width, _bmp.Height);
               Android.Graphics.Rect dst = new Android.Graphics.Rect(0, 0, _bmp.Width, _bmp.Height);
               Android.Graphics.Paint _paint = new Android.Graphics.Paint();
               _paint.SetARGB(255, 255, 255, 0);
               _paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
               _paint.StrokeWidth = 1f;

               _TempBmp.EraseColor(Android.Graphics.Color.White);
               canvas.DrawBitmap(_bmp, src, dst, _paint);

               // The GPS marker is drawn only once an easting is known.
               if (_GPSX != 0)
               {
                   _mapRender.DisplayCurrentPosition(_TempBmp, _GPSX, _GPSY);
               }

               if (_tempNewX != 0)
               {
                   _mapRender.DisplayRecordPosition(_TempBmp, _tempNewX, _tempNewY);
               }

               if (_bUpDateNavigationArrow)
               {
                   picNav_Paint(_TempBmp);
               }

               // New line nodes are drawn last so they sit above the other markers.
               _jobRender.DisplayNewLineNodes(_TempBmp);
               mapView.SetImageBitmap(_TempBmp);
           }
           catch (Exception ex)
           {
               SelteTia.SelteTia.WriteToDebug("---------------------------------------");
               SelteTia.SelteTia.WriteToDebug(DateTime.Now.ToString());
               SelteTia.SelteTia.WriteToDebug("SetImgToBitMap Fail: " + ex);
           }
       }

       /// <summary>
       /// Builds the job file path "&lt;mobile data folder&gt;/&lt;job&gt;/&lt;job&gt;.JFL" from
       /// CurrentJob in Job.preferences. GoogleMapsLocation and SetGPS build the same path
       /// themselves.
       /// </summary>
       protected string CurrentJob()
       {
           var shared = GetSharedPreferences("Job.preferences", FileCreationMode.Private);

           String sJob = shared.GetString("CurrentJob", string.Empty);

           return SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL";
       }

       /// <summary>
       /// Runs on every focus change, after layout, so mapView has a real size. It creates the
       /// renderers only the first time, but re-renders with MapZoom(1) each time.
       /// </summary>
       public override void OnWindowFocusChanged(bool hasFocus)
       {
           try
           {
               SelteTia.SelteTia.WriteToDebug("Finding Map Files");
               mapView = FindViewById<ImageView>(Resource.Id.picMap);
               if (_mapRender == null)
               {
                   // The density preference is read first, so both renderers get it.
                   var shared2 = GetSharedPreferences("DensityMetrics.preferences", FileCreationMode.Private);
                   _fDen = shared2.GetFloat("Density", 1);
                   _mapRender = new map.MapRender.clsVectorRender(_fDen);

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
               if (_jobRender == null)
               {
                   // The job renderer's node list is seeded with a call whose first argument is 0
                   // before any stored geometry is restored into it.
                   _jobRender = new JobRender(CurrentJob(), _fDen);
                   _jobRender.AddNewLineNode(0, 0, 0);

                   // An existing geometry passed in by the caller is restored so the line can be
                   // continued.
                   if (_sExisitingGeom != string.Empty)
                   {
                       
                       _jobRender.RestoreNodeList(_sExisitingGeom);
                   }
               }
           }
           catch (Exception ex)
           {
               SelteTia.SelteTia.WriteToDebug("Faled Receiving densitiy value or rendering current jobs: "+ ex.Message);
           }
           MapZoom(1);
           
       }

       /// <summary>
       /// Returns PenOrRecord 1 with bRecord set and closes the map.
       /// </summary>
       protected void Record()
       {
            var LocResult = new Intent();
            LocResult.PutExtra("bRecord", true);
            LocResult.PutExtra("PenOrRecord", 1);
            SetResult(Result.Ok, LocResult);
            Finish();
       }

        protected void PenEdit()
        {
            // The selection string is split on '/' into class and FOID, for example "Class1/17"
            // gives "Class1" and "17". An empty first part means no feature is selected and the
            // screen stays open. A non-empty string without '/' would make sArray[1] throw.
            string prsFOID = _jobRender.getSelectedFeature(true);
            string[] sArray = prsFOID.Split('/');

            if(sArray[0] == string.Empty) // need to know class
            {
                return;
            }

            var LocResult = new Intent();
            LocResult.PutExtra("bPenEdit", true);

            LocResult.PutExtra("Class", sArray[0]);
            LocResult.PutExtra("Foid", sArray[1]);

            LocResult.PutExtra("PenOrRecord", 2);
            SetResult(Result.Ok, LocResult);

            Finish();
        }

        /// <summary>
        /// Confirms before closing. "Yes" finishes without setting a result, so the caller receives
        /// Android's cancelled result.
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
                Finish();
            });
           
            alert.Show();
        }

        protected void SaveLocationGEOM()
        {
            // A picked position of 0,0 is treated as nothing picked.
            if (_tempNewX == 0 && _tempNewY == 0)
            {
                AlertDialog.Builder saveAlert = new AlertDialog.Builder(this);
                saveAlert.SetTitle("No location has been seleceted");
                saveAlert.SetNegativeButton("Okay", (c, e) =>
                {
                    saveAlert.Dispose();
                });
                saveAlert.Show();
            }
            else
            {
               
                var LocResult = new Intent();

                // Returns the picked point both as separate East and North values and as WKT in
                // "ReturnedGEOM".
                LocResult.PutExtra("East",_tempNewX);
                LocResult.PutExtra("North",_tempNewY);
                    var ptResult = new PT3D(_tempNewX, _tempNewY, _tempNewZ);

                LocResult.PutExtra("ReturnedGEOM", ptResult.AsWKT());
                SetResult(Result.Ok, LocResult);
                Finish();
            }
        }

        /// <summary>
        /// Returns the drawn line as WKT: mode 2 passes false and mode 3 passes true to
        /// GetNewLineNodesAsWkt, and any other mode returns an empty geometry. "Suspended" tells
        /// the caller whether the line is complete or paused.
        /// </summary>
        protected void SaveLineDrawable(int iMapType, bool bSuspend)
        {
            Intent LocResult = new Intent();
            string lineGeom = string.Empty;
            if (iMapType == 2)
            {
                lineGeom = _jobRender.GetNewLineNodesAsWkt(false);
            }
            else if(iMapType == 3)
            {
                lineGeom = _jobRender.GetNewLineNodesAsWkt(true);
            }

            LocResult.PutExtra("ReturnedGEOM", lineGeom);
            LocResult.PutExtra("Suspended", bSuspend);
            SetResult(Result.Ok, LocResult);
            Finish();
        }

        /// <summary>
        /// Drops the last node in the job renderer and redraws only the overlays.
        /// </summary>
        protected void RemoveLastLine()
        {
            _jobRender.RemoveLastLine();
            SetImgToBitMap();
        }

        protected void AddNextGpsPoint(double dNextPointX, double dNextPointY)
        {
            // The GPS easting and northing are passed straight in as the node coordinates.
            _jobRender.AddNewLineNode(1, dNextPointX, dNextPointY);
            SetImgToBitMap();

            // Without auto recording this is a one-shot: the next point needs another button
            // press.
            if(!_bAutoLinear)
            {
                _bNextGpsPosition = false;
            }
            
        }

        /// <summary>
        /// Each click builds a fresh popup from the menu resource, so renamed titles last only for
        /// that popup. Items are matched by their title text, so the titles in lineartoolsmenu must
        /// match these case labels exactly.
        /// </summary>
        public async Task LineartoolsHandler(ImageButton showPopupMenu)
        {
            showPopupMenu.Click += delegate
            {
                PopupMenu menu = new PopupMenu(this, showPopupMenu);
                menu.Inflate(SolvaLin.Droid.Resource.Menu.lineartoolsmenu);
                menu.MenuItemClick += (s1, arg1) =>
                {
                    switch(arg1.Item.TitleFormatted.ToString())
                    {
                        
                        case "Cancel":
                            CancelLocationPen();
                            break;
                        case "Auto Record: Start":
                            AutoLinearRecord(true);
                            
                            // Relabels the second menu item so this popup instance offers Pause.
                            menu.Menu.GetItem(1).SetTitle ("Auto Record: Pause");
                            
                            break;
                        case "Auto Record: Pause":
                            AutoLinearRecord(false);
                            // Blanks the second item's title and renames the clicked item to
                            // Start.
                            menu.Menu.GetItem(1).SetTitle (string.Empty);
                            
                            arg1.Item.SetTitle("Auto Record: Start");
                  
                            break;
                        case "Suspend Linear Feature":
                            SuspendLinearFeature();
                            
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

        /// <summary>
        /// Writes the feature's FOID to "&lt;FeatureName&gt;.SUS" in the temp folder, overwriting
        /// any earlier file, then returns the line with Suspended true and closes.
        /// </summary>
        protected void SuspendLinearFeature()
        {
            //Saving the last selected node for relocation based on attributes
            String modifiedFile = System.IO.Path.Combine(SelteTia.SelteTia.GetTempFolder(),_sFeatureName+".SUS");
            File.WriteAllText(modifiedFile, _SFOID);
          
            SaveLineDrawable(_iMapType, true);// saved the file and close the view 
        }

        /// <summary>
        /// Keeps both flags in step: starting arms the next GPS node and keeps it armed, and
        /// pausing disarms both.
        /// </summary>
        protected void AutoLinearRecord(bool bActive)
        {


            if (bActive)
            {
                _bAutoLinear = true;
                _bNextGpsPosition = true;
            }
            if(!bActive)
            {
                _bAutoLinear = false;
                _bNextGpsPosition = false;
            }
        }
      
        /// <summary>
        /// Builds the map tools popup on each click and dispatches by item title text, so the
        /// titles in menumaptools must match these case labels exactly.
        /// </summary>
        public async Task toolsHandler(ImageButton showPopupMenu)
        {
            showPopupMenu.Click += delegate
            {
                PopupMenu menu = new PopupMenu(this, showPopupMenu);
                menu.Inflate(SolvaLin.Droid.Resource.Menu.menumaptools);
                menu.MenuItemClick += (s1, arg1) =>
                {

                    switch (arg1.Item.TitleFormatted.ToString())
                    {
                        case "Sync Maps":
                            // Opens map sync at the current view centre.
                            Intent mapManager = new Intent(this, typeof(MapSyncController));
                            //Pass back the current map centre
                            mapManager.PutExtra("MapCenterX",_dMapX);
                            mapManager.PutExtra("MapCenterY", _dMapY);
                            this.StartActivity(mapManager);
                            break;
                        case "Delete Feature":
                            if (_sSelectedRecord == string.Empty)
                            {
                                AlertShow("No Feature Selected");
                                break;
                            }
                            else
                            {
                                Console.WriteLine(_sSelectedRecord);
                                // Deletes the selected feature from the current job file, then
                                // closes the map without setting a result.
                                SelteTia.SelteTia.DeleteFeature(CurrentJob(), _sSelectedRecord);
                                Finish();
                            }
                            break;
                        case "Navigation":
                            // A second Navigation click switches the arrow off. Otherwise a
                            // selected feature is needed before the user chooses between external
                            // directions and the on-screen arrow.
                            if (_bUpDateNavigationArrow)
                            {
                                _bUpDateNavigationArrow = false;
                            }
                            else if (_sSelectedRecord == string.Empty)
                            {
                                AlertShow("No Feature Selected");
                                break;
                            }
                            else
                            {
                                LocationAlert();
                            }

                   

                            break;

                        case "Select From Background":

                            // Toggles background selection. Only disabling shows a toast, and a
                            // successful background snap also clears the flag.
                            if (_bSelectFromBackground)
                            {
                                _bSelectFromBackground = false;
                                Toast.MakeText(this, "Background Selection Disabled", ToastLength.Short).Show();
                            }
                            else if (!_bSelectFromBackground)
                            {
                                _bSelectFromBackground = true;
                            }
                            
                   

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

        /// <summary>
        /// The negative button opens external directions and the positive button toggles the
        /// on-screen arrow. The arrow draws once the next GPS update has computed a bearing.
        /// </summary>
        protected void LocationAlert()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetNegativeButton("Google Maps", (c, e) =>
            {
                GoogleMapsLocation();
            
            });
            alert.SetPositiveButton("Navigational Arrow", (c, e) =>
            {
                if (_bUpDateNavigationArrow)
                {
                    _bUpDateNavigationArrow = false;
                }
                else if (!_bUpDateNavigationArrow)
                {
                    _bUpDateNavigationArrow = true;
                   
                }
            
            });
            alert.SetTitle("Do you wish to use Google Maps or Navigational Arrow?");
            RunOnUiThread(() => alert.Show());


        }

        /// <summary>
        /// Finds the selected feature's geometry in the job file; when several lines share the
        /// FOID, the last match wins. Both the feature and the current fix are converted to
        /// latitude and longitude, and a directions request is opened in the Google Maps app. If
        /// that app cannot handle the intent, nothing happens.
        /// </summary>
        protected void GoogleMapsLocation()
        {
            double latitude = 0;
            double longitude = 0;
            double altitude = 0;
            double sLatitude = 0;
            double sLongitude = 0;
            double sAltitude = 0;
            
            string sSelectedFoid = _jobRender.getSelectedFeature(false);
            string sGeom = String.Empty;

            var prefsRTK = GetSharedPreferences("Location.preferences",FileCreationMode.Private);

            string sCurEasting = prefsRTK.GetString("Easting",string.Empty);
            string sCurNorthing = prefsRTK.GetString("Northing",string.Empty);
            string sCurAlt = prefsRTK.GetString("Level",string.Empty);

            var shared = GetSharedPreferences("Job.preferences", FileCreationMode.Private);

            String sJob = shared.GetString("CurrentJob", string.Empty);

            string sFile = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL";

            string sLine;

            StreamReader fileGDB = new StreamReader(sFile);
            while ((sLine = fileGDB.ReadLine()) != null)
            {
                string sFoid = SelteTia.SelteTia.ExtractJSONfield("_FOID", sLine);
                if (sFoid == sSelectedFoid)
                {
                    sGeom = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLine);
                }
            }
            fileGDB.Close();

            PT3D outPt3 = SelteTia.SelteTia.WKTtoPT(sGeom);
            // Both points are converted with the same coordinate system object, set from the
            // PROJECTION setting and the OSTN02.TRN file in the resources folder.
            SelteTia.UKCoordSys coordSystem = new SelteTia.UKCoordSys();
            // Unknown or missing PROJECTION settings fall back to "UKOSTN".
            coordSystem.SetCoordSystem(SelteTia.SelteTia.GetConfigSetting("PROJECTION"), SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");

            coordSystem.ENZToLatLngAlt(outPt3.x, outPt3.y, outPt3.z, out latitude, out longitude, out altitude, SelteTia.SelteTia.GetConfigSetting("HEMCODE"));

            // ********get current position
            coordSystem.ENZToLatLngAlt(SelteTia.SelteTia.ToDouble(sCurEasting), SelteTia.SelteTia.ToDouble(sCurNorthing), SelteTia.SelteTia.ToDouble(sCurAlt), out sLatitude, out sLongitude, out sAltitude, SelteTia.SelteTia.GetConfigSetting("HEMCODE"));

            // InvariantCulture keeps dots as decimal separators in the coordinates whatever the
            // device locale is.
            Android.Net.Uri rts = Android.Net.Uri.Parse(String.Format(System.Globalization.CultureInfo.InvariantCulture, "http://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", sLatitude, sLongitude, latitude, longitude));
            Intent mapIntent = new Intent(Intent.ActionView, rts);
            mapIntent.SetPackage("com.google.android.apps.maps");
            // SetPackage limits the intent to that one app, so ResolveActivity is null when it is
            // absent and the request is dropped silently.
            if (mapIntent.ResolveActivity(this.PackageManager) != null)
            {
                StartActivity(mapIntent);
            }
        }

        /// <summary>
        /// Maps the PROJECTION setting to 1, 2 or 3. Any unknown or missing value gives 1, the same
        /// as "UKOSTN".
        /// </summary>
        protected int ProjectionValue()
        {
            string sProjection = SelteTia.SelteTia.GetConfigSetting("PROJECTION");
            int iProjection = 0;

            switch (sProjection)
            {
                case "UKOSTN":
                    iProjection = 1;
                    break;
                case "Ireland 1975":
                    iProjection = 2;
                    break;
                case "ITM":
                    iProjection = 3;
                    break;
                default:
                    iProjection = 1;
                    break;
            }

            return iProjection;
        }

        /// <summary>
        /// Called on each GPS update while the arrow is on. It updates the heading, re-reads the
        /// selected feature's geometry from the job file (the last matching line wins), and
        /// recomputes the arrow angle and distance label.
        /// </summary>
        public void SetGPS(double dX, double dY, double dZ, double dBrgDegs)
        {
            var shared = GetSharedPreferences("Job.preferences", FileCreationMode.Private);

            String sJob = shared.GetString("CurrentJob", string.Empty);

            string sFile = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL";

            string sLine;
            string FOID = _jobRender.getSelectedFeature(false);
            string geom = string.Empty;
            
            // A bearing of 0 or less leaves the previous heading in place, so a reading of exactly
            // 0 is ignored.
            if(dBrgDegs > 0)
            {
                // The heading is stored in radians because RotateArrow passes the arrow angle
                // straight to Math.Sin and Math.Cos.
                _LastBrg = KMTMaths.asRads(dBrgDegs);
            }

            StreamReader fileGDB = new StreamReader(sFile);
            while ((sLine = fileGDB.ReadLine()) != null)
            {
                string sFOID = SelteTia.SelteTia.ExtractJSONfield("_FOID", sLine);
                if (sFOID == FOID)
                {
                    geom = SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLine);
                }
            }
            fileGDB.Close();


            _NavigatePoint = SelteTia.SelteTia.WKTtoPT(geom);

            // Steering runs only in point mode and only when the geometry parsed to a point.
            if (_iNavigateMode == 1 & _NavigatePoint != null)
            {
                CalcNavigateToPointInstructions(dX, dY, dZ);
            }
        }

        private void CalcNavigateToPointInstructions(double dX, double dY, double dz)
        {
            // The 'N' Story
            //When you're calculating a North reference, it's ALWAYS (X2-X1) and then (Y2-Y1) in that order (if NOT in that order, it will be a South reference).

            //When you're calculating an East reference, it's ALWAYS (Y2-Y1) and then(X2 - X1) in that order (if NOT in that order, it will be a West reference).

            //NOTE: In an Azimuth calc, you ALWAYS use the Atan2 function (X2 - X1, Y2 - Y1) in that order. You must get this correct in the
            //Atan2 function. ALWAYS Atan2(X2 - X1, Y2 - Y1). 
            //If you don't, the Radians calculation will give you a(-) number and breaks the Sin/Cos function and ALL your formulas after that.
            //If you use Atan2(X2 - X1, Y2 - Y1), it returns a(+) radian result.

            //In other words, Use the 'N' First. OK?

            // alpha = Azimuth = Atan2(X2-X1, Y2-Y1); Azimuth is returned in RADIANS!

            //The remainder formulas are ALL THE SAME ('N' FIRST in the order specified in the Formulas).

            double dBearing = KMTMaths.GetBearing(dX, dY, _NavigatePoint.x, _NavigatePoint.y);
            
            // Straight-line distance, in 2D or 3D depending on _b3dNav.
            double dDist = GetNavDist(dX, dY, dz, _NavigatePoint.x, _NavigatePoint.y, _NavigatePoint.z);

            // The tolerance is reset to 5 m on every call before _FixedOrient may widen it.
            _dCourseTol = 5.0; // 5m range radius tolerance

            if(_FixedOrient)
            {
                //Check and see if you are closer than 5m from he inspection point. If not, enlarge the course tolerance..
                if(dDist>5)
                {
                     // With _FixedOrient and, for example, 120 m to go, the tolerance becomes 500
                     // m. The arrow then keeps its previous angle until the distance exceeds 500
                     // m.
                     _dCourseTol = 500.0; //500m range radius
                    _dBullsEyeOrientation = 0.0;
                }
            }

            if (dDist > _dCourseTol)
            {
                // Outside the tolerance the arrow points at the target relative to the current
                // heading. For example, target bearing 1.0 rad and heading 0.4 rad give an arrow
                // turned 0.6 rad clockwise from screen-up.
                _dArrowBrg = dBearing - _LastBrg;
            }
            else
            {
                //Finding out of the bearnearc and chordarc distances are within the course tolerance...
                //ChordArc = 2 * Circumference * (fdBearDiff / 360)

                if(_dBullsEyeOrientation == -1.0f)
                {
                    // The first call inside the tolerance after each paint takes the current
                    // heading as the reference; picNav_Paint resets it to -1 after drawing.
                    _dBullsEyeOrientation = _LastBrg;
                }
                double sBear = Math.Sin(_dBullsEyeOrientation);
                double cBear = Math.Cos(_dBullsEyeOrientation);

                double dNy = (dX - _NavigatePoint.x);
                double dNx = (dY - _NavigatePoint.y);


            }


            // The distance label is updated only when the orientation is not fixed.
            if (!_FixedOrient)
            {
                _sDistanceLabel = BestDistanceDescription(dDist) + " to go";
            }
              



        }

        private double GetNavDist(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dDist = 0;

            if (_b3dNav)
            {
                dDist = KMTMaths.GetDist3d(x1, y1, z1, x2, y2, z2);
            }
            else
            {
                dDist = KMTMaths.GetDist(x1, y1, x2, y2);
            }

            return dDist;
        }

       /// <summary>
       /// Formats a distance in metres with precision that drops as it grows: 7340 gives "7Km",
       /// 2340 gives "2.3Km", 120.4 gives "120m" and 12.34 gives "12.3m".
       /// </summary>
       private string BestDistanceDescription(double r)
        {
            if (r > 5000)
            {
                return (r/1000.0d).ToString("0") + "Km";
            }
            else if (r > 1000)
            {
                return  (r / 1000.0d).ToString("0.0") + "Km";
            }
            else if (r > 50.0)
            {
                return  r.ToString("0") + "m";
            }
            else
            {
                return  r.ToString("0.0") + "m";
            }
        }

       /// <summary>
       /// Paints the navigation box into the top-left quarter of the shown bitmap: a white
       /// rectangle, the rotated arrow centred at one eighth of the width and height, and the
       /// distance text near the box's bottom edge.
       /// </summary>
       private void picNav_Paint(Bitmap bmp)
        {

            Canvas canvas = new Canvas(bmp);

            // **** work out where we want the arrow

            int x;
            int w;
            x = (canvas.Width) / 8;

            int y;
            int h;
            y = (canvas.Height) / 8;

            bool bArrowMode = true;
            //true waypoint, false Kerb/tsa mode..
            bool bRunning = false;


            if (bRunning)
            {
                return;
            }

            bRunning = true;

            if (bArrowMode)
            {
                // store the last paint direction..
                Paint _whitePaint = new Paint();
                _whitePaint.SetStyle(Paint.Style.Fill);
                _whitePaint.Color = Android.Graphics.Color.White;

                float w2 = canvas.Width * 0.25f;

                // The white box covers a quarter of each dimension and hides whatever map lies
                // underneath.
                canvas.DrawRect(0.0f, 0.0f, canvas.Width * 0.25f, canvas.Height * 0.25f, _whitePaint);

                // ok, and paint the current 'arrow'

                int l = canvas.Height / 12;
                // Arrow size follows the canvas height: at 1920 px, l = 160 and lw = 40, giving a
                // shaft 80 px wide and a head 240 px wide.
                int lw = l / 4;


                // The seven points trace a pointing-up arrow around the origin: shaft bottom at
                // +l, head base at -l/4 and tip at -l, with screen y growing downward.
                System.Drawing.Point[] polyPts = new System.Drawing.Point[7];
                polyPts[0] = new System.Drawing.Point(-lw, l);
                polyPts[1] = new System.Drawing.Point(-lw, -(l / 4));
                polyPts[2] = new System.Drawing.Point(-(lw * 3), -(l / 4));
                polyPts[3] = new System.Drawing.Point(0, -(l));
                polyPts[4] = new System.Drawing.Point((lw * 3), -(l / 4));
                polyPts[5] = new System.Drawing.Point((lw), -(l / 4));
                polyPts[6] = new System.Drawing.Point((lw), l);

                // rotate..
                RotateArrow(ref polyPts, _dArrowBrg);

                // transpose..
                for (int i = 0; i <= polyPts.Length-1; i++)
                {
                    // Rotation happens around the origin first; only then is the arrow moved to
                    // the centre of the box.
                    polyPts[i].X = polyPts[i].X + x;
                    polyPts[i].Y = polyPts[i].Y + y;
                }

                Paint _paintArrowOutline = new Paint();
                _paintArrowOutline.Color = Android.Graphics.Color.Blue;
                _paintArrowOutline.SetStyle(Paint.Style.Stroke);
                _paintArrowOutline.StrokeWidth = 1f;

                // The arrow is filled in orange first, then outlined in black over the same
                // points.
                map.MapRender.CanvasFillPolly(canvas, polyPts, Android.Graphics.Color.Rgb(255, 80, 0), true, 1f);
                map.MapRender.CanvasFillPolly(canvas, polyPts, Android.Graphics.Color.Black, false, 1f);
                

                _whitePaint.Color = Android.Graphics.Color.Black;
                _whitePaint.TextSize = (canvas.Width / 25f);
                if (_sDistanceLabel != string.Empty)
                {
                    // canvas.Width / canvas.Width is 1, so the text starts 1 px from the left
                    // edge. Height / 4.1 puts the baseline just above the box's bottom edge at
                    // height / 4.
                    canvas.DrawText(_sDistanceLabel, canvas.Width / canvas.Width, canvas.Height / 4.1f, _whitePaint);
                }
                else
                    canvas.DrawText("No Fix", canvas.Width / canvas.Width, canvas.Height / 4.1f, _whitePaint);

                // Clearing the reference makes the next within-tolerance calculation take the
                // latest heading.
                _dBullsEyeOrientation = -1.0;//refresh the bullseye to a new orientation

            }
            else
            {
                System.Drawing.Point ptNodeDir;
                ptNodeDir = new System.Drawing.Point();
                double fdBearLast = 10.0;
                double fdBrgChange = 5.0;
                Paint _paintPenOutline = new Paint();
                _paintPenOutline.Color = Android.Graphics.Color.Black;
                _paintPenOutline.SetStyle(Paint.Style.Stroke);
                _paintPenOutline.StrokeWidth = 1f;

                DrawFilledCircle(canvas, _paintPenOutline.Color, new System.Drawing.Point(x, y), canvas.Width);

                DrawFilledCircle(canvas, Android.Graphics.Color.Green, ptNodeDir, canvas.Width / 10);
            }
            bRunning = false;


        }

       private void DrawFilledCircle(Canvas g, Android.Graphics.Color c, System.Drawing.Point pixPt, int iDiamater)
        {
            Paint p = new Paint();

            p.Color = Android.Graphics.Color.Black;

            p.SetStyle(Paint.Style.Stroke);

            p.StrokeWidth = 1f;

            g.DrawCircle(pixPt.X - iDiamater / 2, pixPt.Y - iDiamater / 2, 10, p);
        }

        /// <summary>
        /// Rotates each point about the origin by brg radians. With screen y pointing down, a
        /// positive angle turns clockwise: the tip (0, -l) at pi/2 becomes (l, 0), pointing right.
        /// pt keeps the original values because Point is a struct copy, so Y is computed from the
        /// old X, not the one just written. Results are truncated to int.
        /// </summary>
        public void RotateArrow(ref System.Drawing.Point[] nList, double brg)
        {
            double sBear = 0;
            double cBear = 0;
            int n;
            System.Drawing.Point pt;
            pt = new System.Drawing.Point();
            sBear = Math.Sin(brg);
            cBear = Math.Cos(brg);
            for (n = 0; n <= nList.Length-1; n++)
            {
                pt = nList[n];
                nList[n].X = (int)((pt.X * cBear) - (pt.Y * sBear));
                nList[n].Y = (int)((pt.Y * cBear) + (pt.X * sBear));

            }



        }

       /// <summary>
       /// Shows a message with a single Okay button; RunOnUiThread allows calls from other threads.
       /// </summary>
       protected void ConfirmBackGroundSelection(String sMessage)
       {
           AlertDialog.Builder alert = new AlertDialog.Builder(this);
           alert.SetNegativeButton("Okay", (c, e) =>
           {
               
           });
           alert.SetTitle(sMessage);
           RunOnUiThread(() => alert.Show());
       }

        /// <summary>
        /// Walks two levels of folders under the OS folder and tests each .GRP layer for a feature
        /// near the tapped map point. Each hit clears background selection and queues a dialog with
        /// the overlay name, line number and attributes shown one per line. It returns false in
        /// every case, so callers learn the outcome only from the dialogs.
        /// </summary>
        private bool SnapToAnyBackgroundFeature(double X, double Y, Boolean bSelectSnapedAttributes)
        {
            string[] sLayerFolders = System.IO.Directory.GetDirectories(SelteTia.SelteTia.GetOSFolder());
            foreach (String _layer in sLayerFolders)
            {
                string[] sDirs = System.IO.Directory.GetDirectories(_layer);

                foreach (String _sLayerFolder in sDirs)
                {
                    Toast.MakeText(this, "Looking for GRP:" + _sLayerFolder, ToastLength.Short);
                    string[] vectorGrp = System.IO.Directory.GetFiles(_sLayerFolder, "*.GRP");
                  
                    foreach (String sGRP in vectorGrp)
                    {
                        int iLineNum = 0;
                        // iLineNum is filled by the snap call and identifies the matched feature
                        // for the attribute lookup.
                        if (_mapRender.SnaptoSpecificVectorOverlay(sGRP,X, Y, ref iLineNum, false))
                        {
                            _bSelectFromBackground = false;
                            String sAttributes = _mapRender.GetVectorAttributes(sGRP, iLineNum,false);
                            AlertDialog.Builder alert = new AlertDialog.Builder(this);
                            alert.SetTitle("Overlay: "+System.IO.Path.GetFileNameWithoutExtension(sGRP));
                            alert.SetMessage("Feature:" + iLineNum + System.Environment.NewLine + sAttributes.Replace(",",System.Environment.NewLine));
                            alert.SetNegativeButton("Okay", (c, e) =>
                            {
                                // Okay asks the renderer to select the snapped attributes, but
                                // only when the caller requested it and there are attributes to
                                // select.
                                if(bSelectSnapedAttributes && (sAttributes != string.Empty))
                                _mapRender.GetVectorAttributes(sGRP, iLineNum, true);
                            });
                            alert.SetPositiveButton("Cancel", (c, e) =>
                            {
                                
                            });
                            RunOnUiThread(() => alert.Show());

                        }
                        
                    }
                    // A subfolder with no .GRP files ends the scan of its parent layer, so later
                    // subfolders of that layer are not searched.
                    if (vectorGrp.Count() == 0)
                        break;
                }
            }
        


            return false;
        }
	}
}
