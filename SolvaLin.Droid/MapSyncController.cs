using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Brings the map tiles around the map's centre from the office into the OS folder, for each
    /// layer that MapManager.txt shows at the map's level, then raises MapSync.preferences
    /// SyncCount so the map redraws. A layer's tiles for a level sit in its WMS folder, the one the
    /// map draws at that level, listed in the folder's Index.INX (file,left,top,right,bottom).
    /// </summary>
    [Activity(Label = "MapSyncController")]
    public class MapSyncController : Activity
    {
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            double dX = Intent.GetDoubleExtra("MapCenterX", 0);
            double dY = Intent.GetDoubleExtra("MapCenterY", 0);
            int iLevel = Intent.GetIntExtra("MapLevel", 0);
            ProgressDialog progress = ProgressDialog.Show(this, "", "Syncing maps...");

            SFTPContoller sftp = new SFTPContoller();
            string sCompany = "K-" + SelteTia.SelteTia.GetConfigSetting("COMPANY");
            int iTiles;
            try
            {
                iTiles = await Task.Run(() =>
                {
                    if (!sftp.Connect(sCompany))
                    {
                        return -1;
                    }
                    try
                    {
                        return SyncTiles(sftp, dX, dY, iLevel);
                    }
                    finally
                    {
                        sftp.Disconect();
                    }
                });
            }
            catch (Exception) when (sftp.IsFinishing)
            {
                // Ok on one of SFTPContoller's error dialogs ends its session while the sync still runs.
                iTiles = -1;
            }
            progress.Dismiss();
            if (iTiles < 0)
            {
                Finish();
                return;
            }
            ISharedPreferences prefs = GetSharedPreferences("MapSync.preferences", FileCreationMode.Private);
            prefs.Edit().PutInt("SyncCount", prefs.GetInt("SyncCount", 0) + 1).Commit();
            Finish();
        }

        static int SyncTiles(SFTPContoller sftp, double dX, double dY, int iLevel)
        {
            // The area is about a screen's width either side of the centre at the level's coarsest
            // scale (0.5 m per pixel at level 0, four times more each level up).
            double dReach = 540 * Math.Pow(4, iLevel);
            string sOSFolder = "OS Data";
            int iTiles = 0;
            foreach (string sLayer in LayersAtLevel(iLevel))
            {
                string sFolder = sOSFolder + "/" + sLayer + "/WMS" + (iLevel * 2);
                if (!sftp.FileExists(sFolder + "/Index.INX"))
                {
                    // The office has no tiles for this layer, such as a vector layer kept on the phone.
                    continue;
                }
                sftp.RetrieveMaps(new List<string>() { sFolder + "/Index.INX" });
                string sIndex = SelteTia.SelteTia.GetKMTFolder() + "/" + sFolder + "/Index.INX";
                if (!File.Exists(sIndex))
                {
                    // A failed download keeps no empty tile folder, which the map would draw in its place.
                    if (Directory.Exists(Path.GetDirectoryName(sIndex)) && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(sIndex)).Any())
                    {
                        Directory.Delete(Path.GetDirectoryName(sIndex));
                    }
                    continue;
                }
                List<string> sTiles = new List<string>();
                foreach (string sLine in File.ReadAllLines(sIndex))
                {
                    string[] s = sLine.Split(',');
                    if (s.Length < 5 || !s[0].Contains("."))
                    {
                        continue;
                    }
                    double dLeft = SelteTia.SelteTia.ToDouble(s[1]), dTop = SelteTia.SelteTia.ToDouble(s[2]);
                    double dRight = SelteTia.SelteTia.ToDouble(s[3]), dBottom = SelteTia.SelteTia.ToDouble(s[4]);
                    if (dRight >= dX - dReach && dLeft <= dX + dReach && dTop >= dY - dReach && dBottom <= dY + dReach)
                    {
                        sTiles.Add(sFolder + "/" + s[0]);
                    }
                }
                sftp.RetrieveMaps(sTiles);
                iTiles += sTiles.Count;
            }
            return iTiles;
        }

        /// <summary>The layers of MapManager.txt switched on at the level (column 5 is level 0).</summary>
        static IEnumerable<string> LayersAtLevel(int iLevel)
        {
            string sFile = SelteTia.SelteTia.GetKMTFolder() + "/MapManager.txt";
            if (!File.Exists(sFile))
            {
                return new string[0];
            }
            return File.ReadAllLines(sFile).Select(l => l.Split(',')).Where(s => s.Length > 5 && s[5 - iLevel] == "True").Select(s => s[0]);
        }
    }
}
