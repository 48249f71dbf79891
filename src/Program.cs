/*
 * Runs one authentication session: Main reads "--saml-auth-*" arguments into Program's static
 * fields, checks that a URL was given, then runs FormAuth on an STA thread with the raw arguments.
 * These static fields are the shared configuration that other code reads. The
 * SAML_AUTH_GET_RESPONSE_* values are process exit codes, and bad arguments end the process with
 * the INVALIDPARAMETER code before any window is created.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Windows;

namespace SamlAuthWB
{
    static class Program
    {
        /// <summary>
        /// Exit codes: 0 is success and the rest count up from UNKNOWN = 1, so NOTREADY is 2,
        /// INVALIDPARAMETER 3, and so on up to INVALID_CERT_DENIED at 8. Static initializers run in
        /// textual order, so UNKNOWN must stay above the fields derived from it.
        /// </summary>
        public static int SAML_AUTH_GET_RESPONSE_SUCCEED = 0;
        public static int SAML_AUTH_GET_RESPONSE_UNKNOWN = 1;
        public static int SAML_AUTH_GET_RESPONSE_NOTREADY = SAML_AUTH_GET_RESPONSE_UNKNOWN + 1;
        public static int SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER = SAML_AUTH_GET_RESPONSE_UNKNOWN + 2;
        public static int SAML_AUTH_GET_RESPONSE_CANCELLED = SAML_AUTH_GET_RESPONSE_UNKNOWN + 3;
        public static int SAML_AUTH_GET_RESPONSE_TIMEOUT = SAML_AUTH_GET_RESPONSE_UNKNOWN + 4;
        public static int SAML_AUTH_GET_RESPONSE_REPEATAUTH = SAML_AUTH_GET_RESPONSE_UNKNOWN + 5;
        public static int SAML_AUTH_GET_RESPONSE_PROVIDER_UNAVAILABLE = SAML_AUTH_GET_RESPONSE_UNKNOWN + 6;
        public static int SAML_AUTH_GET_RESPONSE_INVALID_CERT_DENIED = SAML_AUTH_GET_RESPONSE_UNKNOWN + 7;

        public static string Url = string.Empty;
        public static string Title = string.Empty;
        public static string Description = string.Empty;
        /// <summary>
        /// Default of 60, replaced by --saml-auth-timeout, which accepts any integer with no range
        /// check.
        /// </summary>
        public static int Timeout = 60;
        public static int HttpRequestTimeout = 20;
        /// <summary>
        /// Starts at kFormShownTimeout (10). A const can be read here even though it is declared
        /// further down, and ResetFormShownTimeout restores this same value.
        /// </summary>
        public static int FormShownTimeout = kFormShownTimeout;
        /// <summary>
        /// Default Warn (1); --saml-auth-ignore-certificate changes it only for values 0 to 2.
        /// </summary>
        public static InvalidCertAction TrustServerCert = InvalidCertAction.Warn;
        public static bool DeleteCookies = false;
        public static string Receiver = string.Empty;
        public static string FCT_UID = string.Empty;
        public const int kFormShownTimeout = 10;

        public enum InvalidCertAction
        {
            Deny = 0,
            Warn = 1,
            Allow = 2,
            /// <summary>
            /// Default, Min and Max are aliases sharing the values of Warn, Deny and Allow; Main
            /// checks its range against Min and Max, so a new action must extend them.
            /// </summary>
            Default = Warn,
            Min = Deny,
            Max = Allow
        }

        public static void BringWindowToTop(IntPtr hWnd)
        {
            // Get the Window which has current Focus
            IntPtr activeWindow = Windows.Api.GetForegroundWindow();

            // If the window to be brought to top is not the active window...
            if (activeWindow != hWnd)
            {
                // Get thread of window to be brought to top and the active window respectively
                UInt32 activeProcessId = 0;
                UInt32 activeThreadId = Windows.Api.GetWindowThreadProcessId(activeWindow, out activeProcessId);
                // This ID is the calling thread's, not looked up from hWnd; attaching joins the
                // input state of the foreground thread and the caller so the foreground and focus
                // calls below take effect.
                UInt32 wndThreadID = Windows.Api.GetCurrentThreadId();

                // Attach the active window thread to our window's thread
                Windows.Api.AttachThreadInput(activeThreadId, wndThreadID, true);

                // Bring this window over the active windows of the current windows station
                Windows.Api.SetForegroundWindow(hWnd);

                // Also bring it up to its ZOrder
                Windows.Api.BringWindowToTop(hWnd);

                // Activate our window and give it the focus
                Windows.Api.SendMessage(hWnd, 6u, new IntPtr(0), new IntPtr(0));
                Windows.Api.SendMessage(hWnd, 7u, new IntPtr(0), new IntPtr(0));

                // Detach threads
                Windows.Api.AttachThreadInput(activeThreadId, wndThreadID, false);
            } // End if
        }
        public static void ResetFormShownTimeout()
        {
            // Puts back the starting value of 10 after other code has changed FormShownTimeout.
            FormShownTimeout = Program.kFormShownTimeout;
        }

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // GetTickCount64 counts milliseconds since system start, so dividing by 1000 logs
            // whole seconds, e.g. 125400 ms is logged as 125.
            Log.Write("[{0}s] Auth start", Windows.Api.GetTickCount64() / 1000);

            // This is an assignment, not an OR, so TLS 1.2 becomes the only protocol enabled for
            // ServicePointManager connections in this process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string value = args[i];
                    // Options match by prefix and the rest of the argument is the value; unknown
                    // arguments are skipped, and a repeated option keeps its last value.
                    if (value.StartsWith("--saml-auth-url="))
                    {
                        Url = value.Substring("--saml-auth-url=".Length);
                    }
                    else if (value.StartsWith("--saml-auth-description="))
                    {
                        Description = value.Substring("--saml-auth-description=".Length);
                    }
                    else if (value.StartsWith("--saml-auth-ignore-certificate="))
                    {
                        // Int32.Parse throws on text that is not a number, and the catch below
                        // turns that into exit code 3. A value such as 5 parses but lies outside 0
                        // to 2, so it is only logged and TrustServerCert stays Warn.
                        int int_value = Int32.Parse(value.Substring("--saml-auth-ignore-certificate=".Length));
                        if (int_value >= (int)InvalidCertAction.Min && int_value <= (int)InvalidCertAction.Max)
                        {
                            TrustServerCert = (InvalidCertAction)int_value;
                        }
                        else
                        {
                            Log.Write("--ignore-certificate value invalid{0}.", int_value);
                        }
                    }
                    else if (value.StartsWith("--saml-auth-timeout="))
                    {
                        Timeout = Int32.Parse(value.Substring("--saml-auth-timeout=".Length));
                    }
                    else if (value.Equals("--saml-auth-delete-cookies"))
                    {
                        // This flag must match exactly and carries no value part.
                        DeleteCookies = true;
                    }
                    else if (value.StartsWith("--saml-auth-receiver="))
                    {
                        Receiver = value.Substring("--saml-auth-receiver=".Length);
                    }
                    else if (value.StartsWith("--saml-auth-uid="))
                    {
                        FCT_UID = value.Substring("--saml-auth-uid=".Length);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER e.Message=" + e.Message);
                // Environment.Exit ends the process here, so neither the URL check nor the form
                // runs.
                Environment.Exit(SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER);
            }
            // The URL is the only required option; without it the run exits with code 3.
            if (Url.Length == 0)
            {
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER");
                Environment.Exit(SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER);
            }
            if (FCT_UID.Length > 0)
            {
                Log.Write("Program.FCT_UID={0}", FCT_UID);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The whole args array is passed on, so FormAuth also receives arguments that the loop
            // above skipped.
            Application.Run(new FormAuth(args));
        }

    }
}
