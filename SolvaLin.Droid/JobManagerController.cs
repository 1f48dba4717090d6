/*
 * Lists the jobs stored as folders under the mobile data folder and lets the user add, select,
 * continue, finish, reopen and delete them. Job state lives on disk: each folder holds <job>.JFL,
 * one record per line, and a <job>.FIN file marks the job finished. The current job is kept under
 * "CurrentJob" in Job.preferences and mirrored to the CURRENTJOB config setting. tableItems is
 * shared with the adapter, and every refresh clears it, calls PopulateList, then
 * NotifyDataSetChanged. Continue runs a fixed sequence (queue check, save, schema, .ZMP
 * extraction, coordinate conversion, log) before closing, and at start-up any new CSV in Download
 * becomes a job first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using SelteTia;
using SolvaLin.Droid.Class;
using Newtonsoft.Json;

namespace SolvaLin.Droid
{
	[Activity(Label = "Job Manager")]
	public class JobManagerController : Activity
	{

        private ListView listView;
        private ImageButton AddJob;
        private JobManagerAdapter adapter;
        /// <summary>
        /// The adapter is built over this list, so it is only ever cleared and refilled, never
        /// replaced; the adapter sees the change once NotifyDataSetChanged is called.
        /// </summary>
        private List<TableItem> tableItems = new List<TableItem>();
        /// <summary>
        /// Folder name of the highlighted job. Null means nothing is selected, and Continue, Finish
        /// and Delete then show the "No Job" alert. It is set by a tap or by SelectCurrentJob, and
        /// cleared by SaveCurrentJob(null) and by deleting.
        /// </summary>
        private string _sSelectedJob = null;
        /// <summary>
        /// False hides finished jobs in the list; the tools menu toggles it.
        /// </summary>
        private bool _bShowFinished = false;
        private ISharedPreferences _prefs;
        /// <summary>
        /// The last description toast, kept so the next tap can cancel it before showing another.
        /// </summary>
        private Toast _toast;
        private bool _bFeatureDeleted;

        protected override void OnCreate(Bundle bundle)
		{

			base.OnCreate(bundle);
			SetContentView(Resource.Layout.JobManager);

			_prefs = GetSharedPreferences("Job.preferences", FileCreationMode.Private);

            // OnCreate already runs on the UI thread, where RunOnUiThread executes the action at
            // once, so the adapter exists before PopulateList fills tableItems below.
            RunOnUiThread(() =>
            {
                listView = FindViewById<ListView>(Resource.Id.listView);
                adapter = new JobManagerAdapter(this, tableItems);
                listView.ChoiceMode = ChoiceMode.Single;
                listView.Adapter = adapter;
                listView.ItemClick += OnListItemClick;
            });

			CreateNewJob();

			ImageButton toolsMenu = FindViewById<ImageButton>(Resource.Id.MenuJobManager);
			toolsHandler(toolsMenu);

			//Continue
			ImageButton contButton = FindViewById<ImageButton>(Resource.Id.bJobManContinue);
			// Continue applies the selected job and closes the screen; with no selection it only
			// shows the alert.
			contButton.Click += (c, d) =>
			{
                if(_sSelectedJob == null)
                {
                    alert();
                }
                else
                {
	                // This must run before SaveCurrentJob, because it compares the stored
	                // CurrentJob with the selection; after saving they would match and no marker
	                // would be queued.
	                CheckAutoQueJobOnChange(_sSelectedJob);
	                SaveCurrentJob(_sSelectedJob);
	                // Copies the job's FeatureList from the first JFL line into the SCHEMA
	                // setting.
	                ExtractedCurrentFeatures(_sSelectedJob);
                    // Uses the _sSelectedJob field, not the argument passed to the other steps.
                    CheckForZipFiles();
                    // Rewrites latitude/longitude geometry in the JFL as projected coordinates,
                    // after any archives are unpacked.
                    CheckGEOMValues(_sSelectedJob);

	                ISharedPreferences savedd = GetSharedPreferences("Job.preferences", FileCreationMode.Private);

					ISharedPreferences versionSettings = GetSharedPreferences("Version.preferences", FileCreationMode.Private);

					// The job name is read back from the preferences that SaveCurrentJob just
					// committed, together with the stored version number.
					SelteTia.SelteTia.LogJFLData(savedd.GetString("CurrentJob",""), versionSettings.GetString("VersionNumber", ""));

	            	Finish();
                }	
			};

			//Finish job
			ImageButton finishButton = FindViewById<ImageButton>(Resource.Id.bJobManFinish);
			// The Finish button acts as a toggle: a finished job is offered back as ongoing, any
			// other job is offered to be finished.
			finishButton.Click += (c, d) =>
			{
                if(_sSelectedJob == null)
                {
                    alert();
                }
                else
                {
                    if(IsJobFinshed())
                        FinishJobOnGoing(_sSelectedJob);
                    else
                        FinishCurrentJob(_sSelectedJob);
                }
			};

            // Runs before PopulateList so that jobs built from CSV files appear in the first
            // listing.
            ChechForCSVFiles();

            PopulateList(_bShowFinished);
		}

        /// <summary>
        /// Scans the job's JFL for _GEOM values in POINT or LINESTRING form and converts any point
        /// that looks like degrees into projected coordinates. Each changed line is recorded as an
        /// original/updated pair while reading, and after the reader is closed the whole file is
        /// read again, each original line is replaced and the text is written back. Lines with no
        /// _GEOM, another geometry type or no convertible point stay as they are.
        /// </summary>
        private void CheckGEOMValues(string sSeletcedJob)
        {
            List<string> originalLines = new List<string>();
            List<string> updatedLines = new List<string>();
            string sFilename = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sSeletcedJob + "/" + sSeletcedJob + ".JFL";

            StreamReader theFile = new StreamReader(sFilename);

            string thisLine;
            while ((thisLine = theFile.ReadLine()) != null)
            {
                string thisGeom = SelteTia.SelteTia.ExtractJSONfield("_GEOM", thisLine);
                if (thisGeom != "")
                {
                    double dEasting = 0, dNorth = 0, dLevel = 0;
                    List<PT3D> points = new List<PT3D>();
                    List<PT3D> updatedPoints = new List<PT3D>();
                    // Set once any point of this line is converted; only then is the line
                    // rewritten.
                    bool bConverted = false;
                    string sWKT = "";

                    if (thisGeom.StartsWith("POINT"))
                    {
                        points.Add(SelteTia.SelteTia.WKTtoPT(thisGeom));
                    }
                    if (thisGeom.StartsWith("LINESTRING"))
                    {
                        SelteTia.SelteTia.WKTtoPTS(thisGeom, points);
                    }
                    // Points are converted one by one, so a LINESTRING that mixes degree and
                    // projected points converts only the degree ones and keeps the rest in order.
                    foreach (PT3D thisPt in points)
                    {
                        // A 0,0 point is treated as unset and is never converted; like a point
                        // already projected, it is kept as it is.
                        PT3D newPt = thisPt;
                        if (!((thisPt.x == 0) && (thisPt.y == 0)))
                        {
                            // Both values below 180 in magnitude are taken as longitude (x) and
                            // latitude (y). For example POINT(-1.5 52.3 10) is converted, while
                            // POINT(430000 250000 10) fails the test and is kept.
                            if ((System.Math.Abs(thisPt.x) < 180) && (System.Math.Abs(thisPt.y) < 180))
                            {
                                ConvetCoord(thisPt, out dEasting, out dNorth, out dLevel);
                                newPt = new PT3D(dEasting, dNorth, dLevel);
                                bConverted = true;
                            }
                        }
                        updatedPoints.Add(newPt);
                    }
                    if (bConverted)
                    {

                        // Several points are written back as one WKT via PTStoWKT; a single point
                        // uses its own AsWKT.
                        if (updatedPoints.Count > 1)
                        {
                            sWKT = SelteTia.SelteTia.PTStoWKT(updatedPoints, false);
                        }
                        else
                        {
                            sWKT = updatedPoints[0].AsWKT();
                        }
                        originalLines.Add(thisLine);
                        // Only the _GEOM text inside the line is swapped; the other fields of the
                        // record keep their text.
                        thisLine = thisLine.Replace(thisGeom, sWKT);
                        updatedLines.Add(thisLine);
                    }
                }
            }
            // The reader is closed first so the file is not held open while it is written back.
            theFile.Close();
            theFile.Dispose();
            if (updatedLines.Count > 0)
            {
                string fdata = File.ReadAllText(sFilename);
                for (int i = 0; i < updatedLines.Count; i++)
                {
                    // Replace acts on every occurrence, so identical lines in the file all take
                    // the same updated text.
                    fdata = fdata.Replace(originalLines[i], updatedLines[i]);
                
                }
                File.WriteAllText(sFilename, fdata);
            }
        }

        /// <summary>
        /// Builds a new UKCoordSys for each point, loads the PROJECTION setting and the OSTN02.TRN
        /// grid from the resources folder, then passes y as latitude, x as longitude and z as
        /// altitude.
        /// </summary>
        private void ConvetCoord(PT3D pt, out double dEast, out double dNorth, out double dLevel)
        {

            SelteTia.UKCoordSys transform = new SelteTia.UKCoordSys();
            string sProj = SelteTia.SelteTia.GetConfigSetting("PROJECTION");
            string sAltType = SelteTia.SelteTia.GetConfigSetting("HEMCODE");
            transform.SetCoordSystem(sProj, SelteTia.SelteTia.GetResourcesFolder() + "/OSTN02.TRN");
            transform.LatLngAltToENZ(pt.y, pt.x, pt.z, out dEast, out dNorth, out dLevel);

        }


        /// <summary>
        /// Extracts every file in the selected job folder whose path contains ".ZMP", matched
        /// case-sensitively, into the OS folder.
        /// </summary>
        private void CheckForZipFiles()
        {
            string[] files = System.IO.Directory.GetFiles(SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sSelectedJob);
            foreach (string file in files)
            {
                if (file.Contains(".ZMP"))
                {
                    ExtractZMPFile(file);

                }
            }

        }

        // ReSharper disable once InconsistentNaming
        public void ExtractZMPFile(string archiveFilenameIn)
        {
            // must be set to encoding in effect when file zipped
            ZipStrings.CodePage = 0;

            // All archive entries are extracted relative to this folder.
            string outFolder = SelteTia.SelteTia.GetOSFolder();

            // The archive is opened once just to list its folders, and those folders are removed
            // first so their extracted content replaces old data rather than merging with it.
            List<string> dircList = ListFoldersInZip(archiveFilenameIn);
            DeleteExisitingJobWMSData(dircList);

            ZipFile zf = null;
            try
            {
                // This stream belongs to zf; IsStreamOwner in the finally block makes Close shut
                // it as well.
                FileStream fs = File.OpenRead(archiveFilenameIn);
                zf = new ZipFile(fs);
                foreach (ZipEntry zipEntry in zf)
                {
                    // Directory entries are created here (a file's own folder also below). The root
                    // entry "/" is skipped and so is any path that resolves outside the output folder.
                    if (!zipEntry.IsFile)
                    {
                        // Ignore directories
                        if (zipEntry.Name != @"/")
                        {
                            string dirPath = Path.Combine(outFolder, zipEntry.Name);
                            // A directory entry whose resolved path lies outside outFolder is not
                            // created.
                            if (IsWithinFolder(outFolder, dirPath))
                            {
                                Directory.CreateDirectory(dirPath);
                            }
                        }

                        continue;
                    }
                    String entryFileName = zipEntry.Name;

                    string fullZipToPath = Path.Combine(outFolder, entryFileName);
                    // A file entry whose resolved path lies outside outFolder is skipped, so names
                    // with ".." cannot write elsewhere.
                    if (!IsWithinFolder(outFolder, fullZipToPath))
                    {
                        continue;
                    }

                    // The parent folder is created here because an archive may list a file before
                    // its folder entry, or have no folder entry for it.
                    Directory.CreateDirectory(Path.GetDirectoryName(fullZipToPath));
                    byte[] buffer = new byte[4096];     // 4K is optimum
                    Stream zipStream = zf.GetInputStream(zipEntry);

                    // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                    // of the file, but does not waste memory.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    // Set just before closing, so the file stream opened above is released along
                    // with the archive, also when extraction throws.
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }

            // Once extraction is done, RunningSide.TXT in the job cache folder is removed.
            SelteTia.SelteTia.DeleteFile(SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + @"/RunningSide.TXT");

        }

        /// <summary>
        /// Resolves both paths to full form and gives the base a trailing separator before the
        /// prefix test, so "/data/os" does not match "/data/osx/a". The base folder itself gives
        /// false, because the trimmed path "/data/os" does not start with "/data/os/". An empty or
        /// null base means the current folder.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the names of directory entries only; a file whose folder has no directory entry
        /// of its own adds nothing, so that folder is not cleared beforehand.
        /// </summary>
        private List<string> ListFoldersInZip(string sZip)
        {
            List<string> ZippedFolders = new List<string>();
            using (FileStream fs = new FileStream(sZip, FileMode.Open, FileAccess.Read))
            {
                using (var zf = new ZipFile(fs))
                {
                    foreach (ZipEntry ze in zf)
                    {
                        if (ze.IsDirectory)
                            ZippedFolders.Add(ze.Name);
                    }
                }
            }
            return ZippedFolders;
        }


        /// <summary>
        /// Recursively deletes each listed archive folder under the OS folder. The root "/" and any
        /// path resolving outside the OS folder are passed over, and a failed delete is caught so
        /// extraction still goes ahead.
        /// </summary>
        private void DeleteExisitingJobWMSData(List<string> zipDircs)
        {
            string sRootFolder = SelteTia.SelteTia.GetOSFolder();

            foreach (string dircSuffix in zipDircs)
            {
                string sDir = Path.Combine(sRootFolder, dircSuffix);
                if (sDir != @"/" && IsWithinFolder(sRootFolder, sDir))
                {
                    if (Directory.Exists(sDir))
                    {
                        try
                        {
                            Directory.Delete(sDir, true);
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// On Yes, removes the .FIN marker so the job counts as ongoing again, makes it the current
        /// job and refreshes the list; No just closes the dialog.
        /// </summary>
        private void FinishJobOnGoing(string sSelectedJob)
		{
			// if on going job has been finished, can use tools menue to switch to Finished items
			AlertDialog.Builder alert = new AlertDialog.Builder(this);

			alert.SetTitle("Do you want to make this job ongoing?");

			alert.SetPositiveButton("Yes", (senderAlert, args) =>
			 {
                string sDir = SelteTia.SelteTia.GetMobileDataFolder() + "/";
				// The path uses the _sSelectedJob field, while the current-job save below uses the
				// argument.
				string sFIN = sDir + _sSelectedJob + "/" + _sSelectedJob + ".FIN";
				//Delete FIN file
				if (File.Exists(sFIN))
				{
					SelteTia.SelteTia.DeleteFile(sFIN);
				}
				OngoingJobsCount();
				SaveCurrentJob(sSelectedJob);

				tableItems.Clear();
				PopulateList(_bShowFinished);
				adapter.NotifyDataSetChanged();

			});

			alert.SetNegativeButton("No", (senderAlert, args) =>
			{
				// Left blank to close the dialog
			});

			alert.Show();

		}

        /// <summary>
        /// A job is finished exactly when &lt;job&gt;/&lt;job&gt;.FIN exists in the mobile data
        /// folder.
        /// </summary>
        private bool IsJobFinshed()
        {
            string sDir = SelteTia.SelteTia.GetMobileDataFolder() + "/";

            if (File.Exists(sDir + _sSelectedJob + "/" + _sSelectedJob + ".FIN"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first JFL line whose _CLASS equals "ponpipe" case-insensitively;
        /// FinishCurrentJob then sends the job's data out.
        /// </summary>
        private bool CheckJobIsPON()
        {
            StreamReader sr = new StreamReader(SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sSelectedJob + "/" + _sSelectedJob + ".JFL");
            //loop through JSLs in the JFL.
            string sThisLine;
            //Loop through the file
            while ((sThisLine = sr.ReadLine()) != null)
            {
                // extract _CLASS if not empty
                string c = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sThisLine).ToLower();

                if (c == "ponpipe")
                {
                    sr.Close();
                    return true;
                }
            }
            sr.Close();
            sr.Dispose();

            return false;

        }


        // with import from csv will have to crealte job and jfl in jobs in point
        private void ChechForCSVFiles()
        {
            // Each CSV in the public Download folder becomes a job once; a sidecar file
            // "<name>_JFl.txt" written after conversion marks it as done.
            string path = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Download");

            string[] files = Directory.GetFiles(path, "*.csv");

            if (files.Length == 0)
            {
                return;
            }
            foreach (string file in files)
            {
                // For example survey.csv is checked against survey_JFl.txt in the same folder.
                string JFLFile = Path.Combine(path, System.IO.Path.GetFileName(System.IO.Path.GetFileNameWithoutExtension(file)) + "_JFl.txt");
                if (!File.Exists(JFLFile))
                {
                    CreateCSVJob(file, path);

                }

            }

        }



        /// <summary>
        /// The job folder and JFL take the CSV's name without extension. The folder is created and
        /// filled only when it does not exist yet, so an existing job with that name is never
        /// overwritten.
        /// </summary>
        private void CreateCSVJob(string file, string downlaodPath)
        {
            // create new job files get filename drop extension add to mobile data folder
            string sNewJob = SelteTia.SelteTia.GetMobileDataFolder() + "/" + System.IO.Path.GetFileName(System.IO.Path.GetFileNameWithoutExtension(file));

            string sNewJFL = Path.Combine(sNewJob, System.IO.Path.GetFileNameWithoutExtension(file) + ".JFL");

            if (!System.IO.Directory.Exists(sNewJob))
            {
                System.IO.Directory.CreateDirectory(sNewJob);
                //loop forms file get points create json strings of sl body for jsl
                ReadCSVFile(file, sNewJFL, downlaodPath);

            }
        }
        /// <summary>
        /// Only lines with at least four commas, so five or more fields, are used, and the first
        /// such line is taken as a header and skipped. Each later line becomes one record: field 0
        /// is the _FOID, fields 1 to 3 go into a POINT(x y z) _GEOM, and field 4 is the _CLASS. For
        /// example "P1,-1.5,52.3,10,Valve" gives a record with POINT(-1.5 52.3 10). Degree values
        /// like these are projected later by CheckGEOMValues when the job is continued.
        /// </summary>
        private void ReadCSVFile(string csvfile, string jfl, string downloadPath)
        {
            string strLine = "";

            int rCount = 0;

            using (var stream = File.OpenRead(csvfile))
            using (var reader = new StreamReader(stream))
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (SelteTia.SelteTia.getCharCount(line, ",") >= 4)
                    {
                        rCount += 1;
                        if (rCount > 1)
                        {

                            // The record's opening brace is placed in front of the first key, and
                            // the closing brace and line break come after the _CLASS pair.
                            strLine = strLine + SelteTia.SelteTia.MKJsonPair("{_FOID", SelteTia.SelteTia.getCSVField(0, line, ",")) + ",";
                            strLine = strLine + SelteTia.SelteTia.MKJsonPair("_GEOM", "POINT(" + SelteTia.SelteTia.getCSVField(1, line, ",") + " " + SelteTia.SelteTia.getCSVField(2, line, ",") + " " + SelteTia.SelteTia.getCSVField(3, line, ",") + ")") + ",";
                            strLine = strLine + SelteTia.SelteTia.MKJsonPair("_CLASS", SelteTia.SelteTia.getCSVField(4, line, ",")) + "},\r\n";
                        }
                    }
                }
            }

            //Remove comma at the end of string.
            strLine = strLine.TrimEnd(',');

            //Write the Data into JFL file.
            System.IO.File.WriteAllText(jfl, strLine);

            // Create JFL text file in the download directory so the CSV is not processed again
            System.IO.File.WriteAllText(System.IO.Path.Combine(downloadPath + @"/" + System.IO.Path.GetFileName(System.IO.Path.GetFileNameWithoutExtension(csvfile)) + "_JFl.txt"), "Exists");

        }

        /// <summary>
        /// Runs each time the window regains focus, including after a dialog closes or DataEntry
        /// returns, so the highlight follows the stored current job.
        /// </summary>
        public override void OnWindowFocusChanged(bool hasFocus)
        {
            //Load previously selected Job
            if (hasFocus)
            {
                SelectCurrentJob();
            }
        }

        /// <summary>
        /// Highlights the row whose heading equals the stored CurrentJob and selects it. When
        /// nothing is stored, or that job is not listed (a finished job while they are hidden), the
        /// selection is left as it was.
        /// </summary>
        private void SelectCurrentJob()
        {
            string job = _prefs.GetString("CurrentJob", "");

            for (int i = 0; i < tableItems.Count; i++)
            {
                if (tableItems[i].Heading == job)
                {
                    //Highlight Cell
                    listView.RequestFocusFromTouch();
                    listView.SetSelection(i);
                    _sSelectedJob = tableItems[i].Heading;

                }

            }
        }

        /// <summary>
        /// Reads only the first JFL line and, when its FeatureList field is non-empty, stores it as
        /// the SCHEMA setting. A missing file or an empty field leaves SCHEMA unchanged, and errors
        /// are written to the debug log rather than thrown.
        /// </summary>
        protected void ExtractedCurrentFeatures(string sSelectedJob)
        {
            try
            {
                string sFilename = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sSelectedJob + "/" + sSelectedJob + ".JFL";

                if (!File.Exists(sFilename))
                {
                    return;
                }

                StreamReader theFile = new StreamReader(sFilename);
                string firstLine = theFile.ReadLine();
                theFile.Close();
                theFile.Dispose();
                string featureList = SelteTia.SelteTia.ExtractJSONfield("FeatureList", firstLine);

                if (featureList == "")
                {
                    return;
                }

                SelteTia.SelteTia.SetConfigSetting("SCHEMA", featureList);
            }
            catch (Exception e)
            {
                SelteTia.SelteTia.WriteToDebug("ExtractedCurrentFeatures: " + e.Message);
            }
        }

        protected void alert()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle("No Job has been selected");
            alert.SetPositiveButton("Okay", (senderAlert, args) =>
            {
            });

            // The dialog is shown through RunOnUiThread, so callers on any thread can use it.
            RunOnUiThread(() => {
                alert.Show();
            });
        }

        /// <summary>
        /// Appends one row per subfolder of the mobile data folder and never clears tableItems, so
        /// callers clear it first. Each row shows status, age and JFL size, and keeps the first JFL
        /// line for the description toast. Finished jobs are left out unless bShowFinished is true.
        /// </summary>
        protected void PopulateList(bool bShowFinished)
        {
            //Loop through directories
            string[] directories = Directory.GetDirectories(SelteTia.SelteTia.GetMobileDataFolder() + "/");

            foreach (string dir in directories)
            {
                string jobStatus = "Ongoing";
                string jobName = System.IO.Path.GetFileName(dir);
                string FIN = dir + "/" + jobName + ".FIN";
                string JFL = dir + "/" + jobName + ".JFL";
                // If the '.FIN' file exists update the Job status to "FINISHED" else it is "ONGOING"
                if (File.Exists(FIN))
                {
                    jobStatus = "Finished";
                }

                // Size in whole kilobytes with a floor of 1, so 2500 bytes shows as 2Kb and 500
                // bytes, which gives 0, shows as 1Kb.
                long fileSize = SelteTia.SelteTia.GetFileLength(JFL) / 1024;

                if (fileSize == 0)
                {
                    fileSize = 1;
                }

                string sJobDesc = "";
                if (File.Exists(JFL))
                {
                    // The first JFL line is kept as the row's FieldDefinition. Its JobDesc field
                    // is shown as a toast when the row is tapped. An empty JFL (a CSV with only a
                    // header makes one) gives an empty description.
                    sJobDesc = File.ReadLines(JFL).FirstOrDefault() ?? "";
                }

                DateTime creationDate = File.GetCreationTime(dir);

                TimeSpan span = DateTime.Now - creationDate;
                // Whole days since the folder was created; 36 hours shows as " 1 Days".
                string jobAge = String.Format(" {0} Days", span.Days);

                if (!bShowFinished)
                {
                    // Don't show finished job in current view
                    if (jobStatus == "Finished")
                    {
                        Console.WriteLine("finished");
                    }
                    else
                    {
                        tableItems.Add(new TableItem()
                        {
                            Heading = Path.GetFileName(dir),
                            FieldValue = jobStatus + " " + jobAge + " " + fileSize.ToString() + "Kb",
                            FieldDefinition = sJobDesc
                        });

                    }
                }
                else
                {
                    // Mix all job
                    tableItems.Add(new TableItem()
                    {
                        Heading = Path.GetFileName(dir),
                        FieldValue = jobStatus + " " + jobAge + " " + fileSize.ToString() + "Kb",
                        FieldDefinition = sJobDesc
                    });
                }
            }
        }

        /// <summary>
        /// Hooks the Add button to DataEntryController with NewJob set and IsSetting 2, under
        /// request code 1; the new job name comes back through OnActivityResult.
        /// </summary>
        protected void CreateNewJob()
        {
            //Add Job button
            AddJob = FindViewById<ImageButton>(Resource.Id.bJobManAddJob);
            AddJob.Click += (c, d) =>
            {
                var nextScreen = new Intent(this, typeof(DataEntryController));

                nextScreen.PutExtra("NewJob", true);

                nextScreen.PutExtra("IsSetting", 2);

                StartActivityForResult(nextScreen, 1);

                // Animation effect
                OverridePendingTransition(Resource.Animation.fadeup, Resource.Animation.fadedown);
            };
        }

        // Tools functionality herer
        public void toolsHandler(ImageButton showPopupMenu)
        {

            // A new popup is built on each click. Items are matched by title text, so titles in
            // popdown_menu must equal these strings exactly; any other item does nothing.
            showPopupMenu.Click += (s, arg) =>
            {
                PopupMenu popup = new PopupMenu(this, showPopupMenu);
                popup.Inflate(Resource.Menu.popdown_menu);

                popup.MenuItemClick += (s1, arg1) =>
                {
                    string sMenuItem = arg1.Item.TitleFormatted.ToString();

					switch (sMenuItem)
                    {

                        // The break inside the first branch stops the second check from turning
                        // the view straight back.
                        case "Show all/ Hide finished":
                            //Show Finished button
                            if (!_bShowFinished)
                            {
                                _bShowFinished = true;
                                tableItems.Clear();
                                PopulateList(_bShowFinished);
                                adapter.NotifyDataSetChanged();
                                break;
                            }

                            // This checks whehter view is of show all or on-going
                            if (_bShowFinished)
                            {
                                _bShowFinished = false;

                                tableItems.Clear();
                                PopulateList(_bShowFinished);
                                adapter.NotifyDataSetChanged();
                            }
                            break;

                        // Deleting requires a selection and asks for confirmation first.
                        case "Delete job":
                            //Delete finished button
                            if (_sSelectedJob == null)
                            {
                                alert();

                            }
                            else
                            {
                                DeleteCurrentJob(_sSelectedJob);
                            }
                            break;

						case "Delete all finished":

							// Works without a selection and asks for confirmation first.
							DeleteAllFinishedJobs();
							break;

                        default:
                            break;
                    }

                };

                popup.DismissEvent += (s2, arg2) =>
                {
                    Console.WriteLine("menu dismissed");
                };

                popup.Show();
            };
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// Any OK result is taken as a newly created job, whatever the request code. Its name is
        /// stored as the current job, so the next focus change highlights it through
        /// SelectCurrentJob.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode == Result.Ok)
            {
                // A result without a JobName extra uses the fallback text as the job name.
                var sNewJob = data.GetStringExtra("JobName") ?? "Data not available";

                RunOnUiThread(() =>
                {
                    tableItems.Add(new TableItem { Heading = sNewJob });
                    tableItems.Clear();
                    PopulateList(_bShowFinished);
                    adapter.NotifyDataSetChanged();
                     
                });

                ISharedPreferences savedd = GetSharedPreferences("Job.preferences", FileCreationMode.Private);
                ISharedPreferencesEditor job = savedd.Edit();
                job.PutString("CurrentJob", sNewJob);
                job.Commit();

                SelteTia.SelteTia.SetConfigSetting("CURRENTJOB", sNewJob);

            }
        }

        /// <summary>
        /// Stores the tapped job as the selection and shows its description; nothing is saved until
        /// Continue.
        /// </summary>
        protected void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            RunOnUiThread(() =>
            {
                _sSelectedJob = tableItems[e.Position].Heading;
                adapter.NotifyDataSetChanged();
            });
            DisplayJobDesc(tableItems[e.Position].FieldDefinition);
        }

        /// <summary>
        /// Cancels any shown toast so rapid taps do not queue messages, then shows JobDesc from the
        /// job's first JFL line when it is non-empty.
        /// </summary>
        private void DisplayJobDesc(string fieldDefinition)
        {
            // Cancel previous toasts if there is any
            if (_toast != null)
            {
                _toast.Cancel();

            }
            string sJobDesc = SelteTia.SelteTia.ExtractJSONfield("JobDesc", fieldDefinition);

            if (sJobDesc != "")
            {
                _toast = Toast.MakeText(this, sJobDesc, ToastLength.Long);
                _toast.Show();
            }

        }

        /// <summary>
        /// On Yes, marks the job finished, sends its data when it is a PON job, appends a finish
        /// time and queues an outbox marker. It then adds a job summary at the last saved location
        /// when JOBSUM is "Yes", and clears the current job last.
        /// </summary>
        protected void FinishCurrentJob(string selectedJob)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Do you want to finish this item?");

            alert.SetPositiveButton("Yes", (senderAlert, args) =>
            {
                //Create .FIN file
                using (StreamWriter fin = new StreamWriter(SelteTia.SelteTia.GetMobileDataFolder() + "/" + selectedJob + "/" + selectedJob + ".FIN", true))
                {
                    fin.WriteLine("Finished");
                    fin.Close();
                }

                if (CheckJobIsPON())
                {
                    SendJsonData();
                }

                OngoingJobsCount();
                // Appends the FinishedTime record to the JFL and writes the outbox marker for this
                // job.
                SetJobFinishTimeStamp(selectedJob);

                //Save location data in the Job Summary
                ISharedPreferences tPreviousLocation = this.GetSharedPreferences("Location.preferences", FileCreationMode.Private);
                string sEasting = tPreviousLocation.GetString("Easting", "");
                string sNorthing= tPreviousLocation.GetString("Northing", "");
                string sLevel   = tPreviousLocation.GetString("Level", "");

                PT3D jobPoint = new PT3D(SelteTia.SelteTia.ToDouble(sEasting), SelteTia.SelteTia.ToDouble(sNorthing), SelteTia.SelteTia.ToDouble(sLevel));
                if (SelteTia.SelteTia.GetConfigSetting("JOBSUM") == "Yes")
                {
                    SelteTia.KMTUserFeatures.CompileJsonDataOfJobSummary(selectedJob, jobPoint.AsWKT());
                }


                //Remove current job at last the status bar will update and clean up features not finished.
                //This need to be at the end if not will cause features not to update
                SaveCurrentJob(null);

                tableItems.Clear();
                PopulateList(_bShowFinished);
                adapter.NotifyDataSetChanged();
            });

            alert.SetNegativeButton("No", (senderAlert, args) =>
            {
                // Left blank to close the dialog

            });

            RunOnUiThread(() => {
                alert.Show();
            });
        }

        /// <summary>
        /// Builds one payload from the selected job's JFL. The "ponpipe" line fills the header
        /// fields, and a later one would overwrite them. Each "increment" or "increments" line adds
        /// one SurveyIncrement. The payload is serialised with Json.NET and handed to another app
        /// as an intent extra.
        /// </summary>
        private void SendJsonData()
        {

            ZALTEVIAData jSonData = new ZALTEVIAData();

            // Open the job file
            StreamReader theFile = new StreamReader(SelteTia.SelteTia.GetMobileDataFolder() + "/" + _sSelectedJob + "/" + _sSelectedJob + ".JFL");

            string sThisLine;

            //Loop through the file
            while ((sThisLine = theFile.ReadLine()) != null)
            {

                // extract _CLASS
                string sClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", sThisLine).ToLower(); // This is to determine whether it is PONPipe or increments

                if (sClass == "ponpipe")
                {
                    // Whole seconds since the Unix epoch, written into "/Date(n)/" text; 1000
                    // seconds gives "/Date(1000)/".
                    long unixTimestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds;

                    jSonData.PON = SelteTia.SelteTia.ExtractJSONfield("PON", sThisLine);
                    jSonData.CommentsSideA = "This is a demo";
                    jSonData.CommentsSideB = "This is a demo";
                    jSonData.DisplayName = "";
                    jSonData.Username = "devtest@customer.example";
                    jSonData.StartedAt = "/Date(" + unixTimestamp.ToString() + ")/";
                    jSonData.LastUpdate = "/Date(" + unixTimestamp.ToString() + ")/";
                    jSonData.Latitude = "0.0";
                    jSonData.Longitude = "0.0";

                    jSonData.Processed = "false";
                    jSonData.SubmitedAt = "";
                    jSonData.Submited = "false";

                    jSonData.SurveyGuidID = "";
                    jSonData.SurveyID = "";
                    jSonData.PONBatchID = "0";
                    jSonData.Version = "1";

                }

                if (sClass == "increment" || sClass == "increments")
                {
                    string sSide = SelteTia.SelteTia.ExtractJSONfield("RunningSide", sThisLine);

                    string Proxmity = SelteTia.SelteTia.ExtractJSONfield("Proxmity", sThisLine);

                    string Cellars = SelteTia.SelteTia.ExtractJSONfield("Cellars", sThisLine);


                    // Only the part before the first '|' is kept, so "Left|2" becomes "Left"; the
                    // same applies to Proxmity and Cellars.
                    if (sSide.Contains('|'))
                    {
                        sSide = sSide.Split('|')[0];
                    }

                    if (Proxmity.Contains('|'))
                    {
                        Proxmity = Proxmity.Split('|')[0];
                    }

                    if (Cellars.Contains('|'))
                    {
                        Cellars = Cellars.Split('|')[0];
                    }

                    SurveyIncrement realData = new SurveyIncrement();
                    realData.SurveyIncrementGuidID = "";
                    realData.SurveyIncrementID = "0";
                    realData.SurveyGuidID = "";
                    realData.Side = sSide;
                    realData.Deleted = "false";
                    realData.IncrementNumber = SelteTia.SelteTia.ExtractJSONfield("IncrementNo", sThisLine);
                    realData.Length = SelteTia.SelteTia.ExtractJSONfield("IncrementLength", sThisLine);
                    realData.Properties = SelteTia.SelteTia.ExtractJSONfield("PropertyCount", sThisLine);
                    realData.Proximity = Proxmity;
                    realData.Cellars = Cellars;
                    realData.OpenGround = "";
                    realData.IsValid = "false";
                    realData.IsChanged = "false";
                    realData.IsInDesignMode = "false";

                    jSonData.SurveryIncrement.Add(realData);

                }



            }

            theFile.Close();
            theFile.Dispose();

            string jsonData = JsonConvert.SerializeObject(jSonData);

            try
            {
                var intent = new Intent();

                // The package name can be found under Preferences>Applications
                intent = this.PackageManager.GetLaunchIntentForPackage("co.uk.zaltevia.mywork.dev");
                // GetLaunchIntentForPackage returns null when that app is missing, so PutExtra
                // then throws and the catch below leaves the data unsent.
                intent.PutExtra("ZALTEVIA.MRPS.Payload", jsonData); // we could add string in AndroidManifest in future versions
                this.StartActivity(intent);

            }
            catch (Exception)
            {
                // MyWork not installed.
            }


        }

        /// <summary>
        /// Adds the finish time as a new line at the end of the JFL, then queues the job in the
        /// outbox.
        /// </summary>
        protected void SetJobFinishTimeStamp(string sJobName)
        {
            string sFilename = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJobName + "/" + sJobName + ".JFL";

            string finishTime = SelteTia.SelteTia.MKJsonPair("FinishedTime", SelteTia.SelteTia.StandardDateAndTime());

            SelteTia.SelteTia.AppendLine(sFilename, finishTime);

            CreateMarkerFile(sJobName);
        }

        protected void CreateMarkerFile(string sMarkerName)
        {
            // Create new markerfile
            using (System.IO.StreamWriter file = System.IO.File.CreateText(SelteTia.SelteTia.GetOutBoxFolder() + "/" + sMarkerName + ".MRK"))
            {
                // Writes <job>.MRK in the outbox; CreateText overwrites, so repeated calls leave a
                // single marker per job.
                file.WriteLine("Post Me");
            }
        }

        /// <summary>
        /// Counts job folders minus .FIN files found inside them; five folders of which two hold a
        /// .FIN give 3. Any exception is logged and 0 is returned.
        /// </summary>
        public int OngoingJobsCount()
        {
            string sJobFolder = SelteTia.SelteTia.GetMobileDataFolder() + "/";

            List<string> finList = new List<string>();

            string[] directories = Directory.GetDirectories(sJobFolder);
            int job;

            try
            {
                string[] alldirs = Directory.GetDirectories(sJobFolder);

                // Check for .FIN files
                for (job = 0; job < alldirs.Length; job++)
                {

                    foreach (string f in Directory.GetFiles(alldirs[job], "*.FIN"))
                    {
                        finList.Add(f);
                    }

                }

                // Count of unfinished jobs
                job = directories.Count() - finList.Count();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);

                return 0;
            }

            return job;
        }

        /// <summary>
        /// Writes the job name to both Job.preferences and the CURRENTJOB setting. Passing null
        /// also clears the selection field; any other value leaves the field as it is. Errors go to
        /// the debug log.
        /// </summary>
        protected void SaveCurrentJob(string selectedJob)
        {

            try
            {
                ISharedPreferences saved = GetSharedPreferences("Job.preferences", FileCreationMode.Private);
                ISharedPreferencesEditor currentJob = saved.Edit();
                currentJob.PutString("CurrentJob", selectedJob);

                SelteTia.SelteTia.SetConfigSetting("CURRENTJOB", selectedJob);

                currentJob.Commit();

                if (selectedJob == null)
                {
                    _sSelectedJob = null;
                }
            }

            catch (Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("SaveCurrentJob: " + ex.Message);
            }

        }


        protected void CheckAutoQueJobOnChange(string selectedJob)
        {
            try
            {
                // This local shadows the _prefs field and reads the same preferences file.
                ISharedPreferences _prefs = GetSharedPreferences("Job.preferences", FileCreationMode.Private);

                // A marker is queued only when switching to a different job and ALWAYSSYNC is
                // exactly "True".
                if ((_prefs.GetString("CurrentJob", "") != _sSelectedJob && SelteTia.SelteTia.GetConfigSetting("ALWAYSSYNC") == "True"))
                {
                    CreateMarkerFile(selectedJob);
                }
            }
            catch(Exception ex)
            {
                SelteTia.SelteTia.WriteToDebug("CheckAutoQueJobOnChange: " + ex.Message);
            }
        }


        /// <summary>
        /// On Yes, deletes the folder's files, then its subfolders recursively, then the folder
        /// itself. It clears the selection and the stored current job even when another job was the
        /// stored one, then refreshes the list.
        /// </summary>
        protected void DeleteCurrentJob(string selectedJob)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Do you want to delete this item?");

            alert.SetPositiveButton("Yes", (senderAlert, args) =>
            {
                System.IO.DirectoryInfo di = new DirectoryInfo(SelteTia.SelteTia.GetMobileDataFolder() + "/" + selectedJob);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }

                Directory.Delete(SelteTia.SelteTia.GetMobileDataFolder() + "/" + selectedJob);

                _sSelectedJob = null;

                SaveCurrentJob(_sSelectedJob);

                tableItems.Clear();
                PopulateList(_bShowFinished);
                adapter.NotifyDataSetChanged();
            });

            alert.SetNegativeButton("No", (senderAlert, args) =>
            {
                alert.Dispose();
            });

            alert.Show();

        }

		/// <summary>
		/// On Yes, recursively deletes every job folder holding &lt;folder&gt;.FIN with matching
		/// case, then clears the current job whatever it was and refreshes the list.
		/// </summary>
		protected void DeleteAllFinishedJobs()
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(this);

			alert.SetTitle("Do you want to delete all Finished Jobs?");

			alert.SetPositiveButton("Yes", (senderAlert, args) =>
			{
				// find each finished folder and delete it
					System.IO.DirectoryInfo di = new DirectoryInfo(SelteTia.SelteTia.GetMobileDataFolder());

					// A folder is removed when it holds <job>.FIN, as IsJobFinshed tells a finished job.
					foreach (DirectoryInfo dir in di.GetDirectories())
					{
						foreach (FileInfo file in dir.GetFiles())
						{
							if(file.Name == dir.Name + ".FIN")
								dir.Delete(true);
						}
					}

					// Done even when the stored current job was not a finished one.
					SaveCurrentJob(null);

					tableItems.Clear();

					PopulateList(_bShowFinished);

					adapter.NotifyDataSetChanged();

			});

			alert.SetNegativeButton("No", (senderAlert, args) =>
			{
				alert.Dispose();
			});

			alert.Show();

		}

    }
}
