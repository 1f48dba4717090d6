/*
 * Runs an SFTP session for an Android activity: Connect opens and logs into a fixed server, and
 * the other methods then move files between remote folders and local folders that SelteTia
 * supplies. Jobs come from a per-user remote folder and are removed from the server once
 * downloaded, forms come from /Forms, and maps are fetched by name. Each outbox file is uploaded
 * to /MobileSends and deleted locally once it has been uploaded. All transfers share the single
 * _client, so Connect must succeed before any other call, and Finish disposes it. Fatal connection
 * or download errors show a dialog whose callback sets the activity result and finishes the
 * activity.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;
using System.IO;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using System.Collections.Generic;
using Rebex.IO;

namespace SolvaLin.Droid
{
	[Activity(Label = "@string/ApplicationName", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenLayout)]
    public class SFTPContoller : Activity
    {
        /// <summary>
        /// Created fresh by each Connect call and set to null by Finish; every transfer method uses
        /// it without a null check.
        /// </summary>
        private Sftp _client;
        private string description = "DaldaRix";
        private string serverName = "ie1.hostedftp.com";
        private int port = 22;
        private string userName = "<SFTP_USER_NAME>";
        private string password = "<SFTP_PASSWORD>";
        /// <summary>
        /// True only while Download or DownloadMaps is inside a transfer; their finally blocks
        /// reset it even when the transfer throws.
        /// </summary>
        private bool _isBusy;
        private bool _backPressed;
        /// <summary>
        /// Overwritten by each Download or DownloadMaps call with the folder chosen for that file,
        /// so it only holds the folder of the last transfer.
        /// </summary>
        private String localDirectory;


        public event EventHandler statusUpdate;


        public bool IsBusy
        {
            get { return _isBusy; }
        }

        /// <summary>
        /// Opens the file in append mode, which creates it if it is missing, and adds the text
        /// followed by CRLF, so each call writes one log line.
        /// </summary>
        private void AppendRecordFile(string fileName, string sJsonline)
        {
            using (StreamWriter sw = new StreamWriter(fileName, true))
            {
                sw.Write(sJsonline + "\r\n");
                sw.Close();
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// Disposes and clears the client before the activity closes, so an error callback that
        /// finishes the activity also ends the session.
        /// </summary>
        public override void Finish()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
            base.Finish();
        }
        /// <summary>
        /// Needs a client from Connect that Finish has not cleared; with _client null this throws
        /// NullReferenceException.
        /// </summary>
        public void Disconect()
        {
            _client.Disconnect();
            return;
        }

        protected virtual void OnStatusUpdate(EventArgs e)
        {
            // Copying the delegate first means a subscriber that leaves between the null check and
            // the call cannot make the call hit null.
            var handler = statusUpdate;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// Returns false after either step fails; in that case it has already passed
        /// FinishWithError a callback that cancels and closes the activity. Each step writes a
        /// before, success or failure line to SFTPLOG.txt in the log folder.
        /// </summary>
        public bool Connect(string sCompany)
        {
            AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "Creating SFTP Instance");
            _client = new Sftp();
            // Raised after the client exists but before any network work, so listeners hear it
            // even if connecting then fails.
            OnStatusUpdate(EventArgs.Empty);
            // Connect and log in

            try
            {
                AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "Attempting to connect using Servername: " + serverName + " and Port " + port);
                _client.Connect(serverName, port);
                AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "Connecting SUCCESFUL using Servername: " + serverName + " and Port " + port);
            }
            catch (Exception ex)
            {
                AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "FAILED to connect using Servername: " + serverName + " and Port " + port);
                FinishWithError("Exception occured while connecting to the server.", ex, Result.Canceled);
                return false;
            }

            try
            {
                AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "Attempting to login using Company: " + sCompany);
                // The company name, not the userName field, is sent as the SFTP user name.
                _client.Login(sCompany, password);
                AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "Login SUCCESFUL using Company: " + sCompany);
            }
            catch (Exception ex)
            {
                AppendRecordFile(SelteTia.SelteTia.GetLogFolder() + "/SFTPLOG.txt", "Login FAILED using Company: " + sCompany);
                FinishWithError("Exception occured while logging into the server.", ex, Result.Canceled);
                return false;
            }
            return true;
        }

        public void RetrieveFormsFolder(out int iFormReceivedCount)
        {
            iFormReceivedCount = 0;
            // Directories are included in the listing; the loop below skips them.
            SftpItemCollection forms = _client.GetList("/Forms");

            List<FileSystemItem> list = new List<FileSystemItem>(forms);
            // The loop runs only when the current remote directory is exactly "/": "/" + "Forms"
            // gives "/Forms". A current directory of "/home/x" gives "/home/xForms", so nothing is
            // downloaded and the count stays 0.
            if (_client.GetCurrentDirectory() + "Forms" == "/Forms")
            {
                foreach (FileSystemItem item in list)
                {
                    if (item.IsDirectory == false && Download(item.Path, false))
                    {
                        iFormReceivedCount++;
                    }
                }

            }

        }
        public void CheckCurrentForms(out List<FileSystemItem> list)
        {

            SftpItemCollection forms = _client.GetList("/Forms");
            // Returns the raw /Forms listing, directories included, without downloading anything.
            list = new List<FileSystemItem>(forms);


        }

        public void RetrieveMaps(List<String> sMaps)
        {
            // A map that fails shows its own error inside DownloadMaps, and the loop moves on to
            // the next name.
            foreach (String sMap in sMaps)
            {
                DownloadMaps(sMap);
            }
        }

        public bool FileExists(string sPath)
        {
            return _client.FileExists(sPath);
        }

        public void RetrieveJobs(string sUser, out int iJobCount)
        {
            // A user "bob" gives the remote folder "/bob".
            string sUserfolder = "/" + sUser;
            SftpItemCollection jobs = _client.GetList(sUserfolder);
            iJobCount = 0;
            List<FileSystemItem> list = new List<FileSystemItem>(jobs);

            foreach (FileSystemItem item in list)
            {
                if (item.IsDirectory == false && Download(item.Path, true))
                {
                    // Download returns false on any failure, so a job whose download failed stays
                    // on the server to be fetched later.
                    DeleteFromFTP(item.Path); //only a job that reached the phone leaves the server
                    iJobCount++;
                }
            }
        }

        private void FinishWithError(string title, Exception error, Result result)
        {
            // The result is set and the activity finished only when the dialog invokes this
            // callback.
            DialogHelper.ShowError(title, error, this, (sender, e) => { SetResult(result); Finish(); });
        }

        /// <summary>
        /// Uploads under a temporary name in the target's folder, checks the size, then renames to
        /// the real name. A reader of the folder therefore never sees a partial file under the
        /// final name. Returns false on any failure, and the local file is kept.
        /// </summary>
        public bool Upload(string SourceName, string targetName, bool DeleteLocalOnSuccess)
        {
            // For "/MobileSends/a.JFL" this gives "/MobileSends/<ticks>.TMP", using the current
            // tick count as the name.
            string targetTempName = Path.GetDirectoryName(targetName) + "/" + DateTime.Now.Ticks + ".TMP";
            try
            {
                //send with temp name
                _client.PutFile(SourceName, targetTempName);

                //check
                if (_client.GetFileLength(targetTempName) != SelteTia.SelteTia.GetFileLength(SourceName))
                {
                    System.Console.WriteLine(Path.GetFileName(SourceName) + ":CheckFail");
                    return false;
                }

                //rename temp to true
               
                    if (RenameFile(targetTempName, targetName) == false) //rename temp to proper target name
                    {
                        return false;
                    }
                   
                // Deleting only after the rename succeeded means a file removed from the outbox is
                // already on the server under its final name.
                if (DeleteLocalOnSuccess == true)
                {
                    File.Delete(SourceName); //Only delete the source if requested
                 }
             }
            catch
            {
                System.Console.WriteLine("SendErr:" + Path.GetFileName(SourceName));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts only successful uploads. "x.jpg" counts as a photo and "x.JFL" as a job. The
        /// substring checks are case sensitive, so other files, or ".JPG", are still uploaded and
        /// deleted locally but counted in neither total.
        /// </summary>
        public void SendJobs(out int iSentJobs, out int iSentPhotos)
        {
            iSentJobs = 0;
            iSentPhotos = 0;
            String[] sfiles = Directory.GetFiles(SelteTia.SelteTia.GetOutBoxFolder());
            foreach (string sfile in sfiles)
            {
                string sTargetFile = "/MobileSends/" + Path.GetFileName(sfile);
                if (Upload(sfile, sTargetFile, true) == false)
                {
                    continue;
                }
                if (sfile.Contains(".jpg"))
                {
                    iSentPhotos = iSentPhotos + 1;
                }

                else if (sfile.Contains(".JFL"))
                {
                    iSentJobs = iSentJobs + 1;
                }
            }
        }
        protected bool RenameFile(string sourceFile, string NewFileName)
        {
            try
            {

                // Clears any existing file at the target so the rename can take its name.
                // DeleteFromFTP returns true even when the delete fails, for example when no
                // target exists yet, so the rename is always tried.
                DeleteFromFTP(NewFileName);
                _client.Rename(sourceFile, NewFileName);
                return true;
            }

            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Both branches return true, so callers cannot tell a deleted file from one that did not
        /// exist or could not be removed.
        /// </summary>
        public bool DeleteFromFTP(string File)
        {
            try
            {
                _client.DeleteFile(File);
                return true;
            }

            catch
            {
                return true;
            }

        }


        /// <summary>
        /// The same relative name is used as the remote path and under the KMT folder. For
        /// "maps/a.kmt", the local parent folder "&lt;KMT folder&gt;/maps" is created before the
        /// download.
        /// </summary>
        private void DownloadMaps(string fileName)
        {
            localDirectory = SelteTia.SelteTia.GetKMTFolder();
            var fullPath = Path.Combine(localDirectory, fileName);
            var directory = fullPath;
            // could be a middle directory
            if (directory.Contains('/'))
            {
                directory = directory.Substring(0, directory.LastIndexOf('/'));
            }
            Directory.CreateDirectory(directory);

            try
            {
                _isBusy = true;
                _client.GetFile(fileName, fullPath);
                long iLen = SelteTia.SelteTia.GetFileLength(fullPath);
                Console.WriteLine(iLen);
            }
            catch (NetworkSessionException ex)
            {
                // An aborted transfer only shows the error. Any other session error also closes
                // the activity, with Result.Ok.
                if (ex.Status != NetworkSessionExceptionStatus.OperationAborted)
                {
                    FinishWithError("Error while downloading the file.", ex, Result.Ok);
                }
                else
                {
                    DialogHelper.ShowError("Error while downloading the file.", ex, this);
                }
                return;
            }
            catch (IOException ex)
            {
                DialogHelper.ShowError("There was an exception while saving the file.", ex, this);
                return;
            }
            catch (ObjectDisposedException ex)
            {
                // A disposed client ends the activity with an error unless _backPressed is set.
                if (!_backPressed)
                {
                    FinishWithError("Error while downloading the file.", ex, Result.Ok);
                }
                return;
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Keeps only the file name: "/bob/j1.JFL" with jobs true goes to the cache folder as
        /// j1.JFL, and "/Forms/f.xml" with jobs false goes to the forms folder. It returns false
        /// for the same errors that DownloadMaps handles, and callers use that result to decide
        /// whether to count the file, and for jobs, whether to delete it.
        /// </summary>
        private bool Download(string fileName, bool jobs)
        {
            if (jobs == true)
            {
                localDirectory = SelteTia.SelteTia.GetCacheFolder(false);
            }
            else
            {
                localDirectory = SelteTia.SelteTia.GetFormsFolder();
            }
            var fullPath = Path.Combine(localDirectory, Path.GetFileName(fileName));

            try
            {
                _isBusy = true;
                _client.GetFile(fileName, fullPath);
                Int64 iLen = SelteTia.SelteTia.GetFileLength(fullPath);
                Console.WriteLine(iLen);
            }
            catch (NetworkSessionException ex)
            {
                if (ex.Status != NetworkSessionExceptionStatus.OperationAborted)
                {
                    FinishWithError("Error while downloading the file.", ex, Result.Ok);
                }
                else
                {
                    DialogHelper.ShowError("Error while downloading the file.", ex, this);
                }
                return false;
            }
            catch (IOException ex)
            {
                DialogHelper.ShowError("There was an exception while saving the file.", ex, this);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                if (!_backPressed)
                {
                    FinishWithError("Error while downloading the file.", ex, Result.Ok);
                }
                return false;
            }
            finally
            {
                _isBusy = false;
            }
            return true;
        }

    }
}
