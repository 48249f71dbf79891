// Stand-in for a browser engine. Mono's WebBrowser control loads it as its "webkit" engine
// (MONO_BROWSER_ENGINE=webkit, assembly mono-webkit). It fetches pages itself, keeps each page's
// HTML as it was received, runs the page's inline scripts with Jint, and shows the page's text,
// inputs and buttons as plain Windows Forms controls inside the WebBrowser control.
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        internal Control Control;
        Page page;

        public bool Load(IntPtr handle, int width, int height)
        {
            Control = System.Windows.Forms.Control.FromHandle(handle);
            Control.MouseUp += (s, e) => ShowContextMenu(e);
            page = new Page(this, "about:blank", "<html><head></head><body></body></html>");
            return true;
        }

        internal void ShowContextMenu(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                ContextMenuShown?.Invoke(this, new ContextMenuEventArgs(e.X, e.Y));
        }

        /// <summary>Leaves the current page (LoadStarted while it is still current), then fetches
        /// and shows the new one; html, when given, is shown instead of fetching.</summary>
        internal void Navigate(string url, string method, string body, string html = null)
        {
            Control.BeginInvoke((Action)(() =>
            {
                LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, null));
                if (html == null)
                {
                    try
                    {
                        html = Http.Fetch(ref url, method, body);
                    }
                    catch (System.Exception e)
                    {
                        html = "<html><body>" + System.Net.WebUtility.HtmlEncode(e.Message) + "</body></html>";
                    }
                }
                page = new Page(this, url, html);
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
                page.Render();
                page.RunScripts();
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            }));
        }

        public void Go(string url) => Navigate(url, "GET", null);
        public void Render(string html) => Navigate("about:blank", "GET", null, html);
        public void Render(string html, string uri, string contentType) => Navigate(uri, "GET", null, html);
        public void Render(byte[] data) => Render(System.Text.Encoding.UTF8.GetString(data));
        public void ExecuteScript(string script) => page.Run(script);

        public IDocument Document => page == null ? null : Dom.Of<IDocument>(page);
        public IWindow Window => Dom.Of<IWindow>(this);
        public INavigation Navigation => Dom.Of<INavigation>(this);
        public bool Initialized => Control != null;
        public bool Offline { get; set; }

        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }

        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
    }

    /// <summary>
    /// Serves one of Mono's DOM interfaces from an object that has only the members that are
    /// called: a call is passed to the member of the same name, others return their default.
    /// </summary>
    class Dom : RealProxy
    {
        readonly object target;

        Dom(Type type, object target) : base(type) { this.target = target; }

        public static T Of<T>(object target) => (T)new Dom(typeof(T), target).GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var member = target.GetType().GetMethod(call.MethodName, (Type[])call.MethodSignature);
            var type = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
            object result = member != null ? member.Invoke(target, call.Args)
                : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
