using System;
using System.Drawing;
using System.Windows.Forms;

namespace Updater.UI
{
    /// <summary>
    /// The current step and overall rows of the install and uninstall windows, fed by
    /// InstallationProgress events from the worker thread.
    /// </summary>
    public class ProgressControl : UserControl
    {
        public ProgressControl(InstallationProgress installationProgress)
        {
            InitializeComponent();
            installationProgress.ProgressChanged += InstallationProgressProgressChanged;
            // The window is built after its delay: it starts from what was reported before.
            if (installationProgress.Last != null)
            {
                InstallationProgressProgressChanged(installationProgress, installationProgress.Last);
            }
        }

        /// <summary>
        /// Null or empty texts and null percentages leave the matching control unchanged.
        /// </summary>
        private void InstallationProgressProgressChanged(object sender, InstallationProgressEventArgs e)
        {
            Post(() =>
            {
                if (!string.IsNullOrEmpty(e.CurrentMessage))
                {
                    currentProcessLabel.Text = "CURRENT PROCESS  " + e.CurrentMessage;
                }
                if (!string.IsNullOrEmpty(e.CurrentStatusMessage))
                {
                    currentProcessMessageLabel.Text = e.CurrentStatusMessage;
                }
                if (e.CurrentPercent != null)
                {
                    currentProgressBar.Value = (int)e.CurrentPercent;
                }
                if (!string.IsNullOrEmpty(e.OverallMessage))
                {
                    overallProcessLabel.Text = "OVERALL PROGRESS  " + e.OverallMessage;
                }
                if (!string.IsNullOrEmpty(e.OverallStatusMessage))
                {
                    overallProcessMessageLabel.Text = e.OverallStatusMessage;
                }
                if (e.OverallPercent != null)
                {
                    overallProgressBar.Value = (int)e.OverallPercent;
                }
            });
        }

        private void Post(MethodInvoker update)
        {
            if (InvokeRequired)
            {
                BeginInvoke(update);
            }
            else
            {
                update();
            }
        }

        private void InitializeComponent()
        {
            currentProcessLabel = NewLabel(new Point(40, 100), new Size(400, 22), ContentAlignment.TopLeft, "CURRENT PROCESS");
            currentProcessMessageLabel = NewLabel(new Point(440, 100), new Size(282, 22), ContentAlignment.TopRight, string.Empty);
            currentProcessMessageLabel.AutoEllipsis = true;
            currentProgressBar = NewBar(new Point(40, 124));
            overallProcessLabel = NewLabel(new Point(40, 160), new Size(400, 22), ContentAlignment.TopLeft, "OVERALL PROGRESS");
            overallProcessMessageLabel = NewLabel(new Point(440, 160), new Size(282, 22), ContentAlignment.TopRight, string.Empty);
            overallProgressBar = NewBar(new Point(40, 184));
            SuspendLayout();
            Controls.AddRange(new Control[] { currentProcessLabel, currentProcessMessageLabel, currentProgressBar,
                overallProcessLabel, overallProcessMessageLabel, overallProgressBar });
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            Name = "ProgressControl";
            Size = new Size(762, 322);
            ResumeLayout(false);
        }

        private static Label NewLabel(Point location, Size size, ContentAlignment alignment, string text)
        {
            return new Label
            {
                BackColor = Color.Transparent,
                Font = new System.Drawing.Font("Arial", 9F),
                ForeColor = Color.Black,
                Location = location,
                Size = size,
                Text = text,
                TextAlign = alignment
            };
        }

        private static CustomProgressBar NewBar(Point location)
        {
            return new CustomProgressBar
            {
                BackColor = Color.FromArgb(0, 0, 0),
                ForeColor = Color.FromArgb(0, 30, 255),
                Location = location,
                Size = new Size(682, 10)
            };
        }

        private Label currentProcessLabel;
        private Label currentProcessMessageLabel;
        private CustomProgressBar currentProgressBar;
        private Label overallProcessLabel;
        private Label overallProcessMessageLabel;
        private CustomProgressBar overallProgressBar;
    }
}
