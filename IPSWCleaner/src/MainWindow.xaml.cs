/*
 * Lists IPSW firmware files in a target folder, grouped by version, and deletes the chosen ones
 * along with a disk image named inside each archive. DeletionWrapper supplies the version groups
 * and the names of the latest firmware, and only groups after the first nKeepQuantity are
 * candidates. In auto mode, Window_Loaded deletes every candidate not in the latest list and shuts
 * the app down. Otherwise RefreshVersionList fills a version list box and a grid, and checkbox and
 * row events keep their selections in step until btnDelete_Click calls delList. findLimitDMG runs
 * 7z.exe to name each archive's image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using System.Windows.Media;
using System.Diagnostics;
using Path = System.IO.Path;



namespace IPSWCleaner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public string strTargetFolderPath
        {
            get { return _strTargetFolderPath; }
            set { _strTargetFolderPath = value; }
        }

        public string strJsonFilePath
        {
            get { return _strJsonFilePath; }
            set { _strJsonFilePath = value; }
        }

        public string strProfileServerUrl
        {
            get { return _strProfileServerUrl ; }
            set { _strProfileServerUrl = value; }
        }
        /// <summary>
        /// Where the latest-firmware list is read: the /json= file when given, else the /ps= URL.
        /// </summary>
        private string strLatestListPath
        {
            get { return String.IsNullOrEmpty(strJsonFilePath) ? strProfileServerUrl : strJsonFilePath; }
        }
        /// <summary>
        /// Read in Window_Loaded, so it must be set before the window loads.
        /// </summary>
        public bool bAutoMode { get; set; }
        /// <summary>
        /// Number of leading version groups, in the order GetVersionList returns them, that are
        /// never offered for deletion.
        /// </summary>
        public int nKeepQuantity { get; set; }
        private string _strTargetFolderPath = String.Empty;
        private string _strJsonFilePath = String.Empty;
        private string _strProfileServerUrl = "http://firmware-server.example/api/iosmonitor/query";
        public List<String> listLocal_ipsw = new List<string>();
        public List<String> listLocal_dmg = new List<string>();
        public List<String> listNeedDelete_ipsw = new List<string>();
        public List<JsonDeleteClass> listFinalJson = new List<JsonDeleteClass>();
        
        /// <summary>
        /// Maps each version to the paths of its IPSW files; the code takes only the file name from
        /// each path.
        /// </summary>
        public IDictionary<Version, List<string>> dicVersion = new Dictionary<Version, List<string>>(); 

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (bAutoMode)
            {
                // Auto mode never shows the list; AutoDeletion ends by shutting the application
                // down.
                AutoDeletion();
                return;
            }
            
            RefreshVersionList();
        }

        private void AutoDeletion()
        {
            try
            {
                // The wrapper is disposed when the block ends, after both the groups and the
                // latest list have been read.
                using (DeletionWrapper iDeletion = new DeletionWrapper(strTargetFolderPath, strLatestListPath))
                {
                    var dic = iDeletion.GetVersionList();
                    var iLatest = iDeletion.GetLatestIpsw();
                    // An empty latest list deletes nothing, so a failed lookup of the latest
                    // firmware cannot cause every candidate to be removed.
                    if (iLatest.Count > 0)
                    {
                        var iFull = dic.Values.Skip(nKeepQuantity);
                        List<JsonDeleteClass> finalList = new List<JsonDeleteClass>();

                        foreach (var item in iFull)
                        {
                            // Files whose names are in the latest list are kept even inside a
                            // deletable group.
                            var iDel = item.Where(ipsw => !iLatest.Contains(Path.GetFileName(ipsw)));

                            var el = iDel.Select(ipsw => new JsonDeleteClass
                            {
                                jsonDeleteItemIPSW = Path.GetFileName(ipsw),
                                jsonDeleteItemDMG = findLimitDMG(ipsw, false),
                                bJsonDeleteSelect = true,
                            }).ToList();
                            finalList.AddRange(el);
                        }
                        delList(finalList);
                    }
                }
            }
            catch (Exception e)
            {
                LogIt(e.Message);
            }
            // Runs whether deletion succeeded or threw, so auto mode always exits.
            App.Current.Shutdown();
        }

        private void delList(List<JsonDeleteClass> listDeletion)
        {
            try
            {
                // Only rows flagged for deletion are handled. For each, the IPSW and then its
                // image are deleted from the target folder, and a file that is already gone is
                // skipped.
                listDeletion.FindAll(item => item.bJsonDeleteSelect == true)
                .ForEach(item =>
                {
                    LogIt("******************" + item.jsonDeleteItemIPSW);
                    string filePath = Path.Combine(strTargetFolderPath, item.jsonDeleteItemIPSW);
                    LogIt("*************EXIST" + filePath);
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    string tempFilePath = Path.Combine(strTargetFolderPath, item.jsonDeleteItemDMG);
                    LogIt("*************EXIST" + tempFilePath);
                    if (File.Exists(tempFilePath))
                        File.Delete(tempFilePath);
                });
            }
            catch (Exception e)
            {
                // The first failure stops the loop, so files deleted before it stay deleted. The
                // callers log the message.
                throw e;
            }
        }

        private void RefreshVersionList()
        {
            // The button stays grey when the folder is missing or no rows are found.
            DeleteButtonGray();
            if (Directory.Exists(strTargetFolderPath) == true)
            {
                IList iLatest;
                using (DeletionWrapper iDeletion = new DeletionWrapper(strTargetFolderPath, strLatestListPath))
                {
                    dicVersion = iDeletion.GetVersionList();
                    // Membership here marks rows as latest so the delete prompt can warn about
                    // them.
                    iLatest = iDeletion.GetLatestIpsw();
                }
                // The list box and the grid show the groups past the first nKeepQuantity, the same
                // groups that auto mode deletes. With nKeepQuantity at 0 every group is shown.
                lbVersion.ItemsSource = dicVersion.Keys.Skip(nKeepQuantity);
                listFinalJson.Clear();
                var iListIPSW = dicVersion.Values.Skip(nKeepQuantity);
                foreach (var item in iListIPSW)
                {
                    var el = item.Select(ipsw => new JsonDeleteClass
                    {
                        jsonDeleteItemIPSW = Path.GetFileName(ipsw),
                        jsonDeleteItemDMG = findLimitDMG(ipsw, false),
                        bJsonDeleteSelect = false,
                        bLatest = iLatest.Contains(Path.GetFileName(ipsw)),
                    }).ToList();
                    // Ticking a row in the grid raises PropertyChanged, which keeps the version
                    // list box selection matched to the grid.
                    el.ForEach(row => row.PropertyChanged += item_PropertyChanged);
                    listFinalJson.AddRange(el);
                }
                // Clearing ItemsSource first makes the grid rebuild its rows, because a List<T>
                // sends no change notices.
                dgContent.ItemsSource = null;
                dgContent.ItemsSource = listFinalJson;
                if (listFinalJson.Count > 0)
                {
                    DeleteButtonNormal();
                }

            }
        }

        private void item_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            JsonDeleteClass instance = sender as JsonDeleteClass;
            if (instance != null)
            {
                // The version is the second underscore-separated field. For example,
                // Device_16.1_Build_Restore.ipsw gives 16.1, which must parse as a Version.
                string versionStr = instance.jsonDeleteItemIPSW.Split('_')[1];
                // The underscores on both sides keep 6.1 from matching a name that holds _16.1_.
                bool bFind = listFinalJson.Any(item => (item.jsonDeleteItemIPSW.Contains("_" + versionStr + "_") && item.bJsonDeleteSelect == true));

                // Version compares by value, so this new instance matches the Version already in
                // the list box.
                Version iVersion = new Version(versionStr);
                if (bFind)
                    lbVersion.SelectedItems.Add(iVersion);
                else
                    while (lbVersion.SelectedItems.Contains(iVersion))
                        lbVersion.SelectedItems.Remove(iVersion);
            }
        }


        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The checkbox content is the version text shown for a list box item. Every grid row
            // of that version is flagged for deletion.
            string version = (sender as CheckBox).Content.ToString();
            listFinalJson
                .FindAll(item => item.jsonDeleteItemIPSW.Contains("_" + version + "_"))
                .ForEach(item => { item.bJsonDeleteSelect = true;});
            dgContent.ItemsSource = null;
            dgContent.ItemsSource = listFinalJson;
        }



        private void CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            // Clears the deletion flag on every row of the unticked version, the reverse of
            // CheckBox_Checked.
            string version = (sender as CheckBox).Content.ToString();
            listFinalJson
                .FindAll(item => item.jsonDeleteItemIPSW.Contains("_"+version+"_"))
                .ForEach(item => item.bJsonDeleteSelect = false);
            dgContent.ItemsSource = null;
            dgContent.ItemsSource = listFinalJson;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void bdrWindowTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var image = MessageBoxImage.None;
            ArrayList arList = new ArrayList();
            arList.Add("Do you want to delete this files?");
            // The warning icon and line are added only when a ticked row is among the latest
            // firmware.
            if (listFinalJson.Any(o => o.bJsonDeleteSelect == true && o.bLatest == true))
            {
                arList.Add("***Contains Latest Firmware***");
                image = MessageBoxImage.Warning;
            }
            if (MessageBox.Show(string.Join("\n", arList.ToArray()), "Warning", MessageBoxButton.YesNo, image) == MessageBoxResult.No)
                return;
            // The button is greyed while deleting. RefreshVersionList turns it back on if rows
            // remain, but on failure the error is only logged and the list is not refreshed.
            DeleteButtonGray();
            try
            {
                delList(listFinalJson);
                MessageBox.Show("Delete Action Completed.", "Sucess", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshVersionList();
            }
            catch (Exception e1)
            {
                LogIt(e1.Message);
            }
        }

        /// <summary>
        /// Get Dmg file which biggest or smallest
        /// bBiggest is true to get biggest 
        /// otherwise smallest 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="bBiggest"></param>
        /// <returns></returns>
        private string findLimitDMG(string filePath, bool bBiggest = true)
        {
            LogIt("Debug:findLimitDMG" + filePath);
            String strFileName = String.Empty;
            try
            {
                // 7z.exe is looked for in the folder of the running executable, not in the working
                // directory.
                string strPath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                var path = System.IO.Path.Combine(strPath, "7z.exe");
                var info = new ProcessStartInfo();
                info.FileName = path;
                // The l command lists the archive's contents to standard output.
                info.Arguments = string.Format("l \"{0}\"", filePath);
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = true;

                Process pro = Process.Start(info);

                using (StreamReader result = pro.StandardOutput)
                {
                    // Sorted by size key; two images of equal size keep only the later name.
                    SortedList sList = new SortedList();
                    string line = null;
                    while ((line = result.ReadLine()) != null)
                    {
                        // Only listing lines ending in dmg count. On such a line, the first
                        // space-separated token that parses as a long is taken as the size, and
                        // the last token as the name.
                        if (line.EndsWith("dmg"))
                        {
                            string[] elements = line.Split(new char[] { ' ' });

                            long nSize = 0;
                            foreach (string s in elements)
                            {
                                // When no token parses, TryParse leaves nSize at 0, so that line
                                // is stored under size 0. For example, sizes 1200 and 300 sort
                                // with 300 at index 0, the pick made by callers passing false.
                                if (long.TryParse(s, out nSize))
                                    break;
                            }
                            sList[nSize] = elements[elements.Length - 1];
                        }

                    }
                    // Index 0 picks the smallest image and Count - 1 the biggest. With no dmg
                    // lines, "biggest" gives -1 and is skipped. "Smallest" makes the lookup fail,
                    // the catch below logs the error, and an empty string is returned.
                    var selectedPickIndex = bBiggest?sList.Count - 1: 0;
                    if (selectedPickIndex > -1)
                        strFileName = "" + sList.GetByIndex(selectedPickIndex);
                }
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child. A process still running after 10 seconds is killed.
                pro.WaitForExit(10000);
                if (pro.HasExited == false)
                {
                    pro.Kill();
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing 7z.exe, is logged and an empty name is returned.
                LogIt(e.Message);
            }

            return strFileName;
        }

        private void drawLoading()
        {
            // Twelve spokes, each turned 30 degrees further about the centre, with opacity rising
            // from 0 to 11/12, so the ring fades around its circle.
            for (int i = 0; i < 12; i++)
            {
                Line line = new Line
                {
                    X1 = 25,
                    X2 = 25,
                    Y1 = 0,
                    Y2 = 15,
                    StrokeThickness = 4,
                    Stroke = Brushes.White,
                    Width = 50,
                    Height = 50,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    RenderTransformOrigin = new Point(.5d, .5d),
                    RenderTransform = new RotateTransform(i * 30),
                    Opacity = i / 12d
                };

                canvasLoading.Children.Add(line);
            }

            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 0;
            animation.To = 360;
            animation.RepeatBehavior = RepeatBehavior.Forever;
            // The default duration is one second, so at half speed one full turn takes two
            // seconds.
            animation.SpeedRatio = 0.5;
            spin.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void DeleteButtonGray()
        {
            // The recGrey overlay is shown with grey text and border as the disabled look;
            // DeleteButtonNormal hides it again.
            recGrey.Visibility = Visibility.Visible;
            btnDelete.Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153));
            btnDelete.BorderBrush = new SolidColorBrush(Color.FromRgb(153, 153, 153));
        }

        private void DeleteButtonNormal()
        {
            recGrey.Visibility = Visibility.Hidden;
            btnDelete.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            btnDelete.BorderBrush = new SolidColorBrush(Color.FromRgb(112, 112, 112));
        }
        /// <summary>
        /// Writes each message to the console and to every Trace listener.
        /// </summary>
        public static void LogIt(string s)
        {
            Console.Out.WriteLine(s);

            Trace.WriteLine(s);
        }
    }
}
