/*
 * Loads MapManager.txt into one MapManagerOverlay per non-blank line and shows each layer with
 * five tick marks. Tapping a row opens a dialog of five checkboxes: Okay copies the ticks back
 * into the overlay, and Zoom to layer finds that layer's tile folder. Both the Save button and
 * Zoom to layer rewrite the whole file from _lOverlays and finish with the ZoomExtents extra.
 * _sZoomExtents stays empty unless Zoom to layer was pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Lists the map layers of MapManager.txt with their five zoom-level switches and saves them
    /// back. Asking to zoom to a layer returns the folder that holds its .GRP or .INX as ZoomExtents.
    /// </summary>
    [Activity(Label = "MapManager")]
    public class MapManager : Activity
    {
        List<MapManagerOverlay> _lOverlays = new List<MapManagerOverlay>();
        ListView _lstOverlays;
        string _sZoomExtents = "";

        string MapManagerFile { get { return SelteTia.SelteTia.GetKMTFolder() + "/MapManager.txt"; } }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.MapManager);
            if (File.Exists(MapManagerFile))
            {
                foreach (string sLine in File.ReadAllLines(MapManagerFile).Where(l => l.Trim() != ""))
                {
                    string[] s = sLine.Split(',');
                    // Each line needs at least six comma fields and the text True or False (any
                    // case) in fields 1 to 5, or this throws. A heading cannot contain a comma.
                    _lOverlays.Add(new MapManagerOverlay() { Heading = s[0], CheckOne = Convert.ToBoolean(s[1]), CheckTwo = Convert.ToBoolean(s[2]), CheckThree = Convert.ToBoolean(s[3]), CheckFour = Convert.ToBoolean(s[4]), CheckFive = Convert.ToBoolean(s[5]) });
                }
            }
            _lstOverlays = FindViewById<ListView>(Resource.Id.lstOverlays);
            ShowOverlays();
            // e.Position indexes _lOverlays directly, because ShowOverlays builds the adapter's
            // rows in the same order.
            _lstOverlays.ItemClick += (sender, e) => EditOverlay(_lOverlays[e.Position]);
            FindViewById<Button>(Resource.Id.btnOverlaysSave).Click += delegate { SaveAndReturn(); };
        }

        void ShowOverlays()
        {
            // For example, heading Roads with levels True, False, True, False, False shows as
            // "Roads [x][ ][x][ ][ ]".
            _lstOverlays.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1,
                _lOverlays.Select(o => o.Heading + " " + string.Concat(Levels(o).Select(b => b ? "[x]" : "[ ]"))).ToList());
        }

        static bool[] Levels(MapManagerOverlay o)
        {
            return new[] { o.CheckOne, o.CheckTwo, o.CheckThree, o.CheckFour, o.CheckFive };
        }

        void EditOverlay(MapManagerOverlay o)
        {
            // Levels builds a new array, so ticking boxes changes only bLevels. Leaving the dialog
            // without Okay keeps the overlay as it was.
            bool[] bLevels = Levels(o);
            var alert = new AlertDialog.Builder(this);
            alert.SetTitle(o.Heading);
            alert.SetMultiChoiceItems(new[] { "Level 1", "Level 2", "Level 3", "Level 4", "Level 5" }, bLevels, (sender, e) => bLevels[e.Which] = e.IsChecked);
            alert.SetPositiveButton("Okay", (sender, e) =>
            {
                o.CheckOne = bLevels[0]; o.CheckTwo = bLevels[1]; o.CheckThree = bLevels[2]; o.CheckFour = bLevels[3]; o.CheckFive = bLevels[4];
                ShowOverlays();
            });
            alert.SetNeutralButton("Zoom to layer", (sender, e) =>
            {
                // A vector layer keeps its .GRP files one folder down; hand back the folder that holds them.
                string sLayer = SelteTia.SelteTia.GetOSFolder() + "/" + o.Heading;
                // The match is a substring test on the whole upper-cased path. For example, a file
                // Roads/Vector/R1.GRP under layer Roads gives the folder Roads/Vector. If the
                // folder is missing or has no such file, the layer folder itself is returned.
                _sZoomExtents = (Directory.Exists(sLayer) ? Directory.GetFiles(sLayer, "*", SearchOption.AllDirectories)
                    .Where(f => f.ToUpper().Contains(".GRP") || f.ToUpper().Contains(".INX")).Select(Path.GetDirectoryName).FirstOrDefault() : null) ?? sLayer;
                // Zooming also saves any level ticks changed earlier in this visit.
                SaveAndReturn();
            });
            alert.Show();
        }

        void SaveAndReturn()
        {
            // bool.ToString writes True or False. MapSyncController.LayersAtLevel matches "True"
            // exactly at column 5 minus the map level, so CheckFive is map level 0 and CheckOne is
            // level 4.
            File.WriteAllLines(MapManagerFile, _lOverlays.Select(o => o.Heading + "," + string.Join(",", Levels(o))));
            Intent result = new Intent();
            result.PutExtra("ZoomExtents", _sZoomExtents);
            SetResult(Result.Ok, result);
            Finish();
        }
    }
}
