// Stand-in for Microsoft WebView2 (the Edge runtime is absent under Mono). It fetches pages over
// HTTP(S), follows redirects, keeps cookies for CookieManager, raises the navigation events, and
// renders nothing: the control paints a plain background with the current Source in small text.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Task _initTask;
        private Uri _source;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Setting it navigates; if the core is not ready yet, the navigation starts once
        /// EnsureCoreWebView2Async completes.
        /// </summary>
        [Browsable(true)]
        public Uri Source
        {
            get => _source;
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                if (!value.IsAbsoluteUri)
                {
                    throw new ArgumentException("Source must be an absolute URI.", nameof(value));
                }
                _source = value;
                CoreWebView2?.Navigate(value.AbsoluteUri);
                Invalidate();
            }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (_initTask == null)
            {
                _initTask = InitializeAsync(environment, SynchronizationContext.Current);
            }
            return _initTask;
        }

        private async Task InitializeAsync(CoreWebView2Environment environment, SynchronizationContext context)
        {
            environment ??= await CoreWebView2Environment.CreateAsync();
            var core = new CoreWebView2(environment, this, context);
            core.NavigationStarting += (sender, e) => NavigationStarting?.Invoke(this, e);
            core.NavigationCompleted += (sender, e) =>
            {
                // A superseded navigation (OperationCanceled) must not take back a newer Source.
                if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                    && Uri.TryCreate(core.Source, UriKind.Absolute, out var source))
                {
                    _source = source;
                }
                Invalidate();
                NavigationCompleted?.Invoke(this, e);
            };
            CoreWebView2 = core;
            if (_source != null)
            {
                // Navigate only posts its events, so handlers attached after this await still see them.
                core.Navigate(_source.AbsoluteUri);
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_source != null)
            {
                TextRenderer.DrawText(e.Graphics, _source.ToString(), Font, ClientRectangle, SystemColors.GrayText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CoreWebView2?.Close();
            }
            base.Dispose(disposing);
        }
    }
}
