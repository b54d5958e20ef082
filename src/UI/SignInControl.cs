using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Updater.Log;
using Updater.Utility;

namespace Updater.UI
{
    /// <summary>
    /// Opens the sign-in page in WebView2. When the browser reaches the login-completed page, the
    /// session cookies of the sign-in domain (or its legacy domain) go to the wizard.
    /// </summary>
    public class SignInControl : UserControl
    {
        private const string LoginCompletedPage = "LoginCompleted.htm";
        private const string SessionCookie = "TFSessionId";
        private const string IdentityCookie = "TSAIdentity";
        private const string ExpiryCookie = "TFSessionTtl";

        private readonly FreshInstallWizard _wizard;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView2;
        private bool _signedIn;

        public SignInControl(FreshInstallWizard wizard)
        {
            _wizard = wizard;
            webView2 = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, Name = "webView2" };
            Controls.Add(webView2);
            Dock = DockStyle.Fill;
            Name = "SignInControl";
            Load += SignInControl_Load;
        }

        private async void SignInControl_Load(object sender, EventArgs e)
        {
            try
            {
                var environment = await WebView2Helper.GetOrCreateEnvironmentAsync();
                await webView2.EnsureCoreWebView2Async(environment);
                webView2.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                Logger.Info("SignInControl: Navigating to {0}", _wizard.LogonPageUrl.Split('?')[0]);
                webView2.Source = new Uri(_wizard.LogonPageUrl);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SignInControl: Failed to initialize WebView2");
            }
        }

        private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                string page = webView2.CoreWebView2.Source;
                if (!e.IsSuccess)
                {
                    Logger.Error("SignInControl: Navigation failed. Status={0}, HttpStatusCode={1}", e.WebErrorStatus, e.HttpStatusCode);
                    return;
                }
                if (_signedIn || !new Uri(page).AbsolutePath.EndsWith(LoginCompletedPage, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                List<CoreWebView2Cookie> cookies = await webView2.CoreWebView2.CookieManager.GetCookiesAsync(_wizard.LogonPageCookieDomain);
                if (!cookies.Any(c => c.Name == SessionCookie))
                {
                    cookies = await webView2.CoreWebView2.CookieManager.GetCookiesAsync(_wizard.LogonPageCookieLegacyDomain);
                }
                string token = CookieValue(cookies, SessionCookie);
                if (string.IsNullOrEmpty(token))
                {
                    Logger.Error("SignInControl: {0} has no session cookie", page);
                    return;
                }

                _signedIn = true;
                Logger.Info("SignInControl: Signed in");
                _wizard.LogonSuccess(token, CookieValue(cookies, IdentityCookie), CookieValue(cookies, ExpiryCookie));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SignInControl: Failed to complete the sign-in");
            }
        }

        private static string CookieValue(List<CoreWebView2Cookie> cookies, string name)
        {
            CoreWebView2Cookie cookie = cookies.FirstOrDefault(c => c.Name == name);
            return cookie == null ? null : Uri.UnescapeDataString(cookie.Value);
        }
    }
}
