using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
namespace FD_IPSW_Downloader
{
    static class Program
    {
        public static void logIt(string s)
        {
            try
            {
                string outStr = string.Format("[FD_IPSW_Downloader]: {0}", s);
                System.Diagnostics.Trace.WriteLine(outStr);
            }
            catch (Exception)
            {

            }
        }
        private static Mutex _mutex;
        [STAThread]
        static void Main()
        {
            bool isOnlyCopy = false;

            try
            {
                // Opening succeeds only if another running copy already created the named mutex.
                _mutex = System.Threading.Mutex.OpenExisting("fd_IPSW_downloader_71114");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The flag is true when no other copy holds the name, so false means a copy is
                // already running.
                isOnlyCopy = true;
            }
            catch (Exception)
            {

            }

            if (isOnlyCopy)
            {
                // Created with initial ownership and kept in a static field so the name stays held
                // while the form runs. A copy that created it in the meantime is told apart here.
                _mutex = new System.Threading.Mutex(true, "fd_IPSW_downloader_71114", out isOnlyCopy);
            }
            if (!isOnlyCopy)
            {
                logIt("There is FD_IPSW_downloader running now");
                Environment.Exit(100000);
            }
            try
            {
                
                Application.Run(new Form1());
            }
            catch (Exception ex)
            {
                logIt(ex.ToString());
            }
        }
    }
}
