/*
 * Reads startup switches, copies them onto fields of one MainWindow and only then shows it,
 * falling back to defaults for the ipsw folder and keep count; it also defines the row type for a
 * selectable list of ipsw/dmg pairs.
 */
using System;
using System.Configuration.Install;
using System.Windows;

namespace IPSWCleaner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // support command line parameters to set dmg path, json path, server url, keep count and auto mode
        void App_Startup(object sender, StartupEventArgs e)
        {
            string dmg = string.Empty;
            string json = string.Empty;
            // InstallContext splits arguments of the form /name=value into Parameters, so
            // /dmg=C:\images /keep=5 yields the keys dmg and keep.
            InstallContext ctx = new InstallContext(null, e.Args);
            MainWindow win = new MainWindow();

            #region dmg path
            if (ctx.Parameters.ContainsKey("dmg"))
            {
                dmg = ctx.Parameters["dmg"];
                // A dmg path that does not name an existing folder is ignored and the default is
                // used instead.
                if (System.IO.Directory.Exists(dmg))
                {
                    win.strTargetFolderPath = dmg;
                }
                else
                {
                    // The environment value is joined with no separator added, so it must end in a
                    // path separator for the default to fall under it.
                    win.strTargetFolderPath = Environment.GetEnvironmentVariable("APSTHOME") + @"PST\Apple\Common\dmg";
                }
            }
            else
                win.strTargetFolderPath = Environment.GetEnvironmentVariable("APSTHOME") + @"PST\Apple\Common\dmg";
            #endregion

            #region json path
            if (ctx.Parameters.ContainsKey("json"))
            {
                json = ctx.Parameters["json"];
                win.strJsonFilePath = json;
            }
            #endregion

            #region server url for json file
            if (ctx.Parameters.ContainsKey("ps"))
            {
                win.strProfileServerUrl = ctx.Parameters["ps"];
            }
            #endregion

            #region keep count
            int nKeepQuantity = 3;
            if (ctx.Parameters.ContainsKey("keep"))
            {
                // TryParse writes 0 on failure, so the default is restored: /keep=abc gives 3,
                // while /keep=-1 parses and is kept as -1.
                if (!Int32.TryParse(ctx.Parameters["keep"], out nKeepQuantity))
                    nKeepQuantity = 3;
            }
            win.nKeepQuantity = nKeepQuantity;
           
            // Auto mode depends only on the switch being present; its value is not read.
            win.bAutoMode = ctx.Parameters.ContainsKey("auto");
            win.Show();
            #endregion
        }
    }

    /// <summary>
    /// Row model for the ipsw/dmg list; only bJsonDeleteSelect raises PropertyChanged, so a bound
    /// view sees later changes to that flag but not to the other properties, and new rows start
    /// selected.
    /// </summary>
    public class JsonDeleteClass : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies that the bound property has been changed.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string jsonDeleteItemIPSW { get; set; }
        public string jsonDeleteItemDMG { get; set; }

        private bool _bJsonDeleteSelect;
        public bool bJsonDeleteSelect
        {
            get { return _bJsonDeleteSelect; }
            set
            {
                _bJsonDeleteSelect = value;
                NotifyPropertyChanged("bJsonDeleteSelect");
            }
        }
        public bool bLatest { get; set; }

        public JsonDeleteClass()
        {
            jsonDeleteItemIPSW = string.Empty;
            jsonDeleteItemDMG = string.Empty;
            bJsonDeleteSelect = true;
            bLatest = false;
        }
    }
}
