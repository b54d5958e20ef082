/*
 * Shows a web page in a WebView2 that fills the control, for the final wizard step. On Load it
 * gets an environment from WebView2Helper, waits for the core browser, hooks navigation logging,
 * sets browser options, then navigates to the wizard's SuccessPageUrl. Failures are logged and not
 * shown to the user.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Updater.Log;
using Updater.Utility;

namespace Updater.UI
{
    public class InstallSuccessControl : UserControl
    {
        public InstallSuccessControl(FreshInstallWizard wizard)
        {
            _wizard = wizard;
            InitializeComponent();
            Load += InstallSuccessControl_Load;
        }

        /// <summary>
        /// As an async void event handler, it catches all exceptions itself so none reach the
        /// message loop. EnsureCoreWebView2Async must finish before CoreWebView2 is touched. An
        /// invalid or null SuccessPageUrl makes the Uri constructor throw, and that is caught and
        /// logged.
        /// </summary>
        private async void InstallSuccessControl_Load(object sender, EventArgs e)
        {
            try
            {
                var environment = await WebView2Helper.GetOrCreateEnvironmentAsync();
                await webView2.EnsureCoreWebView2Async(environment);
                webView2.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView2.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
        
                webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView2.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;
                webView2.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                webView2.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
        
                Logger.Info("InstallSuccessControl: Navigating to {0}", _wizard.SuccessPageUrl);
                webView2.Source = new Uri(_wizard.SuccessPageUrl);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "InstallSuccessControl: Failed to initialize WebView2");
            }
        }

        /// <summary>
        /// Logs every navigation the browser starts, including redirects and link clicks.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Logger.Info("InstallSuccessControl: Navigating {0}", e.Uri);
        }

        /// <summary>
        /// Logs only failures, with both the network-level status and the HTTP status code.
        /// </summary>
        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                Logger.Error("InstallSuccessControl: Navigation failed. Status={0}, HttpStatusCode={1}", 
                    e.WebErrorStatus, 
                    e.HttpStatusCode);
            }
        }

        private readonly FreshInstallWizard _wizard;

        /// <summary>
        /// InitializeComponent never assigns components, so it stays null here; webView2 is
        /// disposed with the child controls by base.Dispose.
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
            webView2 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)webView2).BeginInit();
            SuspendLayout();
            // 
            // webView2
            // 
            webView2.Dock = DockStyle.Fill;
            webView2.Location = new System.Drawing.Point(0, 0);
            webView2.Margin = new Padding(4);
            webView2.MinimumSize = new System.Drawing.Size(27, 25);
            webView2.Name = "webView2";
            webView2.Size = new System.Drawing.Size(1045, 788);
            webView2.TabIndex = 0;
            // 
            // InstallSuccessControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(webView2);
            Margin = new Padding(0);
            Name = "InstallSuccessControl";
            Size = new System.Drawing.Size(1045, 788);
            ((System.ComponentModel.ISupportInitialize)webView2).EndInit();
            ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView2;
    }
}
