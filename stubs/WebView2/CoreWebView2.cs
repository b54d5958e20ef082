// Stand-in for Microsoft WebView2 (the Edge runtime is absent under Mono). It fetches pages over
// HTTP(S), follows redirects, keeps cookies for CookieManager, raises the navigation events, and
// renders nothing. Events are raised on the thread that owns the hosting control.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private const int MaxRedirects = 20;
        private readonly CoreWebView2Environment _environment;
        private readonly Control _owner;
        private readonly SynchronizationContext _context;
        private readonly object _gate = new object();
        private volatile int _navigationId;
        private volatile bool _closed;
        private HttpWebRequest _request;

        internal CoreWebView2(CoreWebView2Environment environment, Control owner, SynchronizationContext context)
        {
            _environment = environment;
            _owner = owner;
            _context = context;
            CookieManager = new CoreWebView2CookieManager(environment.Cookies);
        }

        /// <summary>
        /// Nothing in this stub reads these settings, whereas the real control applies them to its
        /// menus, dialogs and autofill.
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Starts a navigation and returns at once; a newer navigation aborts an unfinished one.
        /// </summary>
        public void Navigate(string uri)
        {
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out var target))
            {
                throw new ArgumentException("The URI is not a valid absolute URI.", nameof(uri));
            }
            var id = Supersede();
            Task.Run(() => RunNavigationAsync(id, target));
        }

        internal void Close()
        {
            _closed = true;
            Supersede();
        }

        private int Supersede()
        {
            HttpWebRequest previous;
            int id;
            lock (_gate)
            {
                id = ++_navigationId;
                previous = _request;
                _request = null;
            }
            previous?.Abort();
            return id;
        }

        private async Task RunNavigationAsync(int id, Uri uri)
        {
            var status = 0;
            var error = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                for (var redirects = 0; ; redirects++)
                {
                    var hop = uri;
                    // Raised for the first request and again for each redirect hop, like the real one.
                    if (await OnUiAsync(() => RaiseStarting(id, hop)).ConfigureAwait(false))
                    {
                        return;
                    }
                    status = Fetch(id, uri, out var location);
                    if (location == null)
                    {
                        break;
                    }
                    if (redirects == MaxRedirects)
                    {
                        error = CoreWebView2WebErrorStatus.RedirectFailed;
                        break;
                    }
                    uri = location;
                }
            }
            catch (WebException ex)
            {
                status = 0;
                error = ex.Status switch
                {
                    WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                    WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                    WebExceptionStatus.TrustFailure => CoreWebView2WebErrorStatus.CertificateIsInvalid,
                    WebExceptionStatus.SecureChannelFailure => CoreWebView2WebErrorStatus.CertificateIsInvalid,
                    WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                    WebExceptionStatus.RequestCanceled => CoreWebView2WebErrorStatus.OperationCanceled,
                    WebExceptionStatus.UnknownError => CoreWebView2WebErrorStatus.UnexpectedError,
                    _ => CoreWebView2WebErrorStatus.Unknown,
                };
            }
            catch (Exception)
            {
                // Includes schemes other than HTTP(S), which this stand-in cannot load.
                status = 0;
                error = CoreWebView2WebErrorStatus.UnexpectedError;
            }
            var success = status >= 200 && status < 300 && error == CoreWebView2WebErrorStatus.Unknown;
            await OnUiAsync(() => RaiseCompleted(id, uri, success, error, status)).ConfigureAwait(false);
        }

        // GETs one URI without following redirects; returns the status code and any redirect target.
        private int Fetch(int id, Uri uri, out Uri location)
        {
            location = null;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.CookieContainer = _environment.Cookies;
            // A fixed user agent, unlike the real control, which sends the Edge browser's own
            // string.
            request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) WebView2-stand-in";
            request.Accept = "text/html,application/xhtml+xml,*/*";
            lock (_gate)
            {
                if (id != _navigationId)
                {
                    throw new WebException("Navigation superseded.", WebExceptionStatus.RequestCanceled);
                }
                _request = request;
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                response = errorResponse;
            }
            using (response)
            {
                using (var body = response.GetResponseStream())
                {
                    body?.CopyTo(Stream.Null);
                }
                var code = (int)response.StatusCode;
                var target = response.Headers[HttpResponseHeader.Location];
                if ((code == 301 || code == 302 || code == 303 || code == 307 || code == 308) && !string.IsNullOrEmpty(target))
                {
                    location = new Uri(uri, target);
                }
                return code;
            }
        }

        private bool RaiseStarting(int id, Uri uri)
        {
            if (id != _navigationId || _closed)
            {
                return true;
            }
            var args = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
            NavigationStarting?.Invoke(this, args);
            return args.Cancel;
        }

        private bool RaiseCompleted(int id, Uri uri, bool success, CoreWebView2WebErrorStatus error, int status)
        {
            if (_closed)
            {
                return false;
            }
            if (id == _navigationId)
            {
                // Source changes only here at completion; the real control updates it earlier,
                // raising SourceChanged before content loads.
                Source = uri.AbsoluteUri;
            }
            else
            {
                // Interrupted by a newer navigation: the real control reports OperationCanceled.
                success = false;
                error = CoreWebView2WebErrorStatus.OperationCanceled;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, error, status));
            return true;
        }

        // Runs func on the owner's UI thread. A handler's exception surfaces there as usual and the
        // navigation carries on as if not cancelled.
        private Task<T> OnUiAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action run = () =>
            {
                var result = default(T);
                try
                {
                    result = func();
                }
                finally
                {
                    tcs.TrySetResult(result);
                }
            };
            try
            {
                if (_owner != null && _owner.IsHandleCreated && !_owner.IsDisposed)
                {
                    _owner.BeginInvoke(run);
                    return tcs.Task;
                }
            }
            catch (InvalidOperationException)
            {
                // The handle went away meanwhile.
            }
            if (_context != null)
            {
                _context.Post(_ => run(), null);
            }
            else
            {
                run();
            }
            return tcs.Task;
        }
    }
}
