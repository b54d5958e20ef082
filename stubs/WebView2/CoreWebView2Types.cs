// Stand-in for Microsoft WebView2 (the Edge runtime is absent under Mono). It fetches pages over
// HTTP(S), follows redirects, keeps cookies for CookieManager, raises the navigation events, and
// renders nothing. Only the members the installer uses exist; names and shapes match the real API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Holds no options in this stub, while the real class carries browser arguments, language and
    /// similar.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        // One cookie jar per environment, shared by every CoreWebView2 created from it.
        internal CookieContainer Cookies { get; } = new CookieContainer();

        /// <summary>
        /// All three arguments are ignored and no runtime starts; the real call keeps profile data,
        /// cookies included, under the user data folder, while here cookies live only in memory.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(Cookie cookie)
        {
            Name = cookie.Name;
            Value = cookie.Value;
            Domain = cookie.Domain;
            Path = cookie.Path;
            Expires = cookie.Expires;
            IsSecure = cookie.Secure;
        }

        public string Name { get; }
        public string Value { get; set; }
        public string Domain { get; }
        public string Path { get; }
        public DateTime Expires { get; set; }
        public bool IsSecure { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CookieContainer _cookies;

        internal CoreWebView2CookieManager(CookieContainer cookies)
        {
            _cookies = cookies;
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            // A null uri throws here, where the real manager returns every cookie of the profile.
            var cookies = _cookies.GetCookies(new Uri(uri)).Cast<Cookie>()
                .Select(c => new CoreWebView2Cookie(c)).ToList();
            return Task.FromResult(cookies);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status, int httpStatusCode)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
            HttpStatusCode = httpStatusCode;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public int HttpStatusCode { get; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CertificateCommonNameIsIncorrect = 1,
        CertificateExpired = 2,
        ClientCertificateContainsErrors = 3,
        CertificateRevoked = 4,
        CertificateIsInvalid = 5,
        ServerUnreachable = 6,
        Timeout = 7,
        ErrorHttpInvalidServerResponse = 8,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
        RedirectFailed = 15,
        UnexpectedError = 16,
    }
}
