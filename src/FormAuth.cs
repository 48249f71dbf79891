/*
 * Runs a browser-based SAML sign-in in a Windows Forms window, passes the outcome to another
 * process through a named memory-mapped file, and then ends the process with a status code. On
 * Load it fetches the start page itself: a GET in one mode, or a POST of the UID when
 * Program.FCT_UID is set. It then loads that HTML into the auth browser, whose Navigating and
 * DocumentCompleted handlers watch for the finish page and extract either a
 * SAMLResponse/RelayState string or a username/tokenid JSON. A certificate-validation callback
 * records TLS errors, and a second browser then shows a warning page whose continue link either
 * finishes with an already captured response or retries the load. Three timers enforce an overall
 * countdown, a limit on how long the window stays invisible, and a short delay before the warning
 * appears, while a polling thread clicks the first button of standard dialogs owned by this
 * process.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Drawing;
using System.Linq;
using System.Text;
using System.IO.MemoryMappedFiles;

namespace SamlAuthWB
{
    public class FormAuth : Form
    {
        /// <summary>
        /// Marker URL placed into the warning page as {2}; a navigation in the warning browser
        /// whose URL contains it after the first character means the user chose to continue.
        /// </summary>
        const string SamlAuthContinueUrl = "www.saml-auth-continue.example/continue";
        /// <summary>
        /// Path fragment that identifies the finish page; it is matched with IndexOf &gt; 0, so it
        /// must appear somewhere after the start of the URL.
        /// </summary>
        const string SamlAuthFinishPage = "/remote/saml/login";
        /// <summary>
        /// Window class of standard dialog boxes; both the polling thread and the CBT hook use it
        /// to pick which windows to dismiss.
        /// </summary>
        const string DialogClassName = "#32770";

        /// <summary>
        /// Win32 CBT hook type, used by InstallHook.
        /// </summary>
        const uint WH_CBT = 5;
        /// <summary>
        /// CBT code for window activation, tested in HookCallback.
        /// </summary>
        const uint HCBT_ACTIVATE = 5;

        /// <summary>
        /// Static so the static HookCallback can pass it to CallNextHookEx; it is cleared by
        /// UninstallHook.
        /// </summary>
        static IntPtr HookId = IntPtr.Zero;

        /// <summary>
        /// Mirrors the last ShowForm call; while it is true, FormShownTimer_Tick keeps restoring
        /// the invisibility budget.
        /// </summary>
        volatile bool AuthWindowVisible = false;

        Thread KillWarningDialogThread = null;

        /// <summary>
        /// Holds the encoded response captured while the certificate warning is up; once it is
        /// non-empty, closing or timing out writes an empty result instead of the page text.
        /// </summary>
        private string SAMLResponse = string.Empty;
        private string Title = string.Empty;
        private string CertificateString = string.Empty;
        /// <summary>
        /// Non-empty while an untrusted certificate is pending. The validation callback sets it,
        /// continuing clears it, and handlers check it to decide which browser to bring forward.
        /// </summary>
        private string SslPolicyErrors = string.Empty;
        /// <summary>
        /// Once true, the validation callback stops rejecting certificates for the rest of the
        /// process.
        /// </summary>
        private bool InvalidCertAccepted = false;
        /// <summary>
        /// Cookie names seen during this run. The first sighting deletes any existing cookie, later
        /// sightings leave cookies set during sign-in alone, and the whole set is deleted again
        /// before exit.
        /// </summary>
        private HashSet<string> DeletedCookieNames = new HashSet<string>();

        System.Windows.Forms.Timer CountdownTimer;

        System.Windows.Forms.Timer FormShownTimer;

        System.Windows.Forms.Timer InvalidCertTimer;

        private System.ComponentModel.IContainer components = null;
        private WebBrowser webBrowserAuth;
        private WebBrowser webBrowserInvalidCert;

        #region hide stupid message

        /// <summary>
        /// Writes this executable's FEATURE_BROWSER_EMULATION value under HKEY_CURRENT_USER. The
        /// flag picks one of two values per major version, and any version other than 8, 9 or 10
        /// uses the 11 pair; for example, major 9 with the default flag writes 9999.
        /// </summary>
        private void CreateWebBrowserKeyEmulation(int majorVersion, bool IgnoreIDocDirective = true)
        {
            int BrowserEmulationVersion = 0;

            string path = @"\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
            switch (majorVersion)
            {
                case 8:
                    BrowserEmulationVersion = IgnoreIDocDirective ? 8888 : 8000;
                    break;
                case 9:
                    BrowserEmulationVersion = IgnoreIDocDirective ? 9999 : 9000;
                    break;
                case 10:
                    BrowserEmulationVersion = IgnoreIDocDirective ? 10001 : 10000;
                    break;
                default:
                    BrowserEmulationVersion = IgnoreIDocDirective ? 11001 : 11000;
                    break;
            }

            // The value is keyed by the process name plus ".exe", because the setting is looked up
            // per executable.
            string appName = Process.GetCurrentProcess().ProcessName + ".exe";
            Registry.SetValue(Registry.CurrentUser + path, appName, BrowserEmulationVersion);
        }

        #endregion

        /// <summary>
        /// Environment.Exit ends the process at once, so no code after an ExitApp call runs.
        /// </summary>
        private void ExitApp(int exitCode)
        {
            Log.Write("Exit");
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// The form starts parked off-screen with the warning browser filling the client area,
        /// until a page load decides what to show. The countdown and form-shown timers start here,
        /// while the invalid-certificate timer starts only when a warning page has been prepared.
        /// </summary>
        public FormAuth(string[] args)
        {
            InitializeComponent();
            
            // Uses the control's own major version so the registry value matches the installed
            // engine.
            this.CreateWebBrowserKeyEmulation(this.webBrowserAuth.Version.Major);
            Log.Write("WebBrowserMajorVersion={0}", this.webBrowserAuth.Version.Major);

            this.StartPosition = FormStartPosition.Manual;
            // Resizing re-lays out whichever browser is in view; Left == 0 marks the auth browser
            // as the visible one.
            this.Resize += FormAuth_Resize;
            this.FormClosing += FormAuth_FormClosing;
            
            this.ShowInTaskbar = false;
            this.ShowForm(false);
            this.ShowWebBrowserAuth(false);

            this.webBrowserAuth.DocumentCompleted += webBrowserAuth_DocumentCompleted;
            this.webBrowserAuth.Navigating += webBrowserAuth_Navigating;

            this.webBrowserAuth.DocumentTitleChanged += webBrowserAuth_DocumentTitleChanged;

            this.webBrowserInvalidCert.Navigating += webBrowserInvalidCert_Navigating;

            this.CountdownTimer = new System.Windows.Forms.Timer();
            this.CountdownTimer.Interval = 1000;
            this.CountdownTimer.Tick += CountdownTimer_Tick;
            this.CountdownTimer.Start();

            this.FormShownTimer = new System.Windows.Forms.Timer();
            this.FormShownTimer.Interval = 1000;
            this.FormShownTimer.Tick += FormShownTimer_Tick;
            this.FormShownTimer.Start();

            this.InvalidCertTimer = new System.Windows.Forms.Timer();
            this.InvalidCertTimer.Interval = 500;
            this.InvalidCertTimer.Tick += InvalidCertTimer_Tick;
        }

        private void FormAuth_Resize(object sender, EventArgs e)
        {
            this.ShowWebBrowserAuth(this.webBrowserAuth.Left == 0);
        }

        /// <summary>
        /// Returns the auth page's visible text with each line trimmed and blank lines dropped; for
        /// example, "  Error \r\n\r\n Retry" becomes "Error\r\nRetry". Any failure, such as no
        /// document being loaded yet, yields an empty string.
        /// </summary>
        private string GetWebBrowserAuthText()
        {
            string text = string.Empty;

            try
            {
                text = webBrowserAuth.Document.Body.InnerText;
                    text = string.Join(
                    Environment.NewLine,
                    text.Split(new[]{'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Trim())
                        .Where(line => !string.IsNullOrWhiteSpace(line))
                );
            }
            catch(Exception)
            {

            }

            return text;
        }

        /// <summary>
        /// Writes an empty result if a response was already captured, otherwise the page text, then
        /// exits with the cancelled code; ExitApp ends the process before the close finishes.
        /// </summary>
        private void FormAuth_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.WriteResult(this.SAMLResponse.Length > 0 ? "" : this.GetWebBrowserAuthText());
            Log.Write("Program.SAML_AUTH_GET_RESPONSE_CANCELLED");

            if (Program.DeleteCookies)
            {
                FormAuth_DeleteCookies();
            }

            ExitApp(Program.SAML_AUTH_GET_RESPONSE_CANCELLED);
        }
#region document title
        private void webBrowserAuth_DocumentTitleChanged(object sender, EventArgs e)
        {
            Log.Write("document title changed to -> '{0}'", this.webBrowserAuth.DocumentTitle);
            this.UpdateWindowText();
            this.Activate();
        }

        /// <summary>
        /// Builds the caption from the page title, the description and the seconds left; for
        /// example, "Sign In", "VPN" and 30 give "Sign In VPN (30 seconds)", and a timeout of 1
        /// gives "second".
        /// </summary>
        private void UpdateWindowText()
        {
            string text = this.webBrowserAuth.DocumentTitle;
            if (text.Length > 0)
            {
                text += " ";
            }

            if (Program.Description.Length > 0)
            {
                text += Program.Description + " ";
            }

            string s = Program.Timeout > 1 ? "s" : "";
            text += "(" + Convert.ToString(Program.Timeout) + " second" + s + ")";

            this.Text = text;
        }
#endregion

#region InvalidCertHtml

        /// <summary>
        /// CRLF is replaced first, so "\r\n" becomes a single &lt;br&gt; rather than leaving a
        /// stray "\r" in front of one.
        /// </summary>
        private string TextLineBreak2HtmlLineBreak(string text)
        {
            text = text.Replace("\r\n", "<br>");
            text = text.Replace("\n", "<br>");

            return text;
        }

        /// <summary>
        /// Fills the template from settings by plain string replacement: {0} is the system warning
        /// icon as a base64 PNG, {1} the host, {2} the continue marker, {3} the policy errors and
        /// {4} the certificate text.
        /// </summary>
        private void PrepareWebBrowserInvalidCert(string host)
        {
            Bitmap bitmap = SystemIcons.Warning.ToBitmap();
            byte[] byteArray = null;
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                byteArray = stream.ToArray();
            }
            bitmap.Dispose();

            string base64String = Convert.ToBase64String(byteArray);

            string html = Properties.Settings.Default.InvalidCertHtml;
            html = html.Replace("{0}", base64String);
            html = html.Replace("{1}", host);
            html = html.Replace("{2}", SamlAuthContinueUrl);
            html = html.Replace("{3}", TextLineBreak2HtmlLineBreak(this.SslPolicyErrors));
            // Only the certificate text is HTML-encoded, and line breaks are converted after
            // encoding so the inserted <br> tags stay intact.
            html = html.Replace("{4}", TextLineBreak2HtmlLineBreak(WebUtility.HtmlEncode(this.CertificateString)));
            this.webBrowserInvalidCert.DocumentText = html;
        }
#endregion
#region Timers

        /// <summary>
        /// Each one-second tick decrements Program.Timeout and refreshes the caption. Only reaching
        /// exactly zero writes the result, deletes cookies if configured and exits with the timeout
        /// code.
        /// </summary>
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            Program.Timeout--;
            this.UpdateWindowText();

            if (Program.Timeout == 0)
            {
                this.WriteResult(this.SAMLResponse.Length > 0 ? "" : this.GetWebBrowserAuthText());
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_TIMEOUT");

                if (Program.DeleteCookies)
                {
                    FormAuth_DeleteCookies();
                }

                ExitApp(Program.SAML_AUTH_GET_RESPONSE_TIMEOUT);
            }
        }

        /// <summary>
        /// Counts seconds during which the window is not visible. Any visible tick restores the
        /// full budget, so only an uninterrupted hidden stretch reaches zero and ends the process.
        /// </summary>
        private void FormShownTimer_Tick(object sender, EventArgs e)
        {
            if (this.AuthWindowVisible)
            {
                Program.ResetFormShownTimeout();
            } else
            {
                Program.FormShownTimeout--;

                if (Program.FormShownTimeout == 0)
                {
                    Log.Write("{0} seconds elapsed, auth window not visiable.", Program.kFormShownTimeout);

                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_TIMEOUT");
                    this.WriteResult(this.SAMLResponse.Length > 0 ? "" : this.GetWebBrowserAuthText());
                    if (Program.DeleteCookies)
                    {
                        FormAuth_DeleteCookies();
                    }
                    ExitApp(Program.SAML_AUTH_GET_RESPONSE_TIMEOUT);
                }
            }
        }

        /// <summary>
        /// One-shot timer: it stops itself, then shows the form with the warning browser in front,
        /// 500 ms after the warning page was prepared.
        /// </summary>
        private void InvalidCertTimer_Tick(object sender, EventArgs e)
        {
            this.InvalidCertTimer.Stop();
            this.ShowForm(true);
            this.ShowWebBrowserAuth(false);
        }
#endregion

        /*
         * There are two WebBrowsers on the form, one of which displays the authentication page and the other displays the warning page.
         *
         * Only one of them is placed inside the client area at a time; the other one is moved outside of it,
         * so the user sees either the authentication page or the warning page.
         */
        private void ShowWebBrowserAuth(bool show)
        {
            if (show)
            {
                this.webBrowserAuth.Left = 0;
                this.webBrowserAuth.Top = 0;
                this.webBrowserAuth.ClientSize = this.ClientSize;

                // Twice the client width puts the hidden browser wholly outside the client area at
                // any form width.
                this.webBrowserInvalidCert.Left = this.ClientSize.Width * 2;
            }
            else
            {
                this.webBrowserInvalidCert.Left = 0;
                this.webBrowserInvalidCert.Top = 0;
                this.webBrowserInvalidCert.ClientSize = this.ClientSize;

                this.webBrowserAuth.Left = this.ClientSize.Width * 2;
            }
        }

        /// <summary>
        /// Only the continue marker matters here. If a response was captured while the warning was
        /// up, continuing writes it and exits with success. Otherwise certificate state is cleared,
        /// invalid certificates are accepted from then on, and the load is run again.
        /// </summary>
        private void webBrowserInvalidCert_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string url = e.Url.ToString();
            Log.Write("WebBrowserInvalidCert Navigating->{0} SAMLResponse Length: {1}", url, this.SAMLResponse.Length);

            if (url.IndexOf(SamlAuthContinueUrl) > 0)
            {
                if (this.SAMLResponse.Length > 0)
                {
                    Log.Write("Finish auth");
                    this.WriteResult(this.SAMLResponse);

                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_SUCCEED");
                    ExitApp(Program.SAML_AUTH_GET_RESPONSE_SUCCEED);
                }
                else
                {
                    this.SslPolicyErrors = this.CertificateString = string.Empty;
                    this.InvalidCertAccepted = true;
                    Log.Write("Show auth window");
                    this.ShowWebBrowserAuth(true);
                    // Running Load again starts another dialog thread and adds another validation
                    // delegate. With InvalidCertAccepted set, none of the delegates rejects the
                    // certificate, so the retry can proceed.
                    this.FormAuth_Load(this, EventArgs.Empty);
                }
            }
        }

        private string GenerateCookieName(Uri url)
        {
            string cookieName = string.Empty;
            if (url != null)
            {
                string host = url.Host;
                if (host != null && host.Length > 0)
                {
                    string user = Environment.UserName;
                    cookieName = "Cookie:" + user + "@" + host + "/";
                }
            }
            return cookieName;
        }

        private void Document_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            // Returning false suppresses the page's context menu.
            e.ReturnValue = false;
        }

        /// <summary>
        /// After each completed document the context-menu handler is attached again. A pending
        /// certificate error prepares the warning page and starts the 500 ms timer; otherwise the
        /// form is shown.
        /// </summary>
        private void SSLVPN_webBrowserAuth_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            this.webBrowserAuth.Document.ContextMenuShowing += Document_ContextMenuShowing;
            Log.Write("DocumentCompleted->{0}", e.Url.ToString());

            if (this.SslPolicyErrors.Length > 0)
            {
                Log.Write("Ready to show auth window");
                Uri uri = new Uri(Program.Url);
                this.PrepareWebBrowserInvalidCert(uri.Host);
                this.InvalidCertTimer.Start();
            }
            else
            {
                this.ShowForm(true);
            }
        }

        /// <summary>
        /// Deletes every cookie recorded by the navigation handlers, which record names only when
        /// Program.DeleteCookies is on.
        /// </summary>
        private void FormAuth_DeleteCookies()
        {
            Log.Write("----- FormAuth_DeleteCookies -----");
            foreach (string cookieName in DeletedCookieNames) {
                UrlCookies.Delete(cookieName);
            }
        }

        /// <summary>
        /// On the finish page, parses username and tokenid from the HTML, deletes cookies if
        /// configured, and writes the JSON. An empty result writes an empty string and exits with
        /// the unknown code.
        /// </summary>
        private void IPSec_webBrowserAuth_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

            string url = e.Url.ToString();
            this.webBrowserAuth.Document.ContextMenuShowing += Document_ContextMenuShowing;
            Log.Write("DocumentCompleted->{0}", url);

            if (url.IndexOf(SamlAuthFinishPage) > 0)
            {
                Log.Write("-----IPSEC SAML is Completed -----");

                string result = this.GetIPSecCredentials(webBrowserAuth.DocumentText);

                if (Program.DeleteCookies)
                {
                    FormAuth_DeleteCookies();
                }

                if (string.IsNullOrEmpty(result))
                {
                    this.WriteResult("");

                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_SUCCEED SAMLResponse Length:{0}", 0);
                    ExitApp(Program.SAML_AUTH_GET_RESPONSE_UNKNOWN);
                }
                else
                {
                    this.WriteResult(result);

                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_SUCCEED1 SAMLResponse Length:{0}", result.Length);

                    ExitApp(Program.SAML_AUTH_GET_RESPONSE_SUCCEED);
                }
            }
            else
            {
                // Any page other than the finish page just brings the form forward.
                this.ShowForm(true);
            }


            // Reached only for pages other than the finish page, because the finish branch always
            // exits. A pending certificate error then swaps in the warning page after the short
            // delay.
            if (this.SslPolicyErrors.Length > 0)
            {
                Log.Write("Ready to show auth window");
                Uri uri = new Uri(Program.Url);
                this.PrepareWebBrowserInvalidCert(uri.Host);

                this.InvalidCertTimer.Start();
            }
        }

        private void webBrowserAuth_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // An empty Program.FCT_UID selects SSL VPN handling and a non-empty one selects IPsec;
            // Navigating and Load make the same choice.
            if (string.IsNullOrEmpty(Program.FCT_UID))
            {
                SSLVPN_webBrowserAuth_DocumentCompleted(sender, e);
            }
            else
            {
                IPSec_webBrowserAuth_DocumentCompleted(sender, e);
            }

            this.Activate();
        }

        /// <summary>
        /// Polls every 10 ms and posts a click to control ID 1 of each standard dialog owned by
        /// this process. It never returns, so the thread ends only when ExitApp ends the process.
        /// </summary>
        private void KillWarningDialog()
        {
            int curProcessId = Process.GetCurrentProcess().Id;
            while (true)
            {
                // FindWindowEx with a zero parent enumerates top-level windows of the class, and
                // passing the previous handle continues the search after it.
                for (IntPtr hWnd = Windows.Api.FindWindowEx(IntPtr.Zero, IntPtr.Zero, DialogClassName, null);
                    hWnd != IntPtr.Zero;
                    hWnd = Windows.Api.FindWindowEx(IntPtr.Zero, hWnd, DialogClassName, null)
                )
                {
                    uint processId = 0;
                    Windows.Api.GetWindowThreadProcessId(hWnd, out processId);

                    // Comparing with this process's ID leaves dialogs of other programs untouched.
                    if ((processId > 0) && (processId == curProcessId))
                    {
                        IntPtr buttonHandle = Windows.Api.GetDlgItem(hWnd, 1/*button1*/);

                        Log.Write("hWnd={0}, buttonHandle={1}", hWnd, buttonHandle);

                        // BM_CLICK = 245
                        // https://learn.microsoft.com/en-us/windows/win32/winmsg/bm-click
                        Windows.Api.PostMessage(buttonHandle, 245, IntPtr.Zero, IntPtr.Zero);
                    }
                }

                Thread.Sleep(10);
            }
        }


        /// <summary>
        /// Ignores URLs without a host, records cookies, and brings the auth browser forward unless
        /// a warning is pending. Requests carrying SAMLRequest are passed through. On the finish
        /// URL, DocumentText still holds the page that is submitting there, which carries the
        /// response form fields.
        /// </summary>
        private void SSLVPN_webBrowserAuth_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string url = e.Url.ToString();

            if (e.Url.Host.Length == 0)
            {
                return;
            }

            string cookieName = GenerateCookieName(e.Url);
            bool exist = UrlCookies.Exist(cookieName);
            Log.Write("WebBrowserAuth {0}={1} Navigating->{2}", cookieName, exist, url);

            if (Program.DeleteCookies)
            {
                // Only the first sighting of a name deletes it, so cookies set during this sign-in
                // survive later navigations to the same host.
                if (!DeletedCookieNames.Contains(cookieName))
                {
                    UrlCookies.Delete(cookieName);
                }
                DeletedCookieNames.Add(cookieName);
            }

            // While a certificate warning is pending, the warning browser stays in front.
            if (this.SslPolicyErrors.Length == 0)
            {
                this.ShowWebBrowserAuth(true);
            }

            if (url.IndexOf("?SAMLRequest=") > 0)
            {
                return;
            }

            if (url.IndexOf(SamlAuthFinishPage) > 0)
            {
                string result = this.GetSamlResponse(webBrowserAuth.DocumentText);
                if (result.Length > 0)
                {
                    if (Program.DeleteCookies)
                    {
                        foreach (string savedCookieName in DeletedCookieNames)
                        {
                            UrlCookies.Delete(savedCookieName);
                        }
                    }

                    // The captured response is kept so that continuing on the warning page can
                    // still deliver it.
                    this.SAMLResponse = result;
                    // Cancelling stops the browser from posting to the finish page; the captured
                    // response is delivered instead.
                    e.Cancel = true;

                    if (this.SslPolicyErrors.Length > 0)
                    {
                        // The invalid certificate warning is up: "Continue (unsafe)" finishes with this response.
                        return;
                    }

                    this.WriteResult(this.SAMLResponse);

                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_SUCCEED SAMLResponse Length:{0}", this.SAMLResponse.Length);
                    ExitApp(Program.SAML_AUTH_GET_RESPONSE_SUCCEED);
                }
            }
        }


        /// <summary>
        /// Same cookie and visibility handling as the SSL VPN path; in IPsec mode the finish page
        /// is detected in DocumentCompleted instead.
        /// </summary>
        private void IPSecVPN_webBrowserAuth_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string url = e.Url.ToString();

            Log.Write("IPSecVPN_webBrowserAuth_Navigating {0}", url);

            if (e.Url.Host.Length == 0)
            {
                return;
            }

            string cookieName = GenerateCookieName(e.Url);
            bool exist = UrlCookies.Exist(cookieName);
            Log.Write("WebBrowserAuth {0}={1} Navigating->{2}", cookieName, exist, url);

            if (Program.DeleteCookies)
            {
                if (!DeletedCookieNames.Contains(cookieName))
                {
                    UrlCookies.Delete(cookieName);
                }
                DeletedCookieNames.Add(cookieName);
            }

            if (this.SslPolicyErrors.Length == 0)
            {
                this.ShowWebBrowserAuth(true);
            }
        }

        private void webBrowserAuth_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (string.IsNullOrEmpty(Program.FCT_UID))
            {
                SSLVPN_webBrowserAuth_Navigating(sender, e);
            }
            else
            {
                IPSecVPN_webBrowserAuth_Navigating(sender, e);
            }
        }
    
        /// <summary>
        /// Returns the first double-quoted name and value attributes on the line, each null when
        /// absent; the non-greedy groups stop at the first closing quote, so &lt;input
        /// name="tokenid" value="ab12"&gt; gives ("tokenid", "ab12").
        /// </summary>
        Tuple<string, string> ExtractNameAndValueFromInput(string inputLine)
        {
            string nameRegex = "name\\s*=\\s*\"(.*?)\"";
            string valueRegex = "value\\s*=\\s*\"(.*?)\"";

            Match nameMatch = Regex.Match(inputLine, nameRegex);
            Match valueMatch = Regex.Match(inputLine, valueRegex);

            string name = nameMatch.Success ? nameMatch.Groups[1].Value : null;
            string value = valueMatch.Success ? valueMatch.Groups[1].Value : null;

            return new Tuple<string, string>(name, value);
        }

        /// <summary>
        /// Only lines containing "&lt;input" are read, so each tag must carry its name and value on
        /// one line, and a later match overrides an earlier one. The result is produced only when
        /// both fields are non-empty, for example {"username": "u1", "tokenid" : "t9"}. Any
        /// exception is logged and yields an empty string.
        /// </summary>
        private string GetIPSecCredentials(string html)
        {
            Log.Write("GetIPSecCredentials");
            string result = string.Empty;

            try
            {
                string[] lines = html.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

                string username = string.Empty;
                string tokenId = string.Empty;

                foreach (var line in lines)
                {
                    if (line.Contains("<input"))
                    {
                        Tuple<string, string> extractedInfo = ExtractNameAndValueFromInput(line);
                        string name = extractedInfo.Item1;
                        string value = extractedInfo.Item2;

                        if (name != null && value != null)
                        {
                            if (name.Equals("username"))
                            {
                                username = value;
                            }
                            else if (name.Equals("tokenid"))
                            {
                                tokenId = value;
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(tokenId))
                {
                    result = "{\"username\": \"" + username + "\", \"tokenid\" : \"" + tokenId + "\"}";
                }
            }
            catch (Exception ex)
            {
                Log.Write("e.Message=" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the text between the first occurrence of start and the next occurrence of end
        /// after it; for example, "a[b]c" with "[" and "]" gives "b". It logs and returns empty if
        /// either is missing.
        /// </summary>
        private string GetMatchedString(string text, string start, string end)
        {
            int startIndex = text.IndexOf(start);
            if (startIndex == -1)
            {
                Log.Write("Can not find {0} in text.", start);
                return string.Empty;
            }

            startIndex += start.Length;

            int endIndex = text.IndexOf(end, startIndex);
            if (endIndex == -1)
            {
                Log.Write("Can not find {0} in text after start.", end);
                return string.Empty;
            }

            return text.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Finds the marker, then the first value=" anywhere after it, not necessarily in the same
        /// tag, and returns up to the next quote. For example, &lt;input name="RelayState"
        /// value="xyz"&gt; with marker name="RelayState" gives "xyz". Each missing piece logs and
        /// returns empty.
        /// </summary>
        private string GetValueOfName(string html, string name)
        {
            int nameIndex = html.IndexOf(name);
            int nextQuoteIndex = -1;
            if (nameIndex == -1)
            {
                Log.Write("[ERROR] can not find {0} in html.", name);
                return string.Empty;
            }

            nameIndex += name.Length;

            nameIndex = html.IndexOf("value=\"", nameIndex);
            if (nameIndex == -1)
            {
                Log.Write("[ERROR] can not find value for {0} in html.", name);
                return string.Empty;
            }

            nameIndex += ("value=\"").Length;

            nextQuoteIndex = html.IndexOf("\"", nameIndex);
            if (nextQuoteIndex == -1)
            {
                Log.Write("[ERROR] can not find value {0} after {1} in html.", "\"", "value=\"");
                return string.Empty;
            }

            return html.Substring(nameIndex, nextQuoteIndex - nameIndex);
        }

        /// <summary>
        /// HTML-decodes both fields and then URL-encodes them into
        /// "SAMLResponse=...&amp;RelayState=..."; for example, a value "PD94+" becomes "PD94%2B".
        /// The result is empty when SAMLResponse is missing, and any exception, for instance from
        /// null HTML, also yields empty.
        /// </summary>
        private string GetSamlResponse(string html)
        {
            try
            {
                Log.Write("html Length:{0}", html == null ? 0 : html.Length);

                string strResult = string.Empty;
                string strRelayState = this.GetValueOfName(html, "name=\"RelayState\"");
                string strSamlResponse = this.GetValueOfName(html, "name=\"SAMLResponse\"");

                strRelayState = WebUtility.HtmlDecode(strRelayState);
                strSamlResponse = WebUtility.HtmlDecode(strSamlResponse);

                if (strSamlResponse.Length == 0)
                {
                    return strResult;
                }

                strResult = strResult + "SAMLResponse=" + WebUtility.UrlEncode(strSamlResponse) + "&";
                strResult = strResult + "RelayState=" + WebUtility.UrlEncode(strRelayState);

                Log.Write("result Length:{0}", strResult.Length);

                return strResult;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Showing centers the window on the primary screen only when it is parked; for example, a
        /// 1920-pixel-wide screen and a 1024-pixel client width give Left 448. Hiding parks the
        /// window at -8192 instead of calling Hide, so it stays shown while out of view.
        /// </summary>
        private void ShowForm(bool visible)
        {
            Log.Write("ShowForm={0}", visible);

            this.AuthWindowVisible = visible;
            if (visible)
            {
                // A window already on screen is not re-centered.
                if (this.Left > 0)
                {
                    return;
                }

                Hide();

                int screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                int screenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

                this.Left = (screenWidth - this.ClientSize.Width) / 2;
                this.Top = (screenHeight - this.ClientSize.Height) / 2;

                Show();

                this.TopMost = true;
                Program.BringWindowToTop(this.Handle);
            }
            else
            {
                this.Left = -8192;
                this.TopMost = false;
            }
        }

        /// <summary>
        /// Fetches Program.Url on the UI thread with a fresh cookie container and a timeout
        /// converted from seconds to milliseconds (15 becomes 15000), then loads the HTML as
        /// DocumentText instead of navigating to the URL. Certificate rejections surface as
        /// exceptions from GetResponse.
        /// </summary>
        private void FormAuth_Load_SSLVPN()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Program.Url);
            req.Timeout = Program.HttpRequestTimeout * 1000;
            req.CookieContainer = new CookieContainer();

            using (var response = req.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string text = sr.ReadToEnd();

                this.webBrowserAuth.DocumentText = text;
            }
        }

        /// <summary>
        /// Posts "UID=&lt;FCT_UID&gt;" as UTF-8 form data. ContentLength must be set before
        /// GetRequestStream, and the response HTML is loaded into the browser like the GET path.
        /// </summary>
        private void FormAuth_Load_IPsec()
        {
            Log.Write("FormAuth_Load_IPsec Url={0}", Program.Url);
            var req = (HttpWebRequest)WebRequest.Create(Program.Url);
            req.Method = "POST";

            string postData = "UID=" + Program.FCT_UID;
            byte[] data = Encoding.UTF8.GetBytes(postData);

            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;

            req.Timeout = Program.HttpRequestTimeout * 1000;
            req.CookieContainer = new CookieContainer();

            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            using (var response = req.GetResponse())
            using (var responseStream = response.GetResponseStream())
            using (var reader = new StreamReader(responseStream))
            {
                string htmlContent = reader.ReadToEnd();
                webBrowserAuth.DocumentText = htmlContent;
            }
        }

        /// <summary>
        /// On activation of a standard dialog, clicks control ID 1 and returns 1, which for a CBT
        /// hook blocks the activation; every other event is passed down the chain.
        /// </summary>
        static IntPtr HookCallback(uint nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode == HCBT_ACTIVATE)
            {
                IntPtr hWnd = wParam;
                StringBuilder className = new StringBuilder(256);
                Windows.Api.GetClassName(hWnd, className, className.Capacity);

                if (className.ToString() == DialogClassName)
                {
                    IntPtr buttonHandle = Windows.Api.GetDlgItem(hWnd, 1/*button1*/);

                    // BM_CLICK = 245
                    // https://learn.microsoft.com/en-us/windows/win32/winmsg/bm-click
                    Windows.Api.PostMessage(buttonHandle, 245, IntPtr.Zero, IntPtr.Zero);

                    return new IntPtr(1);
                }
            }

            return Windows.Api.CallNextHookEx(HookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// Installs a CBT hook limited to the calling thread; the returned handle must be stored in
        /// HookId for chaining and removal.
        /// </summary>
        private IntPtr InstallHook(Windows.Api.HookProc proc)
        {
            IntPtr hMod = Windows.Api.GetModuleHandle(null);
            uint dwThreadId = Windows.Api.GetCurrentThreadId();

            return Windows.Api.SetWindowsHookEx(WH_CBT, proc, hMod, dwThreadId);
        }

        private void UninstallHook(IntPtr hookId)
        {
            // Tests the static HookId but unhooks the handle passed in, then clears HookId.
            if (HookId != IntPtr.Zero)
            {
                Windows.Api.UnhookWindowsHookEx(hookId);
                HookId = IntPtr.Zero;
            }
        }


        /// <summary>
        /// The validation callback must be registered before the first request so certificate
        /// errors are recorded. When the request throws and an error was recorded, the warning page
        /// is shown instead of exiting.
        /// </summary>
        private void FormAuth_Load(object sender, EventArgs e)
        {
            this.UpdateWindowText();

            this.KillWarningDialogThread = new Thread(KillWarningDialog);
            this.KillWarningDialogThread.Start();

            // The callback is process-wide through ServicePointManager. A bad certificate is
            // rejected unless Program.TrustServerCert is Allow or the user has continued, and Deny
            // ends the process immediately.
            ServicePointManager.ServerCertificateValidationCallback +=
                delegate (Object senderObj, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                          System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    bool result = true;
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        Log.Write("RemoteCertificateValidation succeed");
                    }
                    else
                    {
                        if (Program.TrustServerCert != Program.InvalidCertAction.Allow && !this.InvalidCertAccepted)
                        {
                            // Nothing is sent before the user continues on the warning page.
                            result = false;
                            // Both strings feed the warning page, as {3} and {4}.
                            this.SslPolicyErrors = sslPolicyErrors.ToString();
                            this.CertificateString = certificate.ToString();
                            Log.Write("RemoteCertificateValidation failed with error {0}", this.SslPolicyErrors);

                            if (Program.TrustServerCert == Program.InvalidCertAction.Deny)
                            {
                                Log.Write("Invalid certificate is denied.");

                                ExitApp(Program.SAML_AUTH_GET_RESPONSE_INVALID_CERT_DENIED);
                            }
                        }
                    }

                    return result;
                };

            try
            {
                if (!string.IsNullOrEmpty(Program.FCT_UID))
                {
                    FormAuth_Load_IPsec();
                }
                else
                {
                    FormAuth_Load_SSLVPN(); 
                }
            }
            catch (Exception ex)
            {
                if (this.SslPolicyErrors.Length > 0)
                {
                    this.PrepareWebBrowserInvalidCert(new Uri(Program.Url).Host);
                    this.InvalidCertTimer.Start();
                    return;
                }

                // Any other failure hands the exception message to the receiver and exits with the
                // unknown code.
                this.WriteResult(ex.Message);
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_UNKNOWN->{0}", ex.Message);

                ExitApp(Program.SAML_AUTH_GET_RESPONSE_UNKNOWN);
            }
        }

        /// <summary>
        /// Writes the UTF-8 bytes at offset 0 of the existing mapping named by Program.Receiver,
        /// with no length or terminator. An empty string writes nothing, and any failure, such as a
        /// missing mapping or a result larger than the view, is swallowed.
        /// </summary>
        private void WriteResult(string result)
        {
            try
            {
                byte[] byteResult = Encoding.UTF8.GetBytes(result);

                using (var mmf = MemoryMappedFile.OpenExisting(Program.Receiver))
                using (var accessor = mmf.CreateViewAccessor())
                {
                    accessor.WriteArray(0, byteResult, 0, byteResult.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout that stacks the two browsers; ShowWebBrowserAuth overrides their
        /// positions and sizes at run time.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormAuth));
            this.webBrowserAuth = new System.Windows.Forms.WebBrowser();
            this.webBrowserInvalidCert = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowserAuth
            // 
            this.webBrowserAuth.Location = new System.Drawing.Point(0, 0);
            this.webBrowserAuth.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserAuth.Name = "webBrowserAuth";
            this.webBrowserAuth.Size = new System.Drawing.Size(1024, 387);
            this.webBrowserAuth.TabIndex = 0;
            // 
            // webBrowserInvalidCert
            // 
            this.webBrowserInvalidCert.Location = new System.Drawing.Point(0, 403);
            this.webBrowserInvalidCert.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserInvalidCert.Name = "webBrowserInvalidCert";
            this.webBrowserInvalidCert.Size = new System.Drawing.Size(1024, 519);
            this.webBrowserInvalidCert.TabIndex = 1;
            // 
            // FormAuth
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1024, 930);
            this.Controls.Add(this.webBrowserInvalidCert);
            this.Controls.Add(this.webBrowserAuth);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAuth";
            this.Text = "Saml Auth";
            this.Load += new System.EventHandler(this.FormAuth_Load);
            this.ResumeLayout(false);
        }
    }
}
