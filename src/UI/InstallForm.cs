/*
 * Hosts a ProgressControl for the given InstallationProgress in a panel that fills a fixed dialog
 * with no control box. Two seconds after the form is built, a one-shot timer clears TopMost.
 */
using System;
using System.Windows.Forms;
using Updater.Log;
using Updater.Utility;

namespace Updater.UI
{
    public class InstallForm : Form
    {
        public InstallForm(InstallationProgress installationProgress)
        {
            InitializeComponent();
            _installationProgress = installationProgress;
            _progressForm = new ProgressControl(installationProgress);
            panel1.Controls.Add(_progressForm);

            // The Tick handler is wired in InitializeComponent, so it must run before this Start.
            timerTopMost.Interval = 2000;
            timerTopMost.Start();
        }

        /// <summary>
        /// Stops itself on the first tick, so TopMost is cleared only once.
        /// </summary>
        private void timerTopMost_Tick(object sender, EventArgs e)
        {
            try
            {
                timerTopMost.Stop();
                this.TopMost = false;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Exception in InstallForm.Tick");
            }
        }

        private ProgressControl _progressForm;
        private InstallationProgress _installationProgress;
      
        /// <summary>
        /// Disposing components also disposes timerTopMost, which was created inside it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallForm));
            panel1 = new Panel();
            timerTopMost = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(762, 322);
            panel1.TabIndex = 0;
            // 
            // timerTopMost
            // 
            timerTopMost.Tick += timerTopMost_Tick;
            // 
            // InstallForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.Control;
            BackgroundImageLayout = ImageLayout.None;
            ClientSize = new System.Drawing.Size(762, 322);
            ControlBox = false;
            Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InstallForm";
            Text = "MELTANO T1 Installer";
            ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        private Panel panel1;  
        private System.Windows.Forms.Timer timerTopMost;
    }
}
