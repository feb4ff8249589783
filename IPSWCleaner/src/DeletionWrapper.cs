/*
 * Lists local .ipsw files grouped by version and fetches the ipsw file names a JSON web service
 * reports, so callers can compare disk contents with the service. Both sources take the version
 * from the second underscore-separated field of a file name. The lookup methods catch their own
 * exceptions, report them through logItEvent and return null or an empty string instead, so
 * callers must check results.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IPSWCleaner
{
    internal class DeletionWrapper : IDisposable
    {
        // Log it
        public delegate void logItDelegate(string tag, object msg);
        /// <summary>
        /// Errors reach a caller only when a handler is attached; with none, the null or empty
        /// return is the only sign of failure.
        /// </summary>
        public event logItDelegate logItEvent;
        void logIt(string tag, object msg)
        { if (logItEvent != null) logItEvent(tag, msg); }

        private string g_url = string.Empty;
        private string g_dmgRoot = string.Empty;

        public DeletionWrapper(string dmgRoot, string ipswUrl = @"http://ipsw.example/api/iosmonitor/query")
        {
            g_url = ipswUrl;
            g_dmgRoot = dmgRoot;
        }

        ~DeletionWrapper()
        {
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #region get version list
        public IDictionary<Version, List<string>> GetVersionList()
        {
            return getVersionList(g_dmgRoot);
        }

        private IDictionary<Version, List<string>> getVersionList(string dmgRoot)
        {
            try
            {
                string[] files = Directory.GetFiles(dmgRoot, "*.ipsw");

                // Files are grouped by version, e.g. iPhone_10.3.1_x.ipsw lands under 10.3.1; a
                // name with no underscore or a one-number field such as 10 makes new Version
                // throw, failing the whole listing.
                var dmgDict = (from ipsw in files
                               group ipsw by new Version(Path.GetFileName(ipsw).Split('_')[1])
                                   into z
                                   orderby z.Key descending
                                   select z).ToDictionary(
                                           o => o.Key,
                                           o => o.ToList());
                return dmgDict;
            }
            catch (Exception ex)
            {
                logIt("Error", ex);
            }
            return null;
        }
        #endregion

        #region get json ipsw list
        public IList GetLatestIpsw()
        {
            return getLatestIpsw(g_url);
        }

        private IList getLatestIpsw(string url)
        {
            try
            {
                bool useLatestIpsw = false;
                List<string> model = new List<string>();
                using (WebClient wc = new WebClient())
                {
                    string strJSon = wc.DownloadString(url);
                    // The response must carry ok equal to 1 and a results array whose items hold
                    // IOSFileInfo as a JSON string, hence the second parse below.
                    JObject resultsJObject = (JObject)JsonConvert.DeserializeObject(strJSon);

                    if (1 == (int)resultsJObject["ok"])
                    {
                        JArray iosFileInfoJArray = (JArray)resultsJObject["results"];
                        foreach (JToken token in iosFileInfoJArray)
                        {
                            string strIOSFileInfo = (string)token["IOSFileInfo"];
                            JObject iosFileInfoObject = (JObject)JsonConvert.DeserializeObject(strIOSFileInfo);

                            // Reset per result so one result's config does not carry over to the
                            // next.
                            useLatestIpsw = false;
                            foreach (JProperty jp in iosFileInfoObject.Children())
                            {
                                // Each property value must be a flat object of string values, or
                                // deserializing throws and the whole list is lost.
                                Dictionary<string, string> model_ipsw = JsonConvert.DeserializeObject<Dictionary<string, string>>(jp.Value.ToString());

                                if (0 == string.Compare(jp.Name, "ipsw", true))
                                {
                                    List<string> listIpsw = (from info in model_ipsw
                                                             where !String.IsNullOrEmpty(info.Value)
                                                             select info.Value).ToList();
                                    model.AddRange(listIpsw);
                                }
                                else if (0 == string.Compare(jp.Name, "last_ipsw", true) && useLatestIpsw)
                                {
                                    List<string> listIpsw = (from info in model_ipsw
                                                             where !String.IsNullOrEmpty(info.Value)
                                                             select info.Value).ToList();
                                    model.AddRange(listIpsw);
                                }
                                else if (0 == string.Compare(jp.Name, "config", true))
                                {
                                    // A missing useLastIpsw key throws; an unparsable value leaves
                                    // the flag false.
                                    bool.TryParse(model_ipsw["useLastIpsw"], out useLatestIpsw);
                                }
                            }
                        }
                    }

                    // Names listed by several results appear once; when ok is not 1 the list is
                    // empty rather than null.
                    return model.Distinct().ToList();
                }
            }
            catch (Exception ex)
            {
                logIt("Error", ex);
            }
            return null;
        }
        #endregion

        public string GetLatestVersion(IList versionList = null)
        {
            try
            {
                IList model = versionList ?? getLatestIpsw(g_url);

                // Max over Version objects picks 10.0.1 over 9.3, unlike a string compare. An
                // empty list makes Max return null and ToString throw, and a null list makes Cast
                // throw; both end in the catch with an empty string.
                string version = (from ipsw in model.Cast<string>()
                                  select new Version(ipsw.Split('_')[1])).ToList().Max().ToString();
                return version;
            }
            catch (Exception ex)
            {
                logIt("Error", ex);
            }
            return string.Empty;
        }
    }
}
