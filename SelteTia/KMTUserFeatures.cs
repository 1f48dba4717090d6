using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;

namespace SelteTia
{
    /// <summary>Features that the app makes from recorded ones, and the map's filter dialogs.</summary>
    public class KMTUserFeatures
    {
        static bool _bFilterGroups = false;

        static string JobFile(string sJob)
        {
            return SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL";
        }

        static string NewFoid()
        {
            if (SelteTia.GetConfigSetting("USEGUID") == "True") { return Guid.NewGuid().ToString(); }
            return SelteTia.RandomString(3) + "-" + SelteTia.RandomNumber() + "-" + SelteTia.RandomString(3);
        }

        /// <summary>
        /// With SECONDFEA on, an area gets three features with its own FOID: "-Edge", its outline
        /// as a line; "-Crown", the point at its centre of area; and "-Edge-Centre", the line from
        /// the crown to the nearest point of the edge. They carry the feature's form values and
        /// PARENTID. An edited feature's old ones are deleted first. Points and lines get none.
        /// </summary>
        public static void CreateSecondaryFeatures(string sFoid, string sGeom, string sClass, string sJsonLine, bool bNewFeature, string sJob, string sStyle, string sGuid)
        {
            string sJFL = JobFile(sJob);
            string[] sSuffixes = { "-Edge", "-Crown", "-Edge-Centre" };
            if (!bNewFeature)
            {
                foreach (string sSuffix in sSuffixes) { SelteTia.DeleteFeature(sJFL, sFoid, sClass + sSuffix); }
            }
            List<PT3D> pts = new List<PT3D>();
            if (!sGeom.StartsWith("POLYGON") || SelteTia.WKTtoPTS(sGeom, pts) < 3) { return; }
            if (KMTMaths.GetDist(pts[0].x, pts[0].y, pts.Last().x, pts.Last().y) > 0) { pts.Add(pts[0]); }

            PT3D ptCrown = Centroid(pts);
            double dChn = 0;
            double dOff = 0;
            KMTMaths.CalcChainageDownLine(pts, ptCrown, ref dChn, ref dOff);
            List<PT3D> ptsCentre = new List<PT3D> { ptCrown, KMTMaths.CalcXYDownLine(pts, dChn, 0) };

            string sValues = "";
            foreach (string sField in SelteTia.ExtractJSONFieldNames(sJsonLine).Where(f => !f.StartsWith("_") && f != "PARENTID"))
            {
                sValues += "," + SelteTia.MKJsonPair(sField, SelteTia.ExtractJSONfield(sField, sJsonLine));
            }
            string[] sGeoms = { SelteTia.PTStoWKT(pts, false), ptCrown.AsWKT(), SelteTia.PTStoWKT(ptsCentre, false) };
            for (int i = 0; i < sSuffixes.Length; i++)
            {
                SelteTia.AppendLine(sJFL, "{" + SelteTia.MKJsonPair("_FOID", sFoid) + "," + SelteTia.MKJsonPair("_CLASS", sClass + sSuffixes[i]) + ","
                    + SelteTia.MKJsonPair("_STYLE", sStyle) + "," + SelteTia.MKJsonPair("_GEOM", sGeoms[i]) + "," + SelteTia.MKJsonPair("PARENTID", sGuid) + sValues + "},");
            }
        }

        /// <summary>The centre of area of a closed ring (its first node repeated at the end).</summary>
        static PT3D Centroid(List<PT3D> pts)
        {
            double dA = 0, dX = 0, dY = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double dCross = pts[i - 1].x * pts[i].y - pts[i].x * pts[i - 1].y;
                dA += dCross;
                dX += (pts[i - 1].x + pts[i].x) * dCross;
                dY += (pts[i - 1].y + pts[i].y) * dCross;
            }
            if (dA == 0) { return new PT3D(pts.Average(p => p.x), pts.Average(p => p.y), pts.Average(p => p.z)); }
            return new PT3D(dX / (3 * dA), dY / (3 * dA), pts.Average(p => p.z));
        }

        /// <summary>
        /// A transect line gets a "Transect-Station" point every 10 m along it from its start, and
        /// one at its end, each with its Chainage.
        /// </summary>
        public static void CreateTransectFeatures(string sGeom, string sJob)
        {
            List<PT3D> pts = new List<PT3D>();
            if (!sGeom.StartsWith("LINE") || SelteTia.WKTtoPTS(sGeom, pts) < 2) { return; }
            double dLength = SelteTia.CalcTotalLength(pts, false);
            List<double> dChainages = new List<double>();
            for (double d = 0; d < dLength; d += 10) { dChainages.Add(d); }
            dChainages.Add(dLength);
            foreach (double dChn in dChainages)
            {
                SelteTia.AppendLine(JobFile(sJob), "{" + SelteTia.MKJsonPair("_FOID", NewFoid()) + "," + SelteTia.MKJsonPair("_CLASS", "Transect-Station") + ","
                    + SelteTia.MKJsonPair("_STYLE", "Red,3") + "," + SelteTia.MKJsonPair("_GEOM", KMTMaths.CalcXYDownLine(pts, dChn, 0).AsWKT()) + ","
                    + SelteTia.MKJsonPair("Chainage", dChn.ToString("0.00")) + "},");
            }
        }

        /// <summary>
        /// One half of a split line: the source feature's line with the half's geometry and a new
        /// FOID, appended to the job file (sJobFile is its path) when bAppend is set.
        /// </summary>
        public static string CompileJsonDataOSplitFeatures(string sJobFile, string sWKT, string sSourceLine, bool bAppend)
        {
            string sLine = sSourceLine.Replace(SelteTia.MKJsonPair("_GEOM", SelteTia.ExtractJSONfield("_GEOM", sSourceLine)), SelteTia.MKJsonPair("_GEOM", sWKT));
            sLine = sLine.Replace(SelteTia.MKJsonPair("_FOID", SelteTia.ExtractJSONfield("_FOID", sSourceLine)), SelteTia.MKJsonPair("_FOID", NewFoid()));
            if (bAppend) { SelteTia.AppendLine(sJobFile, sLine); }
            return sLine;
        }

        /// <summary>
        /// A finished job's summary: a "JobSummary" point where the job was finished, with the
        /// user, the time and how many recorded features the job holds (not its job card or an
        /// earlier summary), appended to the job file.
        /// </summary>
        public static string CompileJsonDataOfJobSummary(string sJob, string sWKT)
        {
            string sJFL = JobFile(sJob);
            int iFeatures = File.Exists(sJFL) ? File.ReadLines(sJFL).Count(l => SelteTia.ExtractJSONfield("_FOID", l) != string.Empty
                && !new[] { string.Empty, "JobSummary" }.Contains(SelteTia.ExtractJSONfield("_CLASS", l))) : 0;
            string sLine = "{" + SelteTia.MKJsonPair("_FOID", NewFoid()) + "," + SelteTia.MKJsonPair("_CLASS", "JobSummary") + "," + SelteTia.MKJsonPair("_STYLE", "Blue,3") + ","
                + SelteTia.MKJsonPair("_GEOM", sWKT) + "," + SelteTia.MKJsonPair("USERNAME", SelteTia.GetConfigSetting("USERNAME")) + ","
                + SelteTia.MKJsonPair("FinishedTime", SelteTia.StandardDateAndTime()) + "," + SelteTia.MKJsonPair("Features", iFeatures.ToString()) + "},";
            SelteTia.AppendLine(sJFL, sLine);
            return sLine;
        }

        /// <summary>
        /// The map's filter: "All", a class of the current job, or "Filter by groups" / "Filter
        /// Form", which switch the next prompt between classes and groups. Returns the choice, or
        /// "Cancel".
        /// </summary>
        public static Task<string> FilterPromptAsync(Activity activity)
        {
            List<string> sItems = new List<string> { "All" };
            sItems.AddRange(_bFilterGroups ? JobGroups(activity) : JobClasses(activity));
            sItems.Add(_bFilterGroups ? "Filter Form" : "Filter by groups");
            return FilterDialog(activity, "Filter Features", sItems, _bFilterGroups);
        }

        /// <summary>The filter by group: "All" or an asset with its _Condition and _Defect records.</summary>
        public static Task<string> FilterByGroup(Activity activity)
        {
            List<string> sItems = new List<string> { "All" };
            sItems.AddRange(JobGroups(activity));
            return FilterDialog(activity, "Filter by Group", sItems, true);
        }

        static Task<string> FilterDialog(Activity activity, string sTitle, List<string> sItems, bool bGroups)
        {
            var tcs = new TaskCompletionSource<string>();
            AlertDialog.Builder alert = new AlertDialog.Builder(activity);
            alert.SetTitle(sTitle);
            alert.SetItems(sItems.ToArray(), (s, e) =>
            {
                string sAnswer = sItems[e.Which];
                if (sAnswer == "Filter by groups" || sAnswer == "Filter Form")
                {
                    _bFilterGroups = !_bFilterGroups;
                }
                else if (sAnswer == "All")
                {
                    File.Delete(SelteTia.GetFilterFile());
                    SelteTia.WriteFilterFile("All");
                }
                else
                {
                    SelteTia.WriteFilterFile(bGroups ? sAnswer + "," + sAnswer + "_Condition," + sAnswer + "_Defect" : sAnswer);
                }
                tcs.SetResult(sAnswer);
            });
            alert.SetNegativeButton("Cancel", (s, e) => tcs.SetResult("Cancel"));
            activity.RunOnUiThread(() => alert.Show());
            return tcs.Task;
        }

        /// <summary>The classes in the map's current job (Job.preferences), in order.</summary>
        static List<string> JobClasses(Activity activity)
        {
            string sJob = activity.GetSharedPreferences("Job.preferences", Android.Content.FileCreationMode.Private).GetString("CurrentJob", "");
            if (!File.Exists(JobFile(sJob))) { return new List<string>(); }
            return File.ReadLines(JobFile(sJob)).Select(l => SelteTia.ExtractJSONfield("_CLASS", l)).Where(c => c != string.Empty).Distinct().OrderBy(c => c).ToList();
        }

        static List<string> JobGroups(Activity activity)
        {
            return JobClasses(activity).Select(c => c.Replace("_Condition", "").Replace("_Defect", "")).Distinct().ToList();
        }
    }

    public class KMTDigitiser
    {
        /// <summary>
        /// With live digitising on, a saved feature is queued for the tracker server as a .MSG
        /// file in the Cache folder, which holds the request's URL, like a priority message.
        /// </summary>
        public static void AddAsset(string sClass, string sJSON, string sJob)
        {
            string sUrl = SelteTia.GetConfigSetting("TRACKERSERVER") + "/Tracker/solvalinAddAsset?sCompany=" + ReplaceSpecialChar(SelteTia.GetConfigSetting("COMPANY"))
                + "&sUser=" + ReplaceSpecialChar(SelteTia.GetConfigSetting("USERNAME")) + "&sJob=" + ReplaceSpecialChar(sJob)
                + "&sClass=" + ReplaceSpecialChar(sClass) + "&sData=" + ReplaceSpecialChar(sJSON);
            SelteTia.WriteCompleteFile(SelteTia.GetCacheFolder(false) + "/A" + DateTime.Now.Ticks + ".MSG", sUrl);
        }

        /// <summary>The text made safe as a value in a URL's query, with "(CR)" line breaks as new lines.</summary>
        public static string ReplaceSpecialChar(string sText)
        {
            return Uri.EscapeDataString(sText.Replace("(CR)", "\n"));
        }
    }
}
