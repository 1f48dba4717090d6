/*
 * Static helpers for a field-data app: folder paths under one root on external storage, a
 * line-per-setting config file, parsing of delimited and quoted-field lines, WKT geometry
 * conversion, planar measurements, and in-place removal of features from job files. Every folder
 * getter builds on GetKMTFolder, so moving that root moves them all. Settings are written by
 * SetSetting and read back through GetSetting and ExtractJSONfield, and the CURRENTJOB setting
 * chooses the job folder that GetCacheFolder and GetJobCacheSetting use. Job files (.JFL) hold one
 * record per line, added by AppendLine; DeleteFeature and WipePortionOfFile overwrite a record
 * with spaces instead of removing it. A blanked line has no _FOID, so ReturnExisitingData and
 * DeleteFeature pass over it, and LogJFLData does not count it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using Android.Widget;
using Android.Content;
using Android.OS;
using Android.Content.Res;

namespace SelteTia
{
    public partial class SelteTia
    {
        public SelteTia()
        {
        }

        #region setup_folder_stuff

        public static string GetKMTFolder()
        {

            string ExternalFolder = Android.OS.Environment.ExternalStorageDirectory.Path;
            return Path.Combine(ExternalFolder, "DaldaRix");
        }
        public static string GetOSFolder()
        {
            // File.ReadAllText throws if Temp/MapsLocation.txt is missing. The folder path is
            // whatever text that file holds, including any trailing newline.
            return System.IO.File.ReadAllText(GetTempFolder() + "/MapsLocation.txt");
        }
        public static string GetTempFolder()
        {
            return GetKMTFolder() + "/Temp";
        }
        /// <summary>
        /// The shared Cache folder, or with bJobCache the current job's own cache, which keeps
        /// each job's form state (previous values, defect and child IDs) apart.
        /// </summary>
        public static string GetCacheFolder(bool bJobCache)
        {
            if (!bJobCache) { return GetKMTFolder() + "/Cache"; }
            // With CURRENTJOB unset this is empty, and the path becomes MobileData//Cache.
            // GetJobCacheSetting reports whether a job is set.
            string sJob = GetConfigSetting("CURRENTJOB");
            // CreateDirectory does nothing if the folder already exists. It still returns the full
            // path, so every call yields a usable folder.
            return Directory.CreateDirectory(GetMobileDataFolder() + "/" + sJob + "/Cache").FullName;
        }
        /// <summary>A job's own cache is used once a current job is chosen.</summary>
        public static bool GetJobCacheSetting()
        {
            return GetConfigSetting("CURRENTJOB") != "";
        }
        public static string GetLegacy()
        {
            return GetKMTFolder() + "/Legacy";
        }
        public static string GetGlobalSync()
        {
            return GetKMTFolder() + "/GlobalSync";
        }
        public static string GetMobileDataFolder()
        {
            return GetKMTFolder() + "/MobileData";
        }
        public static string GetFormsFolder()
        {

            return GetKMTFolder() + "/Forms";
        }
        public static string GetOutBoxFolder()
        {

            return GetKMTFolder() + "/Outbox";
        }
        public static string GetConfigFile()
        {
            return GetKMTFolder() + "/K-Config.txt";
        }
        public static string GetResourcesFolder()
        {
            return GetKMTFolder() + "/Resources";

        }
        public static string GetLogFolder()
        {
            return GetKMTFolder() + "/Logs";
        }
        #endregion

        #region basicFunctions

        public static string PELRITONewLine() { return "\r\n"; }


        /// <summary>
        /// Any value that cannot be parsed, including null, becomes 0 using the current culture,
        /// or the given one.
        /// </summary>
        public static double ToDouble(string sValue, IFormatProvider provider = null)
        {
            try {
                // A null provider uses the current culture, so "1,5" parses as 1.5 on a
                // comma-decimal device. WKT helpers pass InvariantCulture for that reason.
                return Convert.ToDouble(sValue, provider);
            } catch {
                return 0;

            }
        }

        public static int ToInt(string sValue)
        {
            try {
                // Only whole numbers in Int32 range parse. "1.5" or "3000000000" throws and yields
                // 0.
                return Convert.ToInt32(sValue);
            } catch {
                return 0;
            }
        }
        public static bool DeleteFile(string sfile)
        {
            
            // A file that is already absent counts as deleted. False means Delete threw or the
            // file is still there afterwards.
            if (System.IO.File.Exists(sfile) == false){ return true; }
            try {
                System.IO.File.Delete(sfile);
            } catch {
                return false;
            }
            if (System.IO.File.Exists(sfile) == true){ return false; }
            return true;
        }
        /// <summary>
        /// Appends to DebugLog.txt in the Logs folder. AppendText throws if that folder does not
        /// exist.
        /// </summary>
        /// <summary>
        /// Notes in Logs/JFLLog.txt which app version opened the current job, and how many
        /// lines and bytes its job file held then.
        /// </summary>
        public static void LogJFLData(string sJob, string sVersion)
        {
            // An empty job name logs nothing. The JFL path below is MobileData/<job>/<job>.JFL,
            // the same path ReturnExisitingData opens.
            if (sJob == string.Empty) { return; }
            string sJFL = GetMobileDataFolder() + "/" + sJob + "/" + sJob + ".JFL";
            // Lines that are only whitespace are skipped, so records blanked by DeleteFeature do
            // not count toward the total.
            int iLines = System.IO.File.Exists(sJFL) ? System.IO.File.ReadAllLines(sJFL).Count(l => l.Trim() != string.Empty) : 0;
            // GetFileLength gives -1 for a missing file, which Math.Max turns into 0 bytes.
            // AppendAllText creates JFLLog.txt but throws if the Logs folder itself is missing.
            System.IO.File.AppendAllText(Path.Combine(GetLogFolder(), "JFLLog.txt"), StandardDate() + " " + sVersion + " " + sJob + " " + iLines + " lines " + Math.Max(GetFileLength(sJFL), 0) + " bytes" + PELRITONewLine());
        }

        public static string RandomString(int length)
        {
            Random random = new Random();
            // Each of the length characters is drawn independently from the 36 letters and digits,
            // so length 0 gives "". Enumerable.Repeat throws on a negative length.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        public static int RandomNumber()
        {

            Random random = new Random();
            // The three draws cover 0–99, 0–49 and 2–69, so the sum falls between 2 and 217 and is
            // not evenly spread.
            int first = random.Next(0, 100);
            int second = random.Next(0, 50);
            int third = random.Next(2, 70);

            return first + second + third;
        }

        public static void WriteToDebug(string Message)
        {
          
            string fullPath = System.IO.Path.Combine(GetLogFolder(), "DebugLog.txt");
            // Each call appends a separator line, the time in the current culture's format and the
            // message. AppendText creates the file if it is absent.
            using (System.IO.StreamWriter sw = System.IO.File.AppendText(fullPath))
            {
                sw.WriteLine("---------------------------------------");
                sw.WriteLine(DateTime.Now.ToString());
                sw.WriteLine(Message);
            }
                

        }


        public static void SetConfigSetting(string sFieldName, string sFieldValue)
        {
            
           
            SelteTia.SetSetting(sFieldName, sFieldValue, SelteTia.GetConfigFile());

        }

        public static void SetSetting(string strSetting, string sVal, string strSettingFile)
        {
            string sSaveString = string.Empty;
            // A missing file starts as empty text, and the first write creates it.
            if (System.IO.File.Exists(strSettingFile)) { sSaveString = System.IO.File.ReadAllText(strSettingFile); }
            // The colon is part of the search key, and the match must start a line, so "ID:" is not
            // found inside "JOBID:".
            strSetting += ":";
            // The search string is prefixed with "\r\n" so a setting on the very first line still
            // matches. Because the search key carries the same prefix, isettingloc is the key's
            // position in the unprefixed text.
            int isettingloc = (SelteTia.PELRITONewLine() + sSaveString).IndexOf(SelteTia.PELRITONewLine() + strSetting);
            
            if (isettingloc > -1)
            {
                // Searches from one past the match so the "\r\n" found is the one ending this
                // setting's line, and the +2 below drops that separator too. On a last line with
                // no trailing newline, the rest of the file is that line.
                int inewlineloc = sSaveString.IndexOf(SelteTia.PELRITONewLine(), isettingloc + 1);
                if (inewlineloc > -1)
                {
                    sSaveString = sSaveString.Substring(0, isettingloc) + sSaveString.Substring(inewlineloc+2);
                }
                else
                {
                    sSaveString = sSaveString.Substring(0, isettingloc);
                }
                
            }

            // Stripping trailing line breaks before appending keeps blank lines from building up.
            // An updated setting always moves to the end of the file, one per line. Example:
            // setting A to 2 in "\r\nA:\"1\",\r\nB:\"x\",\r\n" gives
            // "\r\nB:\"x\",\r\nA:\"2\",\r\n".
            sSaveString = sSaveString.TrimEnd(new char[] { '\r', '\n' });
            // The value is written inside double quotes with no escaping. A value containing '"'
            // reads back cut at that quote, because ExtractJSONfield stops at the next quote.
            sSaveString = sSaveString + SelteTia.PELRITONewLine() + strSetting + "\"" + sVal + "\"," + SelteTia.PELRITONewLine(); 
            System.IO.File.WriteAllText(strSettingFile, sSaveString);
        }

        

        

        public static string GetSetting(string strSetting, string strSettingFile)
        {
            
            if (!System.IO.File.Exists(strSettingFile))
            { return string.Empty; }
            StreamReader sr = new StreamReader(strSettingFile);
            string sLine = sr.ReadToEnd();
            sr.Close();
            
            // The whole file is handed to ExtractJSONfield, which matches only a key that begins a
            // line, not one in the middle of a line.
            return SelteTia.ExtractJSONfield(strSetting, sLine);
        }
        public static string GetConfigSetting(string sSetting)
        {

            // This is the same file SetConfigSetting writes through GetConfigFile.
            return SelteTia.GetSetting(sSetting, GetKMTFolder() + "/K-Config.txt");
        }

        public static string ExtractJSONfield(string sField, string sJSON)
        {
            if (sField == string.Empty) { return string.Empty; }
            // A leading comma and trailing colon make only a whole field name match. The input
            // also gets a leading comma, so the first field can match too.
            sField = "," + sField + ":";
            // Removing "\r\n" joins a settings file's lines into one comma-separated string, and
            // trimming '{' handles a record written as an object.
            sJSON = "," + sJSON.Replace("\r\n", string.Empty).Trim('{');
            int iStartPos = sJSON.IndexOf(sField);
            // An exact-case match wins. Otherwise the first match ignoring case is used.
            if (iStartPos == -1) { iStartPos = sJSON.ToLower().IndexOf(sField.ToLower()); }
            if (iStartPos == -1) { return string.Empty; }
            iStartPos = iStartPos + sField.Length;
            // The value is taken to start with a quote directly after the colon, and it ends at
            // the next quote. Example: ",CURRENTJOB:\"J1\"," puts iStartPos at 12 on the opening
            // quote and returns "J1".
            int iEndpos = sJSON.IndexOf("\"", iStartPos + 1);
            if (iEndpos == -1) { return string.Empty; }
            return sJSON.Substring(iStartPos + 1, iEndpos - iStartPos - 1);

        }

        public static string MKJsonPair(string sFieldName, string sFieldValue)
        {
            // This writes the name:"value" form that ExtractJSONfield reads back. A comma must be
            // added between pairs.
            return sFieldName + ":\"" + sFieldValue + "\"";
        }

        public static long GetFileLength(string sFile){
            // -1 marks a missing file, which keeps it apart from an existing empty file of length
            // 0.
            if (!System.IO.File.Exists(sFile)){ return -1; }
            return new System.IO.FileInfo(sFile).Length;
        }
        public static bool CopyFile(string source, string destination){
            try
            {
                // An existing destination is overwritten. Any failure is written to the console
                // and reported as false.
                File.Copy(source, destination, true);

                return true;
               
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                 return false;
                
            }


        }
        #endregion

        #region data handling

        public static string ReturnExisitingData(string sFoid, string sCurrentjob)
        {
            // An empty FOID returns at once, before the job file is opened. A missing job file
            // makes the StreamReader throw.
            if (sFoid == string.Empty){return string.Empty;}
            string sFileName = SelteTia.GetMobileDataFolder() + @"/" + sCurrentjob + @"/" + sCurrentjob + ".JFL";
            string sLine;
            string sfoundData = string.Empty;
            StreamReader srFile = new StreamReader(sFileName);
            while ((sLine = srFile.ReadLine()) != null)
            {
                string sId = SelteTia.ExtractJSONfield("_FOID", sLine);
                // The first line whose _FOID matches exactly is returned whole. No match gives an
                // empty string.
                if (sId == sFoid)
                {
                    sfoundData = sLine;
                    break;
                }

            }
            srFile.Close();
            return sfoundData;
        }


        // ----csn content utils -----

        public static string getCSVField(int iField, string strline, string delim = ",")
        {
            int startpos = 0;
            int pos = 0;
            int pos2 = 0;
            string sField = string.Empty;
            startpos = -1;
            pos = 1;
            // iField is zero-based. The loop moves startpos onto the iField-th delimiter, and
            // startpos -1 stands for the start of the line. Example: field 1 of "a,b,c" finds the
            // comma at 1, the next at 3, and returns "b".
            while (pos <= iField)
            {

                startpos = strline.IndexOf(delim, startpos + 1);
                // Asking for a field past the last delimiter gives an empty string rather than an
                // error.
                if (startpos == -1) { return string.Empty; }
                pos++;
            }

            pos2 = strline.IndexOf(delim, startpos + 1);
            // The last field runs to the end of the line, so field 2 of "a,b,c" is "c".
            if (pos2 == -1) { pos2 = strline.Length; }
            sField = strline.Substring(startpos + 1, pos2 - startpos - 1);

            return sField;

        }

        public static double getCSVFieldN(int iField, string strline, string delim = ",", IFormatProvider provider = null)
        {
            double dNum = 0;
            try
            {
                string sNum = SelteTia.getCSVField(iField, strline, delim);
                // A missing or empty field yields 0, as does text that does not parse under the
                // given provider.
                if (string.IsNullOrEmpty(sNum)) { return 0; }
                dNum = Convert.ToDouble(sNum, provider);
            }

            catch
            {
                dNum = 0;
            }

            
            return dNum;


        }

        public static int getCSVFieldI(int iField, string strline, string delim = ",")
        {
            int iNum = 0;
            try
            {

                string sNum = SelteTia.getCSVField(iField, strline, delim);
                // Like getCSVFieldN, a missing, empty or unparsable field returns 0.
                if (string.IsNullOrEmpty(sNum)) { return 0; }
                iNum = Convert.ToInt32(sNum);
            }
            catch
            {
                iNum = 0;
            }
            
            return iNum;


        }

        public static PT3D WKTtoPT(string sGEOM)
        {
            // A vertex without a z value keeps the 0 it starts with, because the missing field
            // parses to 0.
            PT3D pt = new PT3D(0, 0, 0);
            if (sGEOM.StartsWith("POINT"))
            {
                // Only "POINT(" with no space is stripped. Coordinates are split on single spaces,
                // so "POINT (1 2)" or double spaces shift the fields. WKT numbers use '.' in any
                // culture.
                sGEOM = sGEOM.Replace("POINT(", string.Empty).Replace(")", string.Empty);
                pt.x = getCSVFieldN(0, sGEOM, " ", CultureInfo.InvariantCulture);
                pt.y = getCSVFieldN(1, sGEOM, " ", CultureInfo.InvariantCulture);
                pt.z = getCSVFieldN(2, sGEOM, " ", CultureInfo.InvariantCulture);
                return pt;
            }
            if (sGEOM.StartsWith("LINESTRING") || sGEOM.StartsWith("POLYGON"))
            {
                // Both "POLYGON(" and the standard "POLYGON((" open the vertex list.
                int ipos = sGEOM.IndexOf("(");
                sGEOM = sGEOM.Substring(ipos + 1).TrimStart('(');
                // Only the first vertex is kept. Example: "LINESTRING(1.5 2 3,4 5 6)" becomes "1.5
                // 2 3" and gives the point (1.5, 2, 3).
                sGEOM = getCSVField(0, sGEOM, ",");
                pt.x = getCSVFieldN(0, sGEOM, " ", CultureInfo.InvariantCulture);
                pt.y = getCSVFieldN(1, sGEOM, " ", CultureInfo.InvariantCulture);
                pt.z = getCSVFieldN(2, sGEOM, " ", CultureInfo.InvariantCulture);
                return pt;

            }
            // Null is returned for any other geometry type, so callers must check for it, unlike
            // the zero point a malformed POINT gives.
            return null;
        }

        public static string PTStoWKT(List<PT3D> pts, bool bIsPolyGon)
        {
            string sWKT = "LINESTRING(";
            // A polygon is written with a single parenthesis and is not closed. WKTtoPTS strips
            // all parentheses, so the round trip still gives the same vertex list.
            if (bIsPolyGon) { sWKT = "POLYGON("; }
            foreach (PT3D pt in pts)
            {
                // Coordinates use '.' in any culture, so WKTtoPTS can split them back on ','.
                sWKT = sWKT + pt.x.ToString("0.000", CultureInfo.InvariantCulture) + " " + pt.y.ToString("0.000", CultureInfo.InvariantCulture) + " " + pt.z.ToString("0.000", CultureInfo.InvariantCulture) + ",";


            }
            // Drops the comma after the last vertex. An empty list gives "LINESTRING()" or
            // "POLYGON()".
            sWKT = sWKT.TrimEnd(new char[] { ',' });
            sWKT = sWKT + ")";
            


            return sWKT;



        }


        public static int WKTtoPTS(string sGEOM, List<PT3D> dptArray)
        {


            // The caller's list is cleared even when the geometry is rejected, so a return of 0
            // also means an empty list.
            dptArray.Clear();
            if (!((sGEOM.StartsWith("POLY") || sGEOM.StartsWith("LINE")))) { return 0; }

            sGEOM = sGEOM.Replace("LINESTRING(", string.Empty);
            sGEOM = sGEOM.Replace("POLYGON(", string.Empty);
            // Removing every parenthesis flattens "POLYGON((...))" and multi-ring text into one
            // vertex list.
            sGEOM = sGEOM.Replace(")", string.Empty).Replace("(", string.Empty);
            if (sGEOM == string.Empty) { return 0; }
            string[] alstCSV = sGEOM.Split(',');
            foreach (string sString in alstCSV)
            {
                PT3D dpt = new PT3D(0, 0, 0);
                // Each vertex needs at least x and y separated by one space. A vertex with a
                // single value throws IndexOutOfRangeException, and a space after a comma makes x
                // parse as 0.
                string[] alstPoint = sString.Split(' ');
                dpt.x = SelteTia.ToDouble(alstPoint[0], CultureInfo.InvariantCulture);
                dpt.y = SelteTia.ToDouble(alstPoint[1], CultureInfo.InvariantCulture);
                // Two-value vertices keep z at 0.
                if (alstPoint.Length >= 3)
                {
                    dpt.z = SelteTia.ToDouble(alstPoint[2], CultureInfo.InvariantCulture);
                }
                dptArray.Add(dpt);


            }
            return dptArray.Count;



        }
        #endregion
        #region Maths

        public static double GetDist(double x1, double y1, double x2, double y2)
        {
            double dx = 0;
            double dy = 0;

            dx = x1 - x2;
            dy = y1 - y2;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }


        public static int getCharCount(string sStr, string sChar) {
            
            int  iCnt = 0;

            iCnt = 0;
            // Matches may overlap because the next search starts one character after the last
            // match. Example: "aa" occurs twice in "aaa".
            if (string.IsNullOrEmpty(sChar)) { return 0; }

            int pos = sStr.IndexOf(sChar, 0);
            while (pos > -1)
            {
                iCnt = iCnt + 1;
                pos = sStr.IndexOf(sChar, pos + 1);

            }
            return iCnt;
        }
        public static double CalcTotalArea(List<PT3D> pts) {

            double dTotalArea = 0;
            int i1 = 0;
            int iMax = pts.Count;
            if (iMax < 2){return 0;}
            // Shoelace sum over consecutive vertices, using x and y only. Example: the square
            // (0,0),(2,0),(2,2),(0,2) adds 0+2+2 and then 0 for the closing pair, giving 4.
            for (i1 = 1; i1 <= iMax - 1; i1++)
            {
                double dArea = 0;
                
                dArea =(pts[i1 - 1].x * pts[i1].y - pts[i1 - 1].y * pts[i1].x) / 2;
                dTotalArea += dArea;


            }
            // The closing edge from the last vertex to the first is always added. A ring that
            // repeats its first point adds a zero term, so closed and open lists give the same
            // area.
            double dAreaEnd = (pts[iMax-1].x * pts[0].y - pts[iMax-1].y * pts[0].x) / 2;
            dTotalArea += dAreaEnd;
            // Abs makes the area positive whatever the winding direction.
            return Math.Abs(dTotalArea);

        }
          public static double CalcTotalLength(List<PT3D> pts, bool bClosed)
        {

            double dTotalLength = 0;
            int i1 = 0;
            int iMax = pts.Count;
            if (iMax < 2) { return 0; }
            for (i1 = 1; i1 <= iMax - 1; i1++)
            {
                // Only horizontal distance is summed; z is ignored. Example: (0,0) to (3,4) gives
                // 5.
                dTotalLength += GetDist(pts[i1 - 1].x , pts[i1 - 1].y, pts[i1].x, pts[i1].y);
            }
            if (bClosed == true)
            {
                // A closed ring adds the edge back to the first vertex, so the same two points
                // give 10.
                dTotalLength += GetDist(pts[iMax - 1].x, pts[iMax - 1].y, pts[0].x, pts[0].y);
            }
            
            return dTotalLength;

        }

          public static void RemoveListSelector(ListView listView)
          {
              // Clearing the selector to transparent hides the row highlight, and SetListSelector
              // restores it with a blue one.
              listView.SetSelector(Android.Resource.Color.Transparent);
              listView.RefreshDrawableState();
          }

          public static void SetListSelector(ListView listView)
          {

              listView.SetSelector(Android.Resource.Color.HoloBlueDark);
              listView.RefreshDrawableState();
              
          }

          public static string StandardDate(DateTime? dtDate = null)
          {
              // In a .NET custom format, "/" is replaced by the current culture's date separator,
              // so the text can differ between devices.
              return (dtDate ?? System.DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss");
          
          }
        #endregion

        #region file extras

          public static void AppendLine(string fileName, string sJsonline)
          {

              // StreamWriter writes UTF-8 here, and each record ends in "\r\n". DeleteFeature
              // relies on both when it computes byte offsets.
              using (StreamWriter writer = new StreamWriter(fileName, true))
              {
                  writer.Write(sJsonline + "\r\n");
                  writer.Close();
              }
          }

          /// <summary>
          /// Blanks the first line whose _FOID and _CLASS match: sFeature is "class/foid", or with
          /// sClass given, the FOID itself (an empty class matches any). The line is overwritten
          /// with spaces and not removed, so offsets into the file stay the same.
          /// </summary>
          public static void DeleteFeature(string sJob, string sFeature, string sClass = null)
          {
              // sFeature alone must contain a '/'. Without one, split[1] throws. Only the first
              // two parts are used.
              string[] split = sClass == null ? sFeature.Split('/') : new string[] { sClass, sFeature };


              string sLine;
              string sfoundData = string.Empty;
              int StartLoc = 0;
              int length = 0;
              int LineLength = 0;
              // sJob is opened directly as a file path here, unlike LogJFLData where it is a job
              // name.
              StreamReader srFile = new StreamReader(sJob);
              while ((sLine = srFile.ReadLine()) != null)
              {
                  if (ExtractJSONfield("_FOID", sLine) == split[1] && (split[0] == string.Empty || ExtractJSONfield("_CLASS", sLine) == split[0]))
                  {
                      StartLoc = LineLength;
                      // The byte length covers the line's text only, so its "\r\n" survives and
                      // the blank line stays in place.
                      length = System.Text.Encoding.UTF8.GetByteCount(sLine);
                      sfoundData = sLine;
                      break;
                  }
                  // Offsets count the UTF-8 bytes the job file is written in. The +2 assumes every
                  // line ends with "\r\n"; other line endings move the blanked range off the line.
                  LineLength = LineLength + System.Text.Encoding.UTF8.GetByteCount(sLine) + 2;
                  Console.WriteLine(LineLength);

              }
              srFile.Close();
              // When no line matches, the file is left untouched.
              if (sfoundData == string.Empty) { return; }
              SelteTia.WipePortionOfFile(sJob, StartLoc, length);
          }

        public static void WipePortionOfFile(string sPath, int iStart, int iLenth)
        {
            Console.WriteLine(sPath + iLenth.ToString());
            // A space is one byte in UTF-8, so iLenth characters cover exactly iLenth bytes and
            // the file length does not change.
            string data = new string(' ', iLenth);

            // FileMode.Open throws if the file is missing. FileShare.ReadWrite lets other handles
            // stay open on the file during the write.
            FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BinaryWriter writer = new BinaryWriter(fs);

            // The offset is in bytes from the file start, as DeleteFeature computed it.
            writer.Seek(iStart, SeekOrigin.Begin);
            writer.Write(data.ToCharArray(), 0, iLenth);
            // Closing the writer flushes the spaces to disk.
            writer.Close();
            fs.Close();


            Console.WriteLine();

        }
        #endregion
    }

    /// <summary>
    /// Holds a mutable point in x/y/z form. Its fields are public and set directly by the WKT
    /// parsers.
    /// </summary>
    public class PT3D
    {
        public PT3D(double dx, double dy, double dz)
        {
            x = dx;
            y = dy;
            z = dz;

        }

        public double x; 
        public double y; 
        public double z;

        public string AsWKT(){
        // Writes "POINT(" without a space, the only form WKTtoPT strips. Values are rounded to
        // three decimals, so 1.23456 becomes 1.235.
        return("POINT(" + x.ToString("0.000", CultureInfo.InvariantCulture) + " " + y.ToString("0.000", CultureInfo.InvariantCulture) + " " + z.ToString("0.000", CultureInfo.InvariantCulture) + ")");
        }

    }


    public partial class KMTMaths
    {
        public static double GetDist(double x1, double y1, double x2, double y2)
        {
            double dx = 0;
            double dy = 0;

            dx = x1 - x2;
            dy = y1 - y2;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        public static double GetDist3d(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dx = 0;
            double dy = 0;
            double dz = 0;
            dx = x1 - x2;
            dy = y1 - y2;
            dz = z1 - z2;
            // Full straight-line distance. Example: (0,0,0) to (1,2,2) gives 3.
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        
        

        #region maths

        /// <summary>
        /// Divides by degrees per radian, about 57.2958, so 180 becomes π.
        /// </summary>
        public static double asRads(double dDegs) { return (dDegs / (360 / ( 2 * Math.PI))); }
        public static bool isOdd(int inumber)
        {
           // Dividing as decimal and flooring works for negatives too. Example: -3 gives
           // floor(-1.5) = -2, and -2*2 = -4 differs from -3, so the number is odd.
           if (Math.Floor((decimal)inumber / 2) * 2 != inumber)
            {
                return true;
            }

            else
            {
                return false;
            }
        }

        public static void BrgDistCalc2D(double e1, double n1, double radha, double hdist, ref double  nE, ref double  nN)
        {
         // radha is a bearing in radians measured clockwise from north (+y), so sin moves east and
         // cos moves north. Example: π/2 with hdist 10 adds 10 to e1 and almost nothing to n1.
         nE = e1 + Math.Sin(radha) * hdist;
        nN = n1 + Math.Cos(radha) * hdist;
        }
        
        public static double GetBearing(double x1, double y1, double x2, double y2)
        {
            // The result is in radians in the range [0, 2π), clockwise from +y, matching the angle
            // BrgDistCalc2D takes.
            double dx = x2 - x1;
            double dy = y2 - y1;
            double bearing = 0;

            try
            {
                if (dx == 0)
                {
                    // Identical points and points due north both return 0.
                    if (dy == 0) { return 0; }
                    if (dy > 0) { return 0; }
                    if (dy < 0) { return 180 * (Math.PI / 180); }
                }
                if (dy == 0)
                {
                    if (dx > 0) { return 90 * (Math.PI / 180); }
                    if (dx < 0) { return 270 * (Math.PI / 180); }
                }
                // Atan of |dx/dy| gives the angle from the north–south axis, and the quadrant
                // checks below move it into place. Example: (0,0) to (1,-1) gives π/4, then π −
                // π/4 = 3π/4 (135°).
                bearing = System.Math.Abs(Math.Atan(dx / dy));

                if (dx > 0 && dy < 0)
                {
                    bearing = ((180 * (Math.PI / 180)) - bearing);

                }

                if (dx < 0)
                {
                    if (dy < 0) { bearing = (180 * (Math.PI / 180)) + bearing; }
                    // Points to the north-west subtract from a full turn. Example: (0,0) to (-1,1)
                    // gives 2π − π/4 = 7π/4 (315°).
                    if (dy > 0) { bearing = ((360 * (Math.PI / 180)) - bearing);
                    }
                }
            }

            catch { bearing = 0; }
            return bearing;

        }


#endregion
    }
}
