/*
 * A dialog that edits the server IP stored as "ip:port" on the first line of domain.txt in the
 * directory passed to the constructor. On load it reads that line, keeps the port and shows the IP
 * in a fixed-width mask; on Confirm it validates the typed address, rewrites the file with the old
 * or default port, closes itself and hands the same "ip:port" string to the main form's
 * immediatePerform. The '.' key jumps between octets and Enter triggers Confirm.
 */
namespace FD_IPSW_Downloader
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Net;
    using System.IO;

    public class Form_SetIP : Form
    {
        /// <summary>
        /// Directory that holds domain.txt, used both when loading and when saving.
        /// </summary>
        public string g_exePath;
        /// <summary>
        /// Replaced only when domain.txt is read; the saved address always comes from the text box,
        /// not this field.
        /// </summary>
        private string g_serverIP = "127.0.0.1";
        /// <summary>
        /// Used when domain.txt is absent; only the IP is edited here.
        /// </summary>
        private string g_serverPort = "80";
        /// <summary>
        /// May be null, in which case Confirm only writes the file; otherwise it must be a Form1
        /// for the cast in button2_Click.
        /// </summary>
        public System.Windows.Forms.Form mainForm = null;

        private IContainer components = null;
        private MaskedTextBox maskedTextBox1;
        private Label label1;
        private Button button1;
        private Button button2;
        private Label label2;

        public Form_SetIP(string path, Form main)
        {
            this.InitializeComponent();
            this.Load += new EventHandler(this.Form_SetIP_Load);
            this.g_exePath = path;
            this.mainForm = main;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            string serverIP = this.maskedTextBox1.Text.Replace(" ", "");
            IPAddress ipAddress;

            if (IPAddress.TryParse(serverIP, out ipAddress))
            {
                FileInfo fi = new FileInfo(Path.Combine(this.g_exePath, "domain.txt"));
                // OpenWrite does not truncate, so the old file is removed first; otherwise a
                // shorter address would leave old bytes behind.
                if (fi.Exists)
                    fi.Delete();

                using (StreamWriter sw = new StreamWriter(fi.OpenWrite()))
                {
                    sw.WriteLine(string.Format("{0}:{1}", serverIP, this.g_serverPort));
                }
                // Closes the dialog through Cancel's handler before the main form is told about
                // the new address.
                this.button1.PerformClick();
                if (this.mainForm != null)
                {
                    ((Form1)this.mainForm).immediatePerform(string.Format("{0}:{1}", serverIP, this.g_serverPort));
                }
            }
            // After a failed parse the dialog stays open with the warning shown.
            this.label2.Visible = true;
        }

        private void Form_SetIP_Load(object sender, EventArgs e)
        {
            this.ShowInTaskbar = false;
            FileInfo fi = new FileInfo(Path.Combine(this.g_exePath, "domain.txt"));
            if (fi.Exists)
            {
                using (StreamReader reader = new StreamReader(fi.OpenRead()))
                {
                    // The first line must be "ip:port"; the port is kept and written back
                    // unchanged on save.
                    string[] strArray = reader.ReadLine().Trim().Split(new char[] { ':' });
                    this.g_serverIP = strArray[0];
                    // A line without ':' has no second element and throws here, as does an empty
                    // file, where ReadLine returns null.
                    this.g_serverPort = strArray[1];
                }

                IPAddress ipAddress;
                // A stored value that does not parse leaves the mask empty.
                if (IPAddress.TryParse(this.g_serverIP, out ipAddress))
                {
                    // Pads short octets so each one fills its three-slot group in the mask.
                    this.maskedTextBox1.Text = RegularAddress(this.g_serverIP);
                }

            }
            this.maskedTextBox1.Focus();
            // Hooked once here, when the form loads.
            this.maskedTextBox1.KeyPress += new KeyPressEventHandler(this.maskedTextBox1_KeyPress);
        }
        /// <summary>
        /// Moves the caret to the next octet when '.' is typed and treats Enter as Confirm.
        /// </summary>
        private void maskedTextBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            int iPos;
            int iOctet;

            char key = e.KeyChar;
            if (key.CompareTo('.') == 0)
            {
                iPos = this.maskedTextBox1.SelectionStart;
                int iOffset = 0;
                // Each octet takes three mask slots plus a dot, so the quotient is the octet and
                // the remainder the offset in it. Caret 5 gives octet 1, offset 1, and jumps to 8.
                iOctet = Math.DivRem(iPos, 4, out iOffset);
                // At offset 0 or in the last octet the caret stays where it is.
                switch (iOffset)
                {
                    case 1:
                    case 2:
                    case 3:
                        switch (iOctet)
                        {
                            case 0:
                                iPos = 4;
                                break;

                            case 1:
                                iPos = 8;
                                break;

                            case 2:
                                iPos = 12;
                                break;
                        }
                        break;
                }
                this.maskedTextBox1.SelectionStart = iPos;
            }
            else if (e.KeyChar.CompareTo('\r') == 0)
            {
                // Enter acts as Confirm.
                this.button2.PerformClick();
            }
        }

        private string RegularAddress(string original)
        {
            string ret = "000.000.000.000";
            if (original.Length == 15)
            {
                ret = original;
            }
            else
            {
                string[] split = original.Split(new char[] { '.' });
                for (int i = 0, j = split.Length - 1; i < j; i++)
                {
                    if(split[i].Length < 3)
                        split[i] = split[i].PadRight(3, ' ');
                }
                ret = String.Join(".", split);
            }
            return ret;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The "###.###.###.###" mask gives the 15-slot layout, four slots per octet, that the
        /// caret arithmetic and RegularAddress rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.maskedTextBox1 = new MaskedTextBox();
            this.label1 = new Label();
            this.button1 = new Button();
            this.button2 = new Button();
            this.label2 = new Label();
            this.SuspendLayout();
            // 
            // maskedTextBox1
            // 
            this.maskedTextBox1.Font = new Font("新細明體", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(136)));
            this.maskedTextBox1.ImeMode = ImeMode.Alpha;
            this.maskedTextBox1.Location = new Point(111, 12);
            this.maskedTextBox1.Mask = "###.###.###.###";
            this.maskedTextBox1.Name = "maskedTextBox1";
            this.maskedTextBox1.Size = new Size(149, 30);
            this.maskedTextBox1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("新細明體", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(136)));
            this.label1.Location = new Point(13, 12);
            this.label1.Name = "label1";
            this.label1.Size = new Size(92, 19);
            this.label1.TabIndex = 1;
            this.label1.Text = "Server IP:";
            // 
            // button1
            // 
            this.button1.Location = new Point(82, 78);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Cancel";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.BackColor = SystemColors.MenuHighlight;
            this.button2.ForeColor = SystemColors.Menu;
            this.button2.Location = new Point(185, 78);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Confirm";
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("新細明體", 18F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(136)));
            this.label2.ForeColor = Color.Red;
            this.label2.Location = new Point(13, 122);
            this.label2.Name = "label2";
            this.label2.Size = new Size(119, 24);
            this.label2.TabIndex = 4;
            this.label2.Text = "IP Invalid!";
            this.label2.Visible = false;
            // 
            // Form_SetIP
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(286, 155);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.maskedTextBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form_SetIP";
            this.Text = "Form_SetIP";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
