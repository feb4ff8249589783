/*
 * Runs a single-instance client that keeps a folder of firmware archives in step with a web
 * server. The server is reached over HTTP at the configured domain, and the client identifies
 * itself by the machine's MAC address. ReportAndCheckStart posts which .ipsw files are already on
 * disk and, when no download is running, calls StartDownloadWork. StartDownloadWork loads the
 * target list and a table of expected image sizes, queues every firmware whose image is not yet
 * complete, and asks the server for one firmware at a time. Each file is fetched into a temp
 * folder with resume support, and progress is reported back to the server. After a download,
 * extractDMG uses 7z.exe to pull out the largest .dmg and shrink that entry inside the archive,
 * then moves the archive into the image folder. The classes share the job table, the stop flag and
 * the download flag, and all log output goes through the logItEvent event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FD_IPSW_Downloader
{
    /// <summary>
    /// Holds all configuration and run state as instance fields; only one instance is created,
    /// through getInstance.
    /// </summary>
    class ipswWrapper
    {
        /// <summary>
        /// The single instance, created on the first call to getInstance.
        /// </summary>
        private static ipswWrapper _this;
        /// <summary>
        /// Signature for log subscribers: a tag such as "Info" or "Error:Method", plus a payload
        /// that may be a string or an exception.
        /// </summary>
        public delegate void logItDelegate(string tag, object s);
        public event logItDelegate logItEvent;
        /// <summary>
        /// Integer result codes returned by the worker methods; GetErrorString turns a code back
        /// into its name. Positive values up to 3 mark outcomes that still count as done, 400/404
        /// mirror server replies, and the thousands mark which loading stage failed.
        /// </summary>
        private enum ErrorID
        {
            FD_SUCCESS = 0,
            FD_FAIL = -1,

            FD_IPSW_EXISTS = 1,
            FD_DMG_EXISTS = 2,
            FD_USERSUSPEND = 3,

            FD_REQUESTKEYNOTCORRECT = 400,
            FD_REQUESTAWAIT = 404,

            FD_IOSFILESYNC_FAIL = 1001,
            FD_FTPINFO_FAIL = 2001,
            FD_JOB_GETLIST_FAIL = 3001,

            FD_Unknown = 9999
        }
        /// <summary>
        /// Pending downloads keyed by firmware_id, with a DownloadJob as each value. It is filled
        /// by getDownloadList, updated with a URL by getDownloadLink, and drained by
        /// StartDownloadWork as jobs finish.
        /// </summary>
        private Hashtable g_jobs = Hashtable.Synchronized(new Hashtable());
        private struct DownloadJob
        {
            public string firmware_id;
            public string url;
            public string md5;
        }
        /// <summary>
        /// Subfolder under homePath where partial downloads are written; a partly written file here
        /// is resumed on the next attempt.
        /// </summary>
        private string g_tempFolder = "iosdltmp";
        /// <summary>
        /// Destination for extracted .dmg files and for the reduced archives; ReportAndCheckStart
        /// and packageDMG scan it for .ipsw files.
        /// </summary>
        private string g_dmgFolder = "dmg";
        #region properties
        private string g_homePath;
        public string homePath
        {
            get { return g_homePath; }
            set { g_homePath = value; }
        }
        private string g_ftpPath;
        public string ftpPath
        {
            get { return g_ftpPath; }
            set { g_ftpPath = value; }
        }
        private string g_userid;
        public string userid
        {
            get { return g_userid; }
            set { g_userid = value; }
        }
        private string g_password;
        public string password
        {
            get { return g_password; }
            set { g_password = value; }
        }
        private string g_domain;
        public string Domain
        {
            get { return g_domain; }
            set { g_domain = value; }
        }
        /// <summary>
        /// Parsed dmg_size.json, keyed by firmware name, with "dmg" and "size" entries per name;
        /// set by loadFTPInfo and read by existsDMG.
        /// </summary>
        private JObject g_dmgSize;
        private string g_macAddress;
        public string MacAddress
        {
            get { return g_macAddress; }
        }
        private bool g_isDownload;
        public bool isDownloading
        {
            get { return g_isDownload; }
        }
        public string dmgFolder
        {
            set { g_dmgFolder = value; }
        }
        public string ipswUrl
        {
            set { g_ipswUrl = value; }
        }
        /// <summary>
        /// Address that loadIOSFileRelease downloads the release firmware list from; it can be
        /// replaced through the ipswUrl setter.
        /// </summary>
        private string g_ipswUrl = "http://ipsw.downloads.example";
        /// <summary>
        /// Firmware names the server wants on this machine; loadIOSFile replaces it with a new
        /// ArrayList on every load.
        /// </summary>
        private ArrayList g_ipswList = new ArrayList();
        /// <summary>
        /// Last whole-number download percentage, 0 to 100; set by progressBar and cleared after
        /// each job.
        /// </summary>
        private double g_percent;
        public double downloadPercent
        {
            get { return g_percent; }
        }
        /// <summary>
        /// Cooperative cancel flag; it is checked between archive copies in packageDMG, between
        /// jobs, and after every 16 KB chunk of a download.
        /// </summary>
        private bool g_Stop;
        public bool Stop
        {
            set { g_Stop = value; }
        }
        private string g_machineName;
        /// <summary>
        /// Selects the server's alive_firmwares list (true) instead of the release list at ipswUrl
        /// (false).
        /// </summary>
        private bool g_bDevelopMode;
        public bool DevelopMode
        {
            set { g_bDevelopMode = value; }
        }
        private string g_latestVersion;
        public string LatestVersion
        {
            get { return g_latestVersion; }
        }

        /// <summary>
        /// Set for the duration of packageDMG so that a second call made while one is running
        /// returns at once.
        /// </summary>
        private bool g_bPackage;
        #endregion
        /// <summary>
        /// Wait between polls when the server answers 404, meaning no job is ready yet.
        /// </summary>
        private int g_sleepTick = 30 * 1000; //30 seconds
        /// <summary>
        /// Prefers an Ethernet adapter over a wireless one, because ordering by "is not Ethernet"
        /// puts false (Ethernet) first. First() throws when neither kind of adapter exists, so
        /// construction fails on such a machine.
        /// </summary>
        private ipswWrapper()
        {
            //find mac-address
            g_macAddress = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                            where nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                            orderby nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                            select nic.GetPhysicalAddress().ToString()).First();
            g_machineName = Environment.MachineName;
        }
        /// <summary>
        /// Creates the instance on first use and returns the same object on every later call.
        /// </summary>
        public static ipswWrapper getInstance()
        {
            if (_this == null)
            {
                _this = new ipswWrapper();
            }
            return _this;
        }
        /// <summary>
        /// Copies the archives for the newest version into a folder named after that version. It
        /// reads latest_version.json from the domain, finds the highest version among the names,
        /// and for each name that exists in the image folder copies the archive and its smallest
        /// .dmg into the new folder. Files already present at the destination are not copied again.
        /// Errors are logged and end the run without being rethrown.
        /// </summary>
        public void packageDMG()
        {
            if (g_bPackage)
            {
                return;
            }
            string Method = MethodInfo.GetCurrentMethod().Name;
            logIt("Info", Method + "++");
            g_bPackage = true;
            try
            {
                var ipswList = default(IList);
                // The reply must be a JSON array of strings; each string is treated as an archive
                // file name.
                string ipswUrl = string.Format("http://{0}/latest_version.json", g_domain);
                using (WebClient wc = new WebClient())
                {
                    string s = wc.DownloadString(ipswUrl);
                    JArray json = JArray.Parse(s);

                    // Names that start with "ipod1,1" in any letter case are left out. ToArray
                    // produces a string[], which findLimitIPSW later casts back from IList.
                    ipswList = (from o in json
                                where !((string)o).ToLower().StartsWith("ipod1,1")
                                select Convert.ToString(o)).ToArray();

                }
                logIt("Debug:" + Method, "package dmg = " + ipswList.Count);
                // For example, if the names carry "10.3.3" and "11.0" in their second
                // underscore-separated field, this yields "11.0". It yields an empty string when
                // the names cannot be parsed, and latestFolder is then the image folder itself.
                g_latestVersion = findLimitIPSW(ipswList);
                logIt("Debug:" + Method, "version now = " + g_latestVersion);
                string latestFolder = Path.Combine(g_dmgFolder, g_latestVersion);
                if (!Directory.Exists(latestFolder))
                {
                    Directory.CreateDirectory(latestFolder);
                }
                string ipswPath, dmgPath, dmgPathSource, latestIpsw, latestDmg;
                // Checking g_Stop at the top of each pass lets a stop request end the loop before
                // the next copy starts.
                foreach (string ipswName in ipswList)
                {
                    if (g_Stop)
                    {
                        break;
                    }
                    // Names from the server go through Path.Combine, so anything holding path
                    // characters or equal to "." or ".." is skipped.
                    if (!isPlainFileName(ipswName))
                    {
                        continue;
                    }
                    ipswPath = Path.Combine(g_dmgFolder, ipswName);
                    if (File.Exists(ipswPath))
                    {
                        // Passing false picks the smallest .dmg listed in the archive, not the
                        // largest one that extractDMG takes out.
                        dmgPath = findLimitDMG(ipswPath, false);
                        dmgPathSource = Path.Combine(g_dmgFolder, dmgPath);
                        // An archive is copied only when its chosen .dmg is also present in the
                        // image folder, so the version folder never receives an archive without
                        // its image.
                        if (isPlainFileName(dmgPath) && File.Exists(dmgPathSource))
                        {
                            latestIpsw = Path.Combine(latestFolder, ipswName);
                            if (!File.Exists(latestIpsw))
                            {
                                logIt("Debug:" + Method, string.Format("{0} to {1}", ipswPath, latestIpsw));
                                File.Copy(ipswPath, latestIpsw);
                            }
                            logIt("Info", "finish:" + ipswName);
                            // Checked again between the two copies, so a stop request after the
                            // archive copy skips the image copy.
                            if (!g_Stop)
                            {
                                latestDmg = Path.Combine(latestFolder, dmgPath);
                                if (!File.Exists(latestDmg))
                                {
                                    logIt("Debug:" + Method, string.Format("{0} to {1}", dmgPathSource, latestDmg));
                                    File.Copy(dmgPathSource, latestDmg);
                                }
                                logIt("Info", "finish:" + dmgPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logIt("Error:" + Method, ex);
            }
            // Cleared on both the normal and the exception path, because the catch above does not
            // return.
            g_bPackage = false;
            logIt("Info", Method + "--");
        }
        /// <summary>
        /// Sorts the names in descending order by the version in their second underscore-separated
        /// field and returns that field of the first name (bLatest) or of the last name. For
        /// example, "A_9.3_x" and "B_10.0_y" sort as B before A because Version 10.0 is greater
        /// than 9.3, so the result is "10.0". A name without an underscore, a field that is not a
        /// version, or a list that is not a string[] ends in the empty catch, which returns an
        /// empty string.
        /// </summary>
        private string findLimitIPSW(IList list, bool bLatest = true)
        {
            string found = string.Empty;
            try
            {
                string[] slist = (string[])list;
                // The comparer compares b with a, which reverses the order so the highest version
                // comes first.
                Array.Sort(slist, (string a, string b) =>
                {
                    string clean_a = a.Split(new char[] { '_' })[1];
                    string clean_b = b.Split(new char[] { '_' })[1];
                    return new Version(clean_b).CompareTo(new Version(clean_a));
                });
                found = bLatest ? slist.First().Split(new char[] { '_' })[1] : slist.Last().Split(new char[] { '_' })[1];

            }
            catch { }
            return found;
        }
        /// <summary>
        /// Posts this machine's inventory to had_firmwares: the pc_id, the .ipsw file names in the
        /// image folder, and the target list. When the post succeeds, checkStart is true and no
        /// download is running, it goes on into StartDownloadWork and returns that method's result.
        /// StartDownloadWork calls it with false after each finished job, so the nested call only
        /// reports and never starts a second download loop.
        /// </summary>
        public int ReportAndCheckStart(bool checkStart=true)
        {
            string Method = MethodInfo.GetCurrentMethod().Name;
            int iret = (int)ErrorID.FD_SUCCESS;
            logIt("Info", Method + "++");
            ReportHadFirmwares item;
            item.pc_id = this.g_macAddress;
            item.had_firmware_ids = new ArrayList();

            //to get a distinct ipsw list
            if (g_ipswList.Count == 0)
            {
                // The list is loaded only when empty, so repeated reports reuse the last loaded
                // targets.
                loadIOSFile();
            }
            item.target_firmware_ids = g_ipswList;
            // When no image folder is set, had_firmware_ids is sent as an empty list.
            if (!string.IsNullOrEmpty(g_dmgFolder))
            {
                try
                {
                    string[] arry = Directory.GetFiles(g_dmgFolder, "*.ipsw");
                    item.had_firmware_ids = new ArrayList(arry.Select(f => Path.GetFileName(f)).ToArray());

                }
                catch (Exception ex)
                {
                    logIt("Error:" + Method, ex);
                    // A folder that cannot be read ends the call before anything is posted, and
                    // the return skips the closing "--" log line.
                    return (int)ErrorID.FD_FAIL;
                }
            }
            var url = string.Format("http://{0}/api/had_firmwares/", g_domain);
            logIt("Debug:" + Method, "url=" + url);
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");

                try
                {
                    var data = JsonConvert.SerializeObject(item);
                    logIt("Debug:" + Method, "post=" + data);

                    // Any failure of the post, including a non-success HTTP status, is caught
                    // below and turns into FD_FAIL without logging.
                    client.UploadString(url, data);
                }
                catch
                {
                    iret = (int)ErrorID.FD_FAIL;
                }
            }
            if (iret.Equals((int)ErrorID.FD_SUCCESS))
            {
                // g_isDownload is true while StartDownloadWork runs, so a report made during a
                // download does not start another one.
                if (checkStart && !this.g_isDownload)
                {
                    iret = StartDownloadWork();
                }
            }
            logIt("Info", Method + "--");
            return iret;
        }
        /// <summary>
        /// Runs one download round and returns the last result code. It loads the target list, then
        /// the size table, then builds the job table; each stage's failure maps to its own code.
        /// After that it keeps asking the server which queued firmware to fetch until the table is
        /// empty, a stop is requested, or a request or download fails. g_isDownload stays true for
        /// the whole round.
        /// </summary>
        private int StartDownloadWork()
        {
            string Method = MethodInfo.GetCurrentMethod().Name;
            logIt("Info", Method + "++");
            int ret = (int)ErrorID.FD_FAIL;
            this.g_isDownload = true;
            // The order matters: getDownloadList calls existsDMG, which reads the g_dmgSize table
            // that loadFTPInfo fills.
            if (loadIOSFile() == (int)ErrorID.FD_SUCCESS)
            {
                if (loadFTPInfo() == (int)ErrorID.FD_SUCCESS)
                {
                    if (getDownloadList() == (int)ErrorID.FD_SUCCESS)
                    {
                        ret = (int)ErrorID.FD_SUCCESS;
                        // Each pass handles one server-chosen firmware. Only finished or
                        // already-present jobs are removed, so a 404 wait repeats the same
                        // request.
                        while (g_jobs.Count > 0)
                        {
                            if (g_Stop)
                            {
                                break;
                            }
                            RequestGetIpsw item;
                            item.pc_id = this.g_macAddress;
                            // Keys are sorted so the request lists the pending firmware in a
                            // stable order.
                            ArrayList list = new ArrayList(g_jobs.Keys);
                            list.Sort();
                            item.firmware_ids = list;
                            var data = JsonConvert.SerializeObject(item);
                            logIt("Debug:" + Method, "request= " + data);
                            string firmware_id = string.Empty;
                            // On success getDownloadLink has already stored the job with its URL
                            // in g_jobs under the returned id.
                            ret = getDownloadLink(data, out firmware_id);
                            logIt("Debug:" + Method, "firmware_id= " + firmware_id);
                            // No id and a 404 means the server has nothing ready yet, so the loop
                            // waits 30 seconds and asks again; any other failure ends the round.
                            if (string.IsNullOrEmpty(firmware_id))
                            {
                                if (ret != (int)ErrorID.FD_REQUESTAWAIT)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(this.g_sleepTick);
                            }
                            else if (ret == (int)ErrorID.FD_SUCCESS)
                            {
                                ret = doDownloadJob(firmware_id);
                                logIt("Info", "doDownloadJob = " + ret);
                                // A completed download, an already complete file (HTTP 416) and an
                                // image already on disk all count as done for this firmware.
                                if (ret == (int)ErrorID.FD_SUCCESS
                                    || ret == (int)ErrorID.FD_IPSW_EXISTS
                                    || ret == (int)ErrorID.FD_DMG_EXISTS)
                                {
                                    g_jobs.Remove(firmware_id);
                                    logIt("Debug:" + Method, JsonConvert.SerializeObject(g_jobs));
                                    logIt("Info", "remind count is " + g_jobs.Count);
                                    // Extraction runs only when an archive was actually fetched or
                                    // was already fully present; for FD_DMG_EXISTS the image is
                                    // already in place. A failed extraction is not reported as
                                    // finished.
                                    if (ret == (int)ErrorID.FD_SUCCESS || ret == (int)ErrorID.FD_IPSW_EXISTS)
                                    {
                                        ret = extractDMG(firmware_id);
                                        if (ret == (int)ErrorID.FD_SUCCESS)
                                        {
                                            sendProgressStatus(100, firmware_id, 1);
                                        }
                                    }
                                    // Sends the inventory again after each finished job without
                                    // starting a nested download loop.
                                    ReportAndCheckStart(false);
                                }
                                else if (ret == (int)ErrorID.FD_REQUESTAWAIT)
                                {
                                    // The download URL answered 404, so the job stays queued and
                                    // is requested again after the wait.
                                    System.Threading.Thread.Sleep(this.g_sleepTick);
                                }
                                else
                                {
                                    //a failed download ends this round; the next round asks again
                                    this.g_percent = 0;
                                    break;
                                }
                                // Reset after every handled job, so downloadPercent reads 0
                                // between downloads.
                                this.g_percent = 0;
                            }
                        }
                    }
                    else
                    {
                        ret = (int)ErrorID.FD_JOB_GETLIST_FAIL;
                    }
                }
                else
                {
                    ret = (int)ErrorID.FD_FTPINFO_FAIL;
                }
            }
            else
            {
                ret = (int)ErrorID.FD_IOSFILESYNC_FAIL;
            }
            // Cleared on every path out of the round, including the early stage failures.
            this.g_isDownload = false;
            logIt("Info", Method + "--");
            return ret;
        }
        /// <summary>
        /// Forwards download progress to the server only at exact multiples of ten. Because callers
        /// pass whole-number percentages, a chunk that jumps over a multiple of ten sends no report
        /// for that step. Errors are logged and never reach the download loop.
        /// </summary>
        private void ProgressEvent(double dProgress, string firmwareid)
        {
            if (dProgress % 10 != 0)
            {
                return;
            }
            logIt("Info", "Progress++");
            int ret = (int)ErrorID.FD_FAIL;
            try
            {
                // Reports with finished = 0; the report with finished = 1 is sent by
                // StartDownloadWork after extraction.
                ret = sendProgressStatus((int)Math.Truncate(dProgress), firmwareid, 0);

            }
            catch (Exception ex)
            {
                logIt("Error:Progress", ex + "");
            }
            logIt("Debug:Progress", "Progress---" + GetErrorString(ret));
            logIt("Info", "Progress--");
        }
        /// <summary>
        /// send progress status to server
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="firmwareid"></param>
        /// <returns></returns>
        private int sendProgressStatus(int progress, string firmwareid, int finished)
        {
            // Posts pc_id, firmware_id, progress and the finished flag to update_progress and
            // returns FD_SUCCESS only when the post completes. Any exception is logged and turns
            // into FD_FAIL.
            string Method = MethodInfo.GetCurrentMethod().Name;
            logIt("Info", Method + "++");
            int ret = (int)ErrorID.FD_FAIL;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/json");
                    var url = string.Format("http://{0}/api/update_progress/", g_domain);
                    var data = JsonConvert.SerializeObject(new ReportUploadProgress { pc_id = this.g_macAddress, firmware_id = firmwareid, progress = progress, finished = finished });
                    logIt("Debug:" + Method, data);
                    client.UploadString(url, data);
                    ret = (int)ErrorID.FD_SUCCESS;
                }
            }
            catch (Exception ex)
            {
                logIt("Error:" + Method, ex);
            }
            logIt("Info:" + Method, GetErrorString(ret));
            logIt("Info", Method + "--");
            return ret;
        }
        /// <summary>
        /// Body of the check-in post; the field names become the JSON keys id and name.
        /// </summary>
        struct ReportCheckIn
        {
            public string id;
            public string name;
        }
        /// <summary>
        /// Posts this machine's MAC address and machine name to checkin. It returns FD_FAIL without
        /// any request while no domain is set, and FD_FAIL after logging when the post throws.
        /// </summary>
        public int HeartbeatEvent()
        {
            int iret = (int)ErrorID.FD_FAIL;
            if (string.IsNullOrEmpty(g_domain))
            {
                return iret;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/json");
                    var url = string.Format("http://{0}/api/checkin/", g_domain);
                    logIt("Debug:HeartbeatEvent", url);
                    var data = JsonConvert.SerializeObject(new ReportCheckIn { id = this.g_macAddress, name= g_machineName });
                    logIt("Debug:Heartbeat", data);
                    client.UploadString(url, data);
                    iret = (int)ErrorID.FD_SUCCESS;
                }
            }
            catch (Exception ex)
            {
                logIt("Error:Heartbeat", ex+"");
            }
            logIt("Debug:Heartbeat", "heartbeat..." + GetErrorString(iret));
            return iret;
        }
        /// <summary>
        /// Relays each non-empty line of 7z output to the log under the twUnzip tag while an
        /// extract or update runs.
        /// </summary>
        void p_OutputData(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                logIt("twUnzip", e.Data);
            }
        }
        /// <summary>
        /// find the biggest one of list
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string findLimitDMG(string filePath, bool bBiggest = true)
        {
            // Lists the archive with "7z l" and picks an entry from lines that end in "dmg". The
            // size is the first space-separated token that parses as a long, and the name is the
            // last token. Entries are keyed by size in a SortedList, so bBiggest takes the last
            // (largest) one and false takes the first (smallest). Returns an empty string when no
            // such line exists.
            logIt("Debug:findLimitDMG", filePath);
            string found = string.Empty;
            string zipApp = Path.Combine(g_homePath, "7z.exe");
            ProcessStartInfo sinfo = new ProcessStartInfo();
            sinfo.FileName = zipApp;
            // Uses 7z.exe under homePath, while extractDMG uses the copy beside the running
            // executable.
            sinfo.Arguments = string.Format("l \"{0}\"", filePath);
            sinfo.UseShellExecute = false;
            sinfo.RedirectStandardOutput = true;
            sinfo.WindowStyle = ProcessWindowStyle.Hidden;
            sinfo.CreateNoWindow = true;
            var process = Process.Start(sinfo);
            using (StreamReader reader = process.StandardOutput)
            {
                var list = new SortedList();
                string data = null;
                while ((data = reader.ReadLine()) != null)
                {
                    if (data.EndsWith("dmg"))
                    {
                        logIt("Debug:findLimitDMG", data);
                        // Runs of spaces split into empty tokens, which fail TryParse and are
                        // passed over. For example, the tokens "....A", "", "1500", "x.dmg" give
                        // size 1500 and name "x.dmg".
                        var elements = data.Split(' ');
                        long size = 0;
                        foreach (var ele in elements)
                        {
                            if (long.TryParse(ele, out size))
                            {
                                break;
                            }
                        }
                        // Two entries of equal size share a key, so the later line replaces the
                        // earlier one; a line with no numeric token is stored under size 0.
                        list[size] = elements[elements.Length - 1];
                    }
                }
                // Index -1 for an empty list fails the range check, so found stays empty.
                var index = (bBiggest) ? (list.Count - 1) : 0;
                if (index > -1 && index < list.Count)
                {
                    found = list.GetByIndex(index) + "";
                }
                logIt("Debug:findLimitDMG", found);
            }
            // The output is already read to the end here; the process gets 10 more seconds to exit
            // before it is killed.
            process.WaitForExit(10000);
            if (!process.HasExited)
            {
                logIt("Error", "read archive info too long!");
                process.Kill();
            }
            return found;
        }
        /// <summary>
        /// Takes the largest .dmg out of the downloaded archive into the image folder, then shrinks
        /// the archive. A one-byte file with the image's name replaces that entry through "7z u",
        /// and the reduced archive is moved into the image folder under the firmware_id. Returns
        /// FD_FAIL at the first failed check or step, leaving later steps undone.
        /// </summary>
        private int extractDMG(object state)
        {
            string Method = MethodInfo.GetCurrentMethod().Name;
            int iret = (int)ErrorID.FD_FAIL;
            logIt("Info", Method + "++");
            string firmware_id = (string)state;
            // The archive was downloaded to homePath\iosdltmp\firmware_id by doDownloadJob.
            string fullPath = Path.Combine(g_homePath, g_tempFolder, firmware_id);
            logIt("info", fullPath);
            string fileName = findLimitDMG(fullPath);
            logIt("info", fileName);
            if (string.IsNullOrEmpty(fileName))
            {
                logIt("Error:" + Method, "dmg file not exists!");
                return iret;
            }
            // The name comes from the archive listing and is used as a path segment for both the
            // extract target and the temp file, so it must not contain path characters.
            if (!isPlainFileName(fileName))
            {
                logIt("Error:" + Method, "dmg file name is not a plain file name!");
                return iret;
            }
            string destPath = g_dmgFolder;
            logIt("info", destPath);
            DriveInfo destDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destPath)));
            // The check applies to the drive holding the image folder, resolved to an absolute
            // path first.
            if (destDrive.AvailableFreeSpace < 2147483648)//less than 2gb
            {
                logIt("Error:" + Method, "there is no enough space on drive");
                return iret;
            }
            // The extract and update steps require both 7z.exe and 7z.dll next to the running
            // executable.
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            string baseDir = Path.GetDirectoryName(exePath);
            string zipApp = Path.Combine(baseDir, "7z.exe");
            string zipDll = Path.Combine(baseDir, "7z.dll");
            if (!File.Exists(zipApp) || !File.Exists(zipDll))
            {
                logIt("Error:" + Method, "dependents file don't exists");
                return iret;
            }
            ProcessStartInfo sinfo = new ProcessStartInfo();
            sinfo.FileName = zipApp;
            sinfo.UseShellExecute = false;
            sinfo.WindowStyle = ProcessWindowStyle.Hidden;
            sinfo.CreateNoWindow = true;
            sinfo.RedirectStandardOutput = true;
            //unzip
            logIt("Debug:" + Method, "unzip ipsw");
            // Extracts only the named .dmg into the image folder; "-aoa" overwrites an existing
            // file of the same name without asking.
            sinfo.Arguments = string.Format("x \"{0}\" -o\"{1}\" \"{2}\" -aoa", fullPath, destPath, fileName);
            var process = Process.Start(sinfo);
            process.OutputDataReceived += p_OutputData;
            process.BeginOutputReadLine();
            // Each 7z step gets up to 20 minutes; a process still running after that is killed and
            // the method fails.
            process.WaitForExit(1000 * 60 * 20);
            if (!process.HasExited)
            {
                logIt("Error:" + Method, "unzip taking too long!");
                process.Kill();
                return iret;
            }
            if (process.ExitCode != 0)
            {
                logIt("Error:" + Method, "unzip exit code is " + process.ExitCode);
                return iret;
            }
            logIt("Debug:" + Method, "made replacement");
            // The placeholder is given the image's own file name so that the update below replaces
            // the same-named entry in the archive.
            string tempDMG = Path.Combine(g_homePath, g_tempFolder, fileName);
            if (File.Exists(tempDMG))
            {
                File.Delete(tempDMG);
            }
            using (FileStream fs = File.Create(tempDMG))
            {
                fs.WriteByte(0x01);
            }

            logIt("Debug:" + Method, "ipsw to zip");
            // The archive gets a .zip name before 7z updates it in place.
            string zipPath = fullPath.Replace(".ipsw", ".zip");
            File.Move(fullPath, zipPath);

            logIt("Debug:" + Method, "archive replacement");
            //update archive
            sinfo.Arguments = string.Format("u \"{0}\" \"{1}\"", zipPath, tempDMG);
            // Reuses sinfo, so the same 7z.exe, window settings and output redirection apply; only
            // the arguments change.
            process = Process.Start(sinfo);
            process.OutputDataReceived += p_OutputData;
            process.BeginOutputReadLine();
            process.WaitForExit(1000 * 60 * 20);
            if (!process.HasExited)
            {
                logIt("Error:" + Method, "update archive taking too long!");
                process.Kill();
                return iret;
            }
            if (process.ExitCode != 0)
            {
                logIt("Error:" + Method, "update archive exit code is " + process.ExitCode);
                return iret;
            }
            // The one-byte file is deleted only after the update succeeds; on failure it stays in
            // the temp folder along with the .zip.
            File.Delete(tempDMG);

            // An older archive of the same name in the image folder is removed so the move does
            // not fail.
            var destIpsw = Path.Combine(destPath, firmware_id);
            if (File.Exists(destIpsw))
            {
                File.Delete(destIpsw);
            }
            logIt("Debug:" + Method, "move ipsw");
            File.Move(zipPath, destIpsw);

            logIt("Info", Method + "--");
            return (int)ErrorID.FD_SUCCESS;
        }
        /// <summary>
        /// Downloads the job's URL into the temp folder, resuming a partial file with an HTTP range
        /// request. It returns FD_DMG_EXISTS without downloading when existsDMG finds the image
        /// already complete. HTTP 416 means the file is already whole and maps to FD_IPSW_EXISTS
        /// with progress at 100. HTTP 404 maps to FD_REQUESTAWAIT; a stop request or any other
        /// error gives FD_FAIL.
        /// </summary>
        private int doDownloadJob(string firmware_id)
        {
            logIt("Info", "doDownloadJob++");
            int iret = (int)ErrorID.FD_FAIL;
            try
            {
                if (existsDMG(firmware_id))
                {
                    return (int)ErrorID.FD_DMG_EXISTS;
                }
                string path = Path.Combine(g_homePath, g_tempFolder);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path = Path.Combine(path, firmware_id);
                // The job must have been stored by getDownloadLink, since the URL path comes from
                // its url field.
                var item = (DownloadJob)g_jobs[firmware_id];
                var url = string.Format("http://{0}", g_domain) + item.url;
                logIt("Debug:doDownloadJob", path);
                logIt("Info", url);
                // OpenWrite keeps existing content, which makes resuming possible.
                using (FileStream fsStream = File.OpenWrite(path))
                {
                    WebRequest req = WebRequest.Create(url);
                    long existLen = fsStream.Length;

                    // isn't downloaded begin at where it stops
                    if (existLen > 0)
                    {
                        // The stream starts at offset 0, so seeking by the length from Current
                        // lands at the end of what is already written.
                        fsStream.Seek(existLen, SeekOrigin.Current);
                        ((HttpWebRequest)req).AddRange(existLen);
                    }

                    using (var resp = req.GetResponse())
                    {
                        using (var oStream = new BinaryReader(resp.GetResponseStream()))
                        {
                            // With a range request, Content-Length covers only the remaining
                            // bytes, so the bytes already on disk are added. For example, 400 MB
                            // on disk plus a 600 MB reply gives a total of 1000 MB. A missing
                            // header counts as 0.
                            long totalLength = fsStream.Length + getContentLength(resp);
                            const int bytesSize = 1024 * 16;//16k
                            byte[] btArr = new byte[bytesSize];
                            int readSize = 0;
                            double prevProgress = -1;
                            while ((readSize = oStream.Read(btArr, 0, bytesSize)) > 0)
                            {
                                // Throwing here falls into the general catch and returns FD_FAIL;
                                // the partial file stays on disk and is resumed later.
                                if (g_Stop)
                                {
                                    throw new Exception("User Stop!");
                                }
                                fsStream.Write(btArr, 0, readSize);
                                progressBar(firmware_id, fsStream.Length, totalLength, ref prevProgress);
                            }
                        }
                    }
                }
                iret = (int)ErrorID.FD_SUCCESS;
            }
            catch (WebException wex)
            {
                iret = (int)ErrorID.FD_FAIL;
                try
                {
                    HttpWebResponse httpresp = (HttpWebResponse)wex.Response;
                    logIt("Error:doDownloadJob", "response statucode = " + httpresp.StatusCode);
                    logIt("Error:doDownloadJob", "response statuscod = " + (int)httpresp.StatusCode);
                    // A range starting at or past the end of the server's file means the local
                    // copy is already complete.
                    if (httpresp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        g_percent = 100;
                        iret = (int)ErrorID.FD_IPSW_EXISTS;
                    }
                    else if (httpresp.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 is treated as "not ready yet" so StartDownloadWork waits and
                        // retries the same job.
                        iret = (int)ErrorID.FD_REQUESTAWAIT;
                    }
                }
                catch { }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // An aborted thread also clears the downloading flag, since the round that set it
                // may not reach its own reset.
                iret = (int)ErrorID.FD_USERSUSPEND;
                g_isDownload = false;
            }
            catch (Exception ex)
            {
                iret = (int)ErrorID.FD_FAIL;
                logIt("Error:doDownloadJob", ex + "");
            }
            logIt("Info", "doDownloadJob--");
            return iret;
        }
        /// <summary>
        /// Converts the byte counts to a whole percentage and acts only on the first call (prev is
        /// -1) or when the value has risen. For example, 512 of 1024 bytes gives 50. The new value
        /// goes into downloadPercent and ProgressEvent.
        /// </summary>
        private void progressBar(string firmwareid, long now, long total, ref double prev)
        {
            double progress = Math.Truncate(now * 100.0 / total);

            if (prev < 0)
            {
                this.g_percent = prev = progress;
                logIt("Debug:progressBar", string.Format("  download {0} % complete...", prev));
                ProgressEvent(this.g_percent, firmwareid);
            }
            else if (prev < progress)
            {
                this.g_percent = prev = progress;
                logIt("Debug:progressBar", string.Format("  download {0} % complete...", prev));
                ProgressEvent(this.g_percent, firmwareid);
            }
        }
        /// <summary>
        /// get length of response
        /// </summary>
        /// <param name="resp"></param>
        /// <returns></returns>
        private long getContentLength(WebResponse resp)
        {
            // A missing or non-numeric Content-Length leaves len at 0.
            long len = 0;
            long.TryParse(resp.Headers["Content-Length"], out len);
            return len;
        }
        /// <summary>
        /// Writes each request header to the debug log; an exception is rethrown to the caller.
        /// </summary>
        private void listHeaders(WebHeaderCollection headers)
        {
            try
            {
                foreach (string key in headers.Keys)
                {
                    logIt("Debug:listHeaders", key + " = " + headers[key]);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Posts the pending-job request to get_ipsw and expects one DownloadJob in JSON. The
        /// reply's id becomes the out value, and the job is stored in g_jobs under that id with its
        /// URL, replacing the placeholder from getDownloadList. A 404 gives FD_REQUESTAWAIT; any
        /// other failure, including a bad id, gives FD_FAIL with an empty id.
        /// </summary>
        private int getDownloadLink(string postData, out string firmware_id)
        {
            logIt("Info", "getDownloadLink++");
            int iret = (int)ErrorID.FD_FAIL;
            firmware_id = string.Empty;
            try
            {
                var url = string.Format("http://{0}/api/get_ipsw/", g_domain);
                logIt("Debug:getDownloadLink", url);
                using (WebClient cli = new WebClient())
                {
                    cli.Headers.Add("Content-Type", "application/json");
                    cli.Encoding = System.Text.Encoding.UTF8;
                    listHeaders(cli.Headers);
                    string response = cli.UploadString(url, postData);
                    logIt("Debug:getDownloadLink", "jStr= " + response);
                    var item = JsonConvert.DeserializeObject<DownloadJob>(response);
                    // The id is later joined into local paths in doDownloadJob and extractDMG, so
                    // it must be a single plain file name.
                    if (!isPlainFileName(item.firmware_id))
                    {
                        throw new InvalidDataException("firmware_id is not a plain file name");
                    }
                    firmware_id = item.firmware_id;
                    // The stored id may be one that was not in the request; it is added as a new
                    // job in that case.
                    g_jobs[firmware_id] = item;
                }
                iret = (int)ErrorID.FD_SUCCESS;
            }
            catch (WebException wex)
            {
                iret = (int)ErrorID.FD_FAIL;
                try
                {
                    HttpWebResponse httpresp = (HttpWebResponse)wex.Response;
                    logIt("Error:getDownloadLink", "response statucode = " + httpresp.StatusCode);
                    logIt("Error:getDownloadLink", "response statuscod = " + (int)httpresp.StatusCode);
                    if (httpresp.StatusCode == HttpStatusCode.NotFound)
                    {
                        iret = (int)ErrorID.FD_REQUESTAWAIT;
                    }
                }
                catch { }
            }
            catch { iret = (int)ErrorID.FD_FAIL; }
            logIt("Info", "getDownloadLink--");
            return iret;
        }
        /// <summary>
        /// Queues every target firmware whose image is not already complete, with no URL yet.
        /// Existing keys are overwritten and nothing is removed, so jobs left from an earlier round
        /// stay queued. Always returns FD_SUCCESS.
        /// </summary>
        private int getDownloadList()
        {
            logIt("Info", "getDownloadList++");
            foreach (string ipsw in g_ipswList)
            {
                if (existsDMG(ipsw))
                {
                    continue;
                }
                DownloadJob item;
                item.firmware_id = ipsw;
                item.url = null;
                item.md5 = null;
                g_jobs[ipsw] = item;
            }
            logIt("Info", "getDownloadList--");
            return (int)ErrorID.FD_SUCCESS;
        }
        /// <summary>
        /// Reports whether the image for a firmware needs no download. That is true when its
        /// size-table entry has no image name, has a size that is not a number, or names a file in
        /// the image folder whose length matches exactly. A firmware missing from the table, or a
        /// file that is absent or of another size, returns false. g_dmgSize must be loaded first.
        /// </summary>
        private bool existsDMG(string ipswName)
        {
            var item = (JObject)g_dmgSize[ipswName];
            if (item != null)
            {
                string fileName = "" + item["dmg"];
                if (string.IsNullOrEmpty(fileName))
                {
                    return true;
                }
                long size = 0;
                if (!long.TryParse("" + item["size"], out size))
                {
                    return true;
                }
                String filePath = Path.Combine(g_dmgFolder, fileName);
                FileInfo fi = new FileInfo(filePath);
                // For example, an entry with size 1200 and a 1200-byte file on disk counts as
                // present, while a 1199-byte file does not.
                if (fi.Exists && fi.Length == size)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Loads dmg_size.json from the domain into g_dmgSize. On failure the previous table is
        /// kept and FD_FAIL is returned.
        /// </summary>
        private int loadFTPInfo()
        {
            string Method = MethodInfo.GetCurrentMethod().Name;
            logIt("Info", Method + "++");
            int iret = (int)ErrorID.FD_FAIL;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    var url = string.Format("http://{0}/dmg_size.json", g_domain);
                    logIt("Debug:" + Method, url);
                    g_dmgSize = (JObject)JsonConvert.DeserializeObject(wc.DownloadString(url));
                    logIt("Debug:" + Method, "g_dmgSize=" + JsonConvert.SerializeObject(g_dmgSize));
                }
                iret = (int)ErrorID.FD_SUCCESS;
            }
            catch (Exception ex)
            {
                iret = (int)ErrorID.FD_FAIL;
                logIt("Error:" + Method, ex);
            }
            logIt("Info", Method + "--");
            return iret;
        }
        /// <summary>
        /// sync complete ios files info
        /// </summary>
        /// <returns></returns>
        private int loadIOSFile()
        {
            // Chooses the target-list source by DevelopMode; both loaders replace g_ipswList only
            // when the download and parse succeed.
            if (g_bDevelopMode)
            {
                return loadIOSFileQA();
            }
            return loadIOSFileRelease();
        }
        /// <summary>
        /// Loads the alive_firmwares JSON array and keeps every element whose text does not start
        /// with "ipod1,1" in any case. Duplicates are kept as given.
        /// </summary>
        private int loadIOSFileQA()
        {
            string Method = MethodInfo.GetCurrentMethod().Name;
            logIt("Info", Method + "++");
            int iret = (int)ErrorID.FD_FAIL;
            try
            {
                var url = string.Format("http://{0}/api/alive_firmwares", g_domain);
                logIt("Debug:" + Method, url);
                using (WebClient wc = new WebClient())
                {
                    string s = wc.DownloadString(url);
                    JArray arrayIpsw = JArray.Parse(s);
                    var filterIpswList = from ipsw in arrayIpsw
                                         where !ipsw.ToString().ToLower().StartsWith("ipod1,1")
                                         select ipsw.ToString();
                    string[] ipswArry = filterIpswList.ToArray();
                    g_ipswList = new ArrayList(ipswArry);

                }
                logIt("Debug:" + Method, "ipswList.Count=" + g_ipswList.Count);
                iret = (int)ErrorID.FD_SUCCESS;
            }
            catch (Exception ex)
            {
                iret = (int)ErrorID.FD_FAIL;
                logIt("Error:" + Method, ex + "");
            }
            logIt("Info", Method + "--");
            return iret;
        }
        /// <summary>
        /// Builds the target list from the release service. The reply must have "ok" equal to 1 and
        /// a "results" array. Each result carries an IOSFileInfo string that is itself JSON, whose
        /// ipsw, last_ipsw and config properties each hold a string dictionary. Values from ipsw
        /// are always taken; values from last_ipsw are taken only when config's useLastIpsw is
        /// true. Empty values and names starting with "ipod1,1" are dropped, and duplicates are
        /// removed at the end.
        /// </summary>
        private int loadIOSFileRelease()
        {
            string Method = MethodInfo.GetCurrentMethod().Name;
            int iret = (int)ErrorID.FD_SUCCESS;
            logIt("Info", Method + "++");
            try
            {
                var url = g_ipswUrl;
                logIt("Debug:" + Method, url);
                List<string> completeList = new List<string>();
                using (WebClient wc = new WebClient())
                {
                    string s = wc.DownloadString(url);
                    var jobj = (JObject)JsonConvert.DeserializeObject(s);
                    // When ok is not 1, the list becomes empty and the method still returns
                    // FD_SUCCESS.
                    if (1 == (int)jobj["ok"])
                    {
                        var jArry = (JArray)jobj["results"];
                        foreach (var jo in jArry)
                        {
                            var ipswJsonS = (string)jo["IOSFileInfo"];
                            var jobjIpsw = (JObject)JsonConvert.DeserializeObject(ipswJsonS);
                            // Reset for each result and set only by its config property, so
                            // last_ipsw counts only when config comes before it in that object.
                            bool useLast = false;
                            var jenu = jobjIpsw.Children();
                            foreach (var elem in jenu)//child
                            {
                                var prop = (JProperty)elem;
                                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(prop.Value.ToString());
                                if (string.Compare(prop.Name, "ipsw", true) == 0)
                                {
                                    var ipswAry = dict.Where(info => !string.IsNullOrEmpty(info.Value) && !info.Value.ToLower().StartsWith("ipod1,1"))
                                        .Select(info => info.Value).ToList<string>();
                                    completeList.AddRange(ipswAry);
                                }
                                else if (string.Compare(prop.Name, "last_ipsw", true) == 0 && useLast)
                                {
                                    var ipswAry = dict.Where(info => !string.IsNullOrEmpty(info.Value) && !info.Value.ToLower().StartsWith("ipod1,1"))
                                        .Select(info => info.Value).ToList<string>();
                                    completeList.AddRange(ipswAry);
                                }
                                else if (string.Compare(prop.Name, "config", true) == 0)
                                {
                                    // A missing useLastIpsw key throws, which fails the whole
                                    // load; a value that is not a boolean leaves useLast false.
                                    bool.TryParse(dict["useLastIpsw"], out useLast);
                                }
                            }
                        }
                    }
                }
                // The earlier list is replaced only here, after every result has been read.
                this.g_ipswList = new ArrayList(completeList.Distinct().ToArray<string>());
                logIt("Debug:" + Method, "ipsw.Count=" + this.g_ipswList.Count);
                iret = (int)ErrorID.FD_SUCCESS;
            }
            catch (Exception ex)
            {
                iret = (int)ErrorID.FD_FAIL;
                logIt("Error:" + Method, ex);
            }
            logIt("Info", Method + "--");
            return iret;
        }
        /// <summary>
        /// Body of the had_firmwares post; the field names are the JSON keys the server receives.
        /// </summary>
        struct ReportHadFirmwares
        {
            public string pc_id;
            public ArrayList had_firmware_ids;
            public ArrayList target_firmware_ids;
        }
        /// <summary>
        /// Body of the update_progress post; finished is 0 while downloading and 1 once extraction
        /// has succeeded.
        /// </summary>
        struct ReportUploadProgress
        {
            public string pc_id;
            public string firmware_id;
            public int progress;
            public int finished;
        }
        /// <summary>
        /// Body of the get_ipsw post, listing every firmware still queued so the server can pick
        /// one.
        /// </summary>
        struct RequestGetIpsw
        {
            public string pc_id;
            public ArrayList firmware_ids;
        }
        /// <summary>
        /// Accepts a single path segment: not empty, no characters that Windows file names reject
        /// (which include the directory separators), and not "." or "..". For example, "a.ipsw"
        /// passes while "sub\\a.ipsw" fails.
        /// </summary>
        private static bool isPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "." && name != "..";
        }
        /// <summary>
        /// Messages are dropped when nothing has subscribed to logItEvent.
        /// </summary>
        private void logIt(string tag, object s)
        {
            if (logItEvent != null)
            {
                logItEvent(tag, s);
            }
        }
        /// <summary>
        /// Returns the ErrorID name for a code, such as "FD_REQUESTAWAIT" for 404; Enum.GetName
        /// gives null for a code not in the enum.
        /// </summary>
        public string GetErrorString(int errorcode)
        {
            return Enum.GetName(typeof(ErrorID), errorcode);
        }
    }
}
