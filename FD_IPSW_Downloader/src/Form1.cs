/*
 * Runs the downloader's window. On load it configures the shared ipswWrapper from the app
 * settings, then drives it from two sources: a one-minute thread-pool timer, and immediate runs
 * started once a server address is known. Each work cycle checks in every time, but reports,
 * downloads and packages only while no download is under way and no other cycle holds g_workLock.
 * Wrapper log lines are queued by whichever thread raises them and moved into the list box by the
 * one-second UI timer, which also refreshes the progress bar and status label. Closing sets the
 * wrapper's Stop flag and stops both timers.
 */
namespace FD_IPSW_Downloader
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.Configuration;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    public class Form1 : Form
    {
        /// <summary>
        /// The executable's folder, set in Form1_Load. It becomes the wrapper's homePath, the base
        /// of a relative dmg folder and the place of domain.txt, and it is handed to Form_SetIP.
        /// </summary>
        private string g_exePath;
        /// <summary>
        /// Log lines come from the work threads; timer1 moves them into the list on the UI thread.
        /// </summary>
        private ConcurrentQueue<string> g_logLines = new ConcurrentQueue<string>();
        /// <summary>
        /// Held during report and package so that a timer cycle and an immediate cycle never run
        /// that part together. TryEnter makes the second cycle skip instead of wait.
        /// </summary>
        private object g_workLock = new object();
        /// <summary>
        /// Calls workCycle on a pool thread every 60 seconds, the first time 60 seconds after Load.
        /// </summary>
        private System.Threading.Timer g_workTimer;

        private IContainer components = null;
        private ListBox listBox1;
        private ProgressBar progressBar1;
        private Label label1;
        private Button button1;
        private System.Windows.Forms.Timer timer1;

        public Form1()
        {
            this.InitializeComponent();
            this.Load += new EventHandler(this.Form1_Load);
            this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            this.g_exePath = Application.StartupPath;
            // The wrapper is one shared instance, so the handler and settings set here apply to
            // every later cycle.
            ipswWrapper wrapper = ipswWrapper.getInstance();
            wrapper.logItEvent += new ipswWrapper.logItDelegate(this.wrapper_logItEvent);
            wrapper.homePath = this.g_exePath;
            // A relative dmg folder is taken from the exe folder.
            string dmgFolder = Path.Combine(this.g_exePath, ConfigurationManager.AppSettings["dmgFolder"]);
            // Path.Combine returns an absolute setting unchanged, so only a relative one lands
            // under the exe folder.
            if (!Directory.Exists(dmgFolder))
            {
                Directory.CreateDirectory(dmgFolder);
            }
            wrapper.dmgFolder = dmgFolder;
            wrapper.ipswUrl = ConfigurationManager.AppSettings["ipswUrl"];
            bool developMode;
            // TryParse leaves developMode false when the setting is missing or not a boolean, so
            // develop mode is on only for an explicit true.
            bool.TryParse(ConfigurationManager.AppSettings["developMode"], out developMode);
            wrapper.DevelopMode = developMode;

            this.timer1.Start();
            this.g_workTimer = new System.Threading.Timer(this.workCycle, null, 60 * 1000, 60 * 1000);

            FileInfo fi = new FileInfo(Path.Combine(this.g_exePath, "domain.txt"));
            // A saved address starts a cycle at once. Without one, the address dialog opens
            // modally during Load, before the main form appears.
            if (fi.Exists)
            {
                using (StreamReader reader = new StreamReader(fi.OpenRead()))
                {
                    // The first line is "ip:port".
                    this.immediatePerform(reader.ReadLine().Trim());
                }
            }
            else
            {
                this.button1_Click(this, EventArgs.Empty);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Form_SetIP gets this form so that it can pass the address it saves to
            // immediatePerform.
            using (Form_SetIP setIP = new Form_SetIP(this.g_exePath, this))
            {
                // Set before showing: set in Load, Mono recreates the shown dialog's window and
                // leaves the old one, whose mouse events reach the form after it is disposed.
                setIP.ShowInTaskbar = false;
                setIP.ShowDialog();
            }
        }

        /// <summary>
        /// Takes the server address and runs one work cycle at once, off the UI thread.
        /// </summary>
        public void immediatePerform(string domain)
        {
            // Domain is set before queuing, so the queued heartbeat already goes to the new
            // server.
            ipswWrapper.getInstance().Domain = domain;
            ThreadPool.QueueUserWorkItem(this.workCycle);
        }

        /// <summary>
        /// Checks in every time. The report and download run only when none is under way, so
        /// they do not overlap and the heartbeat goes on during a long download.
        /// </summary>
        private void workCycle(object state)
        {
            ipswWrapper wrapper = ipswWrapper.getInstance();
            try
            {
                wrapper.HeartbeatEvent();
                // A second cycle that arrives while one is busy returns at once, so a tick never
                // queues up behind a long download.
                if (wrapper.isDownloading || !Monitor.TryEnter(this.g_workLock))
                {
                    return;
                }
                try
                {
                    wrapper.ReportAndCheckStart();
                    wrapper.packageDMG();
                }
                finally
                {
                    // Released in finally, so an exception from the wrapper cannot leave every
                    // later cycle skipping.
                    Monitor.Exit(this.g_workLock);
                }
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, because an unhandled exception on a pool thread
                // would end the process.
                this.wrapper_logItEvent("Error:workCycle", ex);
            }
        }

        private void wrapper_logItEvent(string tag, object s)
        {
            // An exception object formats through its ToString, so the logged line carries its
            // message and stack trace.
            string line = string.Format("{0}: {1}", tag, s);
            Program.logIt(line);
            // Queued, not added to listBox1, because this runs on worker threads and controls may
            // only be touched from the UI thread.
            this.g_logLines.Enqueue(line);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            ipswWrapper wrapper = ipswWrapper.getInstance();
            string line;
            // Drains everything queued since the last tick, once a second.
            while (this.g_logLines.TryDequeue(out line))
            {
                this.listBox1.Items.Add(line);
            }
            // Older lines are dropped so that a long run does not fill the memory.
            while (this.listBox1.Items.Count > 1000)
            {
                this.listBox1.Items.RemoveAt(0);
            }
            if (this.listBox1.Items.Count > 0)
            {
                // Scrolls so that the newest line is visible.
                this.listBox1.TopIndex = this.listBox1.Items.Count - 1;
            }
            // The cast drops any fraction, so 42.7 shows as 42 on the bar's default 0 to 100
            // range.
            this.progressBar1.Value = (int)wrapper.downloadPercent;
            this.label1.Text = string.Format("MAC: {0}   Server: {1}   {2}   Latest version: {3}",
                wrapper.MacAddress, wrapper.Domain, wrapper.isDownloading ? "Downloading" : "Idle", wrapper.LatestVersion);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stop is the wrapper's flag for ending work under way, as the tests use it to end a
            // running round. Stopping the timers means no new cycle or UI refresh starts after
            // closing.
            ipswWrapper.getInstance().Stop = true;
            this.timer1.Stop();
            // Null when Load did not get as far as creating the timer.
            if (this.g_workTimer != null)
            {
                this.g_workTimer.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.listBox1 = new ListBox();
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.button1 = new Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // listBox1
            // 
            this.listBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listBox1.HorizontalScrollbar = true;
            this.listBox1.Location = new Point(12, 12);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new Size(660, 316);
            this.listBox1.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.Location = new Point(12, 338);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(540, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button1.Location = new Point(562, 338);
            this.button1.Name = "button1";
            this.button1.Size = new Size(110, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Set Server IP";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.Location = new Point(12, 370);
            this.label1.Name = "label1";
            this.label1.Size = new Size(660, 20);
            this.label1.TabIndex = 3;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(684, 399);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.listBox1);
            this.Name = "Form1";
            this.Text = "FD IPSW Downloader";
            this.ResumeLayout(false);
        }
    }
}
