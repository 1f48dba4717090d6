using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Widget;

namespace SelteTia
{
    /// <summary>How a record result was taken. 1 is a new record and 2 a pen edit, as the map screens send them.</summary>
    public enum RECORD_METHOD
    {
        STATION_OFFSET = 3
    }

    /// <summary>The map's navigation modes. The plain modes come first, up to POINT, then the golf modes.</summary>
    public static class NAV_MODES
    {
        public const int NONE = 0;
        public const int FEATURE = 1;
        public const int POINT = 2;
        public const int BOT_ONLY = 3;
        public const int BOT_FOG = 4;
        public const int BOT_2FOG = 5;
        public const int BOG_GREEN = 6;
        public const int BOT_QUAD = 7;
    }

    public class KMTMap
    {
        /// <summary>The MapType the map screen is opened with to capture a feature's geometry.</summary>
        public enum KMTMapType
        {
            Point = 1,
            Line = 2,
            Polygon = 3
        }
    }

    public partial class SelteTia
    {
        /// <summary>Density-independent pixels to screen pixels, rounded to the nearest pixel.</summary>
        public static int dpToPx(float fDp, Context context)
        {
            return (int)(fDp * context.Resources.DisplayMetrics.Density + 0.5f);
        }

        public static void WriteCompleteFile(string sPath, string sText)
        {
            System.IO.File.WriteAllText(sPath, sText);
        }

        /// <summary>Metres as "0.00m", or from 1000 m up as "0.000km".</summary>
        public static string NiceDistance(double dDist)
        {
            if (Math.Abs(dDist) < 1000) { return dDist.ToString("0.00") + "m"; }
            return (dDist / 1000).ToString("0.000") + "km";
        }

        /// <summary>Appends a dated line to RecordLog.txt in the Logs folder: each form saved or cancelled.</summary>
        public static void WriteToRecordDebug(string sMessage)
        {
            System.IO.File.AppendAllText(Path.Combine(GetLogFolder(), "RecordLog.txt"), StandardDateAndTime() + " " + sMessage + PELRITONewLine());
        }

        /// <summary>The map's filter: "All", or lines of class names (comma separated) to show.</summary>
        public static string GetFilterFile()
        {
            return GetCacheFolder(GetJobCacheSetting()) + "/Filter.txt";
        }

        /// <summary>
        /// Adds the filter as a line, so isolated classes add up. A file that holds "All" shows
        /// everything already, so a class filter replaces it.
        /// </summary>
        public static void WriteFilterFile(string sFilter)
        {
            string sFile = GetFilterFile();
            if (System.IO.File.Exists(sFile) && System.IO.File.ReadAllText(sFile).Trim() == "All") { System.IO.File.Delete(sFile); }
            AppendLine(sFile, sFilter);
        }

        public static string StandardDateAndTime()
        {
            return StandardDate();
        }

        /// <summary>
        /// Records made from a feature rather than recorded through a form (line nodes and the
        /// secondary -Edge, -Crown and -Edge-Centre features) cannot be selected. Takes a class or
        /// "class/foid".
        /// </summary>
        public static bool IgnoreSelectedFeature(string sFeature)
        {
            string sClass = sFeature.Split('/')[0];
            return sClass.EndsWith("Line_Node") || sClass.EndsWith("-Edge") || sClass.EndsWith("-Crown") || sClass.EndsWith("-Edge-Centre");
        }

        /// <summary>
        /// The field names of a name:"value" line, in order. Each value is skipped from its opening
        /// quote to the next quote, as ExtractJSONfield reads it, so commas and colons in values
        /// (WKT, notes) are not taken for fields.
        /// </summary>
        public static List<string> ExtractJSONFieldNames(string sJSON)
        {
            List<string> sNames = new List<string>();
            int iPos = 0;
            while (true)
            {
                while (iPos < sJSON.Length && (sJSON[iPos] == '{' || sJSON[iPos] == ',' || sJSON[iPos] == '}' || char.IsWhiteSpace(sJSON[iPos]))) { iPos++; }
                int iColon = sJSON.IndexOf(':', iPos);
                if (iColon == -1) { break; }
                int iOpen = sJSON.IndexOf('"', iColon);
                int iClose = iOpen == -1 ? -1 : sJSON.IndexOf('"', iOpen + 1);
                if (iClose == -1) { break; }
                sNames.Add(sJSON.Substring(iPos, iColon - iPos).Trim());
                iPos = iClose + 1;
            }
            return sNames;
        }

        /// <summary>The last sentence from the laser or the RD8K, read back field by field by the form.</summary>
        public static void WriteNEMAFile(string sData)
        {
            System.IO.File.WriteAllText(GetTempFolder() + "/NEMA.txt", sData);
        }

        /// <summary>A toast from any thread: it is shown on the UI thread.</summary>
        public static void ShowMessage(Context context, string sMessage)
        {
            ((Activity)context).RunOnUiThread(() => Toast.MakeText(context, sMessage, ToastLength.Long).Show());
        }

        public static string GetAppName(Context context)
        {
            return context.ApplicationInfo.LoadLabel(context.PackageManager);
        }

        /// <summary>The line with the field's value replaced; unchanged when it has no such field.</summary>
        public static string OverwriteDefaultValue(string sJSON, string sField, string sValue)
        {
            return new Regex("(?<=^\\{?|,)" + Regex.Escape(sField) + ":\"[^\"]*\"").Replace(sJSON, MKJsonPair(sField, sValue).Replace("$", "$$"), 1);
        }

        /// <summary>
        /// The value after the one saved: its trailing number goes up by one (down with
        /// bDecrement) and keeps its width, as "KB009" to "KB010". An empty value goes on from the
        /// previous one, and a value with no number gets "1" added.
        /// </summary>
        public static string IncrementValue(string sValue, string sPrevious, bool bDecrement)
        {
            if (sValue == string.Empty) { sValue = sPrevious; }
            if (sValue == string.Empty) { return "1"; }
            Match m = Regex.Match(sValue, "[0-9]+$");
            if (!m.Success) { return sValue + "1"; }
            long lNext = Math.Max(0, long.Parse(m.Value) + (bDecrement ? -1 : 1));
            return sValue.Substring(0, m.Index) + lNext.ToString(new string('0', m.Length));
        }

        /// <summary>Portrait or landscape, as the activity is shown now, so a new screen can keep it.</summary>
        public static ScreenOrientation GetScreenOrientation(Activity activity)
        {
            switch (activity.Resources.Configuration.Orientation)
            {
                case Android.Content.Res.Orientation.Landscape: return ScreenOrientation.Landscape;
                case Android.Content.Res.Orientation.Portrait: return ScreenOrientation.Portrait;
                default: return ScreenOrientation.Unspecified;
            }
        }

        /// <summary>
        /// Whether the overlay folder is switched on at any map level in MapManager.txt, whose
        /// lines are "name,c1,c2,c3,c4,c5".
        /// </summary>
        public static bool IsOverlayTurnedOn(string sOverlay)
        {
            string sMapManager = GetKMTFolder() + "/MapManager.txt";
            if (!System.IO.File.Exists(sMapManager)) { return false; }
            foreach (string sLine in System.IO.File.ReadAllLines(sMapManager))
            {
                string[] sCols = sLine.Split(',');
                if (sCols[0] == sOverlay && sCols.Skip(1).Contains("True")) { return true; }
            }
            return false;
        }
    }
}
