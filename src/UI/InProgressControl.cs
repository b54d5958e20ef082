/*
 * Shows the installer's in-progress screen. It copies any current and overall messages and
 * percentages from InstallationProgress.ProgressChanged events into labels and progress bars,
 * switching to the UI thread with BeginInvoke when an event arrives on another thread. Meanwhile a
 * WinForms timer rotates a fixed list of messages and images, and each entry's Delay sets the wait
 * before the next one. A GDI helper can also report the screen's DPI scale as a percentage.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Updater.Log;
using Updater.Properties;
using Updater.Utility;

namespace Updater.UI
{
    public class InProgressControl : UserControl
    {
        /// <summary>
        /// Subscribes to progress events and shows entry 0 at once, so label2 never shows its
        /// designer text "label2".
        /// </summary>
        public InProgressControl(InstallationProgress installationProgress, FreshInstallWizard wizard)
        {
            _wizard = wizard;
 
            InitializeComponent();
            _installationProgress = installationProgress;
            _installationProgress.ProgressChanged += InstallationProgressProgressChanged;
            UpdateMessage(_messageIndex);

            // The first switch comes after 30000 ms, not after entry 0's own 15000 ms Delay; later
            // waits come from each entry's Delay.
            timer1.Interval = 30000;
            timer1.Tick += Timer1_Tick;
            timer1.Start();
        }

        /// <summary>
        /// Returns the vertical DPI as a percent of 96; if GDI fails it logs the error and returns
        /// 125.
        /// </summary>
        private float GetDpiScalingFactor()
        {
            try
            {
                var g = Graphics.FromHwnd(IntPtr.Zero);
                var desktop = g.GetHdc();
                var logpixelsy = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSY);


                // For example, a LOGPIXELSY of 120 gives 120 / 96 * 100 = 125, and 96 gives 100.
                var  CurrentDpi = (float)logpixelsy / 96 * 100;
                g.ReleaseHdc(desktop);
                g.Dispose();
              

                return CurrentDpi;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to return the Dpi scaling factor");
                return 125f;
            }
        }

       
        /// <summary>
        /// Stops the timer while the message changes and restarts it in finally, so the rotation
        /// continues even when the catch block returns.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                timer1.Stop();
                _messageIndex++;
                // The index wraps to 1, not 0, so the first entry shows only at startup; with six
                // entries the order is 0,1,2,3,4,5,1,2,…
                if (_messageIndex >= _messageInfos.Length)
                {
                    _messageIndex = 1;
                }

                UpdateMessage(_messageIndex);

                // The new interval is set while the timer is stopped and takes effect when finally
                // calls Start.
                timer1.Interval = _messageInfos[_messageIndex].Delay;
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                timer1.Start();
            }
        }

        /// <summary>
        /// Every field is optional: a null or empty string, or a null percent, leaves that part of
        /// the display unchanged, so an event that carries only overall data leaves the
        /// current-process widgets as they were.
        /// </summary>
        private void InstallationProgressProgressChanged(object sender, InstallationProgressEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CurrentMessage))
            {
                Updatelabel(currentProcessLabel, "CURRENT PROCESS  " + e.CurrentMessage);
            }

            if (!string.IsNullOrEmpty(e.CurrentStatusMessage))
            {
                Updatelabel(currentProcessMessageLabel, e.CurrentStatusMessage);
            }

            if (e.CurrentPercent != null)
            {
                UpdateProgressBar(currentProgressBar, (int)e.CurrentPercent);
            }

            if (!string.IsNullOrEmpty(e.OverallMessage))
            {
                Updatelabel(overallProcessLabel, "OVERALL PROGRESS  " + e.OverallMessage);
            }

            if (!string.IsNullOrEmpty(e.OverallStatusMessage))
            {
                Updatelabel(overallProcessMessageLabel, e.OverallStatusMessage);
            }

            if (e.OverallPercent != null)
            {
                UpdateProgressBar(overallProgressBar, (int)e.OverallPercent);
            }
        }

        /// <summary>
        /// Delay is in milliseconds and is 30000 unless an initializer sets it.
        /// </summary>
        private class MessageInfo
        {
            public MessageInfo()
            {
                Delay = 30000;
            }
            public Image Image { get; set; }
            public string Message { get; set; }
            public int Delay { get; set; }
        }
        /// <summary>
        /// "&amp;&amp;" shows as a single ampersand in a Label that uses mnemonics.
        /// </summary>
        readonly MessageInfo[] _messageInfos = new MessageInfo[]
            {
                new MessageInfo{ Delay=15000, Image=Resources.drawer, Message="Your installation is underway"},
                new MessageInfo{ Delay=15000, Image=Resources.tablets, Message="Stay on top of Market developments"},
                new MessageInfo{ Delay=15000, Image=Resources.tablets, Message="Explore comprehensive Company information"},
                new MessageInfo{ Delay=15000, Image=Resources.hat, Message="Gain insights to build client relationships"},
                new MessageInfo{ Delay=15000, Image=Resources.hat, Message="Combine client && market data to power your decisions"},
                new MessageInfo{ Delay=15000, Image=Resources.people, Message="Anytime, Anywhere"},
              
            };

        /// <summary>
        /// Reads a device capability from the desktop device context, using an index from
        /// DeviceCap.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(nint hdc, int nIndex);

         /// <summary>
         /// Each value is a GDI index passed to GetDeviceCaps.
         /// </summary>
         public enum DeviceCap
        {
            /// <summary>
            /// Vertical height of the screen in pixels
            /// </summary>
            VERTRES = 10,
            /// <summary>
            /// Current vertical resolution
            /// </summary>
            DESKTOPVERTRES = 117,
            /// <summary>
            /// Logical Pixels Y Axis
            /// </summary>
            LOGPIXELSY= 90
        }
        /// <summary>
        /// An index outside the array throws inside the try block, so it is logged and not
        /// rethrown.
        /// </summary>
        private void UpdateMessage(int messageIndex)
        {
            try
            {
                var messageInfo = _messageInfos[messageIndex];
                if (pictureBox1.InvokeRequired)
                {
                    pictureBox1.BeginInvoke((MethodInvoker)(() => pictureBox1.Image = messageInfo.Image));
                }
                else
                {
                    pictureBox1.Image = messageInfo.Image;
                }

                if (label2.InvokeRequired)
                {
                    label2.BeginInvoke((MethodInvoker)(() => label2.Text = messageInfo.Message));
                }
                else
                {
                    label2.Text = messageInfo.Message;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to update image");
            }
        }

        /// <summary>
        /// BeginInvoke queues the change and returns at once, so the label updates later on the UI
        /// thread with the text captured by the closure.
        /// </summary>
        private void Updatelabel(Label label, string text)
        {
            if (label.InvokeRequired)
            {
                label.BeginInvoke((MethodInvoker)(() => label.Text = text));
            }
            else
            {
                label.Text = text; 
            }
        }

        /// <summary>
        /// Marshals the same way as Updatelabel; the value must fall within the bar's range.
        /// </summary>
        private void UpdateProgressBar(ProgressBar bar, int value)
        {
            if (bar.InvokeRequired)
            {
                bar.BeginInvoke((MethodInvoker)(() => bar.Value = value));
            }
            else
            {
                bar.Value = value;
            }
        }
        /// <summary>
        /// Clears only the four text labels, leaving both progress bars as they are, and does not
        /// marshal, so it must run on the UI thread.
        /// </summary>
        private void ResetProgress()
        {
            currentProcessLabel.Text = "";
            currentProcessMessageLabel.Text = "";
            overallProcessLabel.Text = "";
            overallProcessMessageLabel.Text = "";
        }

        private FreshInstallWizard _wizard;
        private int _messageIndex;
        /// <summary>
        /// The source of the ProgressChanged events that the constructor subscribes to.
        /// </summary>
        private InstallationProgress _installationProgress;
        /// <summary>
        /// timer1 is created inside components, so disposing components also disposes the
        /// message-rotation timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Layout code; label1 and pictureBox1 start hidden, so the rotating images are set but not
        /// shown.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InProgressControl));
            label1 = new Label();
            panel1 = new Panel();
            label2 = new Label();
            pictureBox1 = new PictureBox();
            overallProgressBar = new CustomProgressBar();
            currentProgressBar = new CustomProgressBar();
            currentProcessLabel = new Label();
            overallProcessLabel = new Label();
            overallProcessMessageLabel = new Label();
            currentProcessMessageLabel = new Label();
            pictureBox4 = new PictureBox();
            timer1 = new System.Windows.Forms.Timer(components);
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox4).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.Transparent;
            label1.Font = new System.Drawing.Font("Arial", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label1.ForeColor = Color.Black;
            label1.Location = new Point(318, 172);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new Size(390, 35);
            label1.TabIndex = 0;
            label1.Text = "Your installation is underway";
            label1.Visible = false;
            // 
            // panel1
            // 
            panel1.BackColor = Color.Transparent;
            panel1.Controls.Add(label2);
            panel1.Controls.Add(pictureBox1);
            panel1.Controls.Add(overallProgressBar);
            panel1.Controls.Add(currentProgressBar);
            panel1.Controls.Add(label1);
            panel1.Controls.Add(currentProcessLabel);
            panel1.Controls.Add(overallProcessLabel);
            panel1.Controls.Add(overallProcessMessageLabel);
            panel1.Controls.Add(currentProcessMessageLabel);
            panel1.Location = new Point(0, 107);
            panel1.Margin = new Padding(4);
            panel1.Name = "panel1";
            panel1.Size = new Size(1045, 681);
            panel1.TabIndex = 15;
            // 
            // label2
            // 
            label2.Font = new System.Drawing.Font("Arial", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label2.ForeColor = Color.Black;
            label2.Location = new Point(246, 157);
            label2.Margin = new Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new Size(530, 90);
            label2.TabIndex = 16;
            label2.Text = "label2";
            label2.TextAlign = ContentAlignment.TopCenter;
            // 
            // pictureBox1
            // 
            pictureBox1.Location = new Point(683, 65);
            pictureBox1.Margin = new Padding(4);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(200, 89);
            pictureBox1.TabIndex = 15;
            pictureBox1.TabStop = false;
            pictureBox1.Visible = false;
            // 
            // overallProgressBar
            // 
            overallProgressBar.BackColor = Color.FromArgb(0, 0, 0);
            overallProgressBar.ForeColor = Color.FromArgb(0, 30, 255);
            overallProgressBar.Location = new Point(138, 370);
            overallProgressBar.Margin = new Padding(4);
            overallProgressBar.Name = "overallProgressBar";
            overallProgressBar.Size = new Size(767, 10);
            overallProgressBar.TabIndex = 9;
            // 
            // currentProgressBar
            // 
            currentProgressBar.BackColor = Color.FromArgb(0, 0, 0);
            currentProgressBar.ForeColor = Color.FromArgb(0, 30, 255);
            currentProgressBar.Location = new Point(138, 321);
            currentProgressBar.Margin = new Padding(4);
            currentProgressBar.Name = "currentProgressBar";
            currentProgressBar.Size = new Size(767, 10);
            currentProgressBar.TabIndex = 10;
            // 
            // currentProcessLabel
            // 
            currentProcessLabel.BackColor = Color.Transparent;
            currentProcessLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            currentProcessLabel.ForeColor = Color.Black;
            currentProcessLabel.Location = new Point(135, 300);
            currentProcessLabel.Margin = new Padding(4, 0, 4, 0);
            currentProcessLabel.Name = "currentProcessLabel";
            currentProcessLabel.Size = new Size(413, 22);
            currentProcessLabel.TabIndex = 11;
            currentProcessLabel.Text = "CURRENT PROCESS";
            // 
            // overallProcessLabel
            // 
            overallProcessLabel.BackColor = Color.Transparent;
            overallProcessLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            overallProcessLabel.ForeColor = Color.Black;
            overallProcessLabel.Location = new Point(138, 348);
            overallProcessLabel.Margin = new Padding(4, 0, 4, 0);
            overallProcessLabel.Name = "overallProcessLabel";
            overallProcessLabel.Size = new Size(590, 22);
            overallProcessLabel.TabIndex = 12;
            overallProcessLabel.Text = "OVERALL PROGRESS";
            // 
            // overallProcessMessageLabel
            // 
            overallProcessMessageLabel.BackColor = Color.Transparent;
            overallProcessMessageLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            overallProcessMessageLabel.ForeColor = Color.Black;
            overallProcessMessageLabel.Location = new Point(713, 348);
            overallProcessMessageLabel.Margin = new Padding(4, 0, 4, 0);
            overallProcessMessageLabel.Name = "overallProcessMessageLabel";
            overallProcessMessageLabel.Size = new Size(192, 18);
            overallProcessMessageLabel.TabIndex = 14;
            overallProcessMessageLabel.Text = "0 of 2 Completed";
            overallProcessMessageLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // currentProcessMessageLabel
            // 
            currentProcessMessageLabel.AutoEllipsis = true;
            currentProcessMessageLabel.BackColor = Color.Transparent;
            currentProcessMessageLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            currentProcessMessageLabel.ForeColor = Color.Black;
            currentProcessMessageLabel.Location = new Point(543, 300);
            currentProcessMessageLabel.Margin = new Padding(4, 0, 4, 0);
            currentProcessMessageLabel.Name = "currentProcessMessageLabel";
            currentProcessMessageLabel.Size = new Size(362, 22);
            currentProcessMessageLabel.TabIndex = 13;
            currentProcessMessageLabel.Text = "Copying Files";
            currentProcessMessageLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // pictureBox4
            // 
            pictureBox4.Image = (Image)resources.GetObject("pictureBox4.Image");
            pictureBox4.InitialImage = (Image)resources.GetObject("pictureBox4.InitialImage");
            pictureBox4.Location = new Point(100, 46);
            pictureBox4.Margin = new Padding(4);
            pictureBox4.Name = "pictureBox4";
            pictureBox4.Size = new Size(130, 62);
            pictureBox4.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox4.TabIndex = 9;
            pictureBox4.TabStop = false;
            // 
            // InProgressControl
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(pictureBox4);
            Controls.Add(panel1);
            Margin = new Padding(4);
            Name = "InProgressControl";
            Size = new Size(1045, 788);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox4).EndInit();
            ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components;
        private Label label1;
        private Label overallProcessMessageLabel;
        private Label currentProcessMessageLabel;
        private Label overallProcessLabel;
        private Label currentProcessLabel;
        private Panel panel1;
        private PictureBox pictureBox4;
        private Label label2;
        private PictureBox pictureBox1;
        private System.Windows.Forms.Timer timer1;
        private CustomProgressBar currentProgressBar;
        private CustomProgressBar overallProgressBar;
    }
}
