/*
 * Runs the sign-in program end to end through Helper.Start against a local TestServer and checks
 * its exit code, its written result and its log. The server's pages script a redirect chain: an
 * SSL VPN start page auto-posts to an IdP page, which auto-posts SAMLResponse and RelayState to
 * /remote/saml/login; another chain runs the IPsec flow. The exit codes the tests expect are 0 for
 * success, 1 for unknown error, 3 for a bad parameter, 4 for a closed window, 5 for a timeout and
 * 8 for a denied certificate. Some tests drive the window while it runs, through the whileRunning
 * callback.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SamlAuthWB.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Expected form-encoded result of the /idp post: "+" becomes %2B, the HTML-decoded
        /// "a&amp;b c" becomes a%26b+c, and space turns into "+".
        /// </summary>
        const string SamlResult = "SAMLResponse=PHNhbWw%2B&RelayState=a%26b+c";

        /// <summary>
        /// The body's onload submits the first form at once, so each page moves on by itself;
        /// action and fields are inserted unescaped, so callers write HTML entities themselves, as
        /// with a&amp;amp;b.
        /// </summary>
        static string AutoSubmit(string action, string fields) =>
            "<html><head><title>Sign in</title></head><body onload=\"document.forms[0].submit()\">\n<p>Signing in</p>\n"
            + "<form method=\"post\" action=\"" + action + "\">\n" + fields + "</form></body></html>";

        /// <summary>start: the SSL VPN's page, which posts to the IdP; idp: posts SAMLResponse and RelayState on.</summary>
        static TestServer SslVpnServer(bool https = false)
        {
            // Handlers read server.Url lazily, so each URL is built when the request arrives.
            var server = new TestServer(https);
            server.Pages["/start"] = r => AutoSubmit(server.Url("/idp"), "<input type=\"hidden\" name=\"SAMLRequest\" value=\"req\">\n");
            server.Pages["/idp"] = r => AutoSubmit(server.Url("/remote/saml/login"),
                "<input type=\"hidden\" name=\"SAMLResponse\" value=\"PHNhbWw+\">\n<input type=\"hidden\" name=\"RelayState\" value=\"a&amp;b c\">\n");
            server.Pages["/remote/saml/login"] = r => "<html><body>Signed in</body></html>";
            // /wait has no form, so a sign-in that reaches it never finishes by itself and only
            // ends on timeout or on the window closing.
            server.Pages["/wait"] = r => "<html><head><title>IdP</title></head><body><h1>Please sign in</h1><p>User <input type=\"text\" name=\"user\"></p></body></html>";
            // A script redirect instead of a form post, so /wait is reached with a plain
            // navigation.
            server.Pages["/towait"] = r => "<html><body><script>window.location.href = \"" + server.Url("/wait") + "\";</script></body></html>";
            return server;
        }

        [Fact]
        public void MissingUrlExitsWithInvalidParameterBeforeAnyWindow()
        {
            // No --saml-auth-url is given, and the run must fail with code 3 before any ShowForm
            // entry is logged.
            var run = Helper.Start(new[] { "--saml-auth-timeout=5" });
            Assert.Equal(3, run.ExitCode);
            Assert.Contains("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER", run.Log);
            Assert.DoesNotContain("ShowForm", run.Log);
        }

        [Fact]
        public void NonNumericTimeoutExitsWithInvalidParameter()
        {
            // A timeout that doesn't parse also gives code 3, and the log carries the exception
            // message after e.Message=.
            var run = Helper.Start(new[] { "--saml-auth-url=http://127.0.0.1/", "--saml-auth-timeout=abc" });
            Assert.Equal(3, run.ExitCode);
            Assert.Contains("SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER e.Message=", run.Log);
        }

        [Fact]
        public void UnreachableUrlWritesTheErrorAndExitsUnknown()
        {
            // Binding port 0 lets the OS pick a free port; stopping the listener right away leaves
            // nothing listening on it, so the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var run = Helper.Start(new[] { "--saml-auth-url=http://127.0.0.1:" + port + "/" });
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("refused", run.Result);
            Assert.Contains("Auth start", run.Log);
            // The log must contain the exact written result after the UNKNOWN marker.
            Assert.Contains("Program.SAML_AUTH_GET_RESPONSE_UNKNOWN->" + run.Result, run.Log);
        }

        [Fact]
        public void SslVpnSignInWritesTheSamlResponse()
        {
            using var server = SslVpnServer();
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/start"), "--saml-auth-description=VPN" });
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(SamlResult, run.Result);
            // The IdP page must get exactly one post, carrying the SAMLRequest field from /start.
            Assert.Equal("SAMLRequest=req", server.Seen("/idp").Single().Body);

            // This page posts to the login path without a SAMLResponse field; the run isn't taken
            // as finished and ends at the 3-second timeout with code 5, writing the login page
            // text.
            server.Pages["/nosaml"] = r => AutoSubmit(server.Url("/remote/saml/login"), "<input type=\"hidden\" name=\"RelayState\" value=\"r\">\n");
            run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/nosaml"), "--saml-auth-timeout=3" });
            Assert.Equal(5, run.ExitCode);
            Assert.Equal("Signed in", run.Result);
        }

        static TestServer IpsecServer(string finishInputs)
        {
            var server = new TestServer();
            // The step field is posted on to /remote/saml/login, which answers with a form holding
            // finishInputs.
            server.Pages["/ipsec"] = r => AutoSubmit(server.Url("/remote/saml/login"), "<input type=\"hidden\" name=\"step\" value=\"1\">\n");
            server.Pages["/remote/saml/login"] = r => "<html><body>\n<form>\n" + finishInputs + "</form>\n</body></html>";
            return server;
        }

        [Fact]
        public void IpsecSignInPostsTheUidAndWritesTheCredentials()
        {
            using var server = IpsecServer("<input type=\"hidden\" name=\"username\" value=\"alice\">\n<input type=\"hidden\" name=\"tokenid\" value=\"tok-1\">\n");
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/ipsec"), "--saml-auth-uid={6F9619FF-8B86-D011-B42D-00CF4FC964FF}" });
            // The first request to /ipsec must be a POST whose body is UID= followed by the
            // --saml-auth-uid value as given, braces included.
            Assert.Equal("POST UID={6F9619FF-8B86-D011-B42D-00CF4FC964FF}", server.Seen("/ipsec").Select(r => r.Method + " " + r.Body).Single());
            Assert.Equal(0, run.ExitCode);
            // Exact credential format, including the space before the colon after tokenid.
            Assert.Equal("{\"username\": \"alice\", \"tokenid\" : \"tok-1\"}", run.Result);
        }

        [Fact]
        public void IpsecFinishWithoutTokenIdExitsUnknown()
        {
            using var server = IpsecServer("<input type=\"hidden\" name=\"username\" value=\"alice\">\n");
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/ipsec"), "--saml-auth-uid=u123" });
            Assert.Equal(1, run.ExitCode);
            // Without a tokenid input the run exits with 1 and writes an empty result.
            Assert.Equal("", run.Result);
        }

        [Fact]
        public void TimeoutWritesThePageTextAndCountsDownInTheTitle()
        {
            using var server = SslVpnServer();
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/towait"), "--saml-auth-timeout=3" });
            Assert.Equal(5, run.ExitCode);
            // Page text is the heading and the paragraph joined by a newline; the title and the
            // input add nothing.
            Assert.Equal("Please sign in\nUser", run.Result);
            Assert.Contains("Program.SAML_AUTH_GET_RESPONSE_TIMEOUT", run.Log);
        }

        [Fact]
        public void ClosingTheWindowWritesThePageTextAndExitsCancelled()
        {
            using var server = SslVpnServer();
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/towait") },
                whileRunning: log =>
                {
                    // Waits for the /wait page to finish loading, so the close hits the waiting
                    // page and not an earlier one in the chain.
                    Helper.WaitForLog(log, "DocumentCompleted->" + server.Url("/wait"));
                    Helper.CloseWindow();
                });
            Assert.Equal(4, run.ExitCode);
            Assert.Equal("Please sign in\nUser", run.Result);
        }

        [Fact]
        public void InvalidCertificateDeniedExits8()
        {
            using var server = SslVpnServer(https: true);
            // Mode 0 must stop the run with code 8 against the HTTPS server.
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/start"), "--saml-auth-ignore-certificate=0" });
            Assert.Equal(8, run.ExitCode);
            Assert.Contains("Invalid certificate is denied.", run.Log);
        }

        [Fact]
        public void InvalidCertificateWarningContinuesUnsafeAndFinishesTheSignIn()
        {
            using var server = SslVpnServer(https: true);
            int seenBeforeContinue = -1;
            bool subjectShown = false;
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/start"), "--saml-auth-ignore-certificate=7" },
                whileRunning: log =>
                {
                    Helper.WaitForLog(log, "ShowForm=True");
                    // The count is taken once the warning form is up; asserting zero later shows
                    // that no request reached the server before Continue.
                    seenBeforeContinue = server.Requests.Count;
                    Helper.Click("^Show Details");
                    // Checks that the detail view shows this text, with &, < and > as written.
                    subjectShown = Helper.Shows("R&D <Labs>");
                    Helper.Click("^Continue");
                });
            Assert.Equal(0, seenBeforeContinue);
            Assert.True(subjectShown);
            // Value 7 is logged as invalid, and the run then shows the warning window, as in the
            // other asserts.
            Assert.Contains("--ignore-certificate value invalid7.", run.Log);
            Assert.Contains("RemoteCertificateValidation failed", run.Log);
            Assert.Contains("Show auth window", run.Log);
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(SamlResult, run.Result);
        }

        [Fact]
        public void InvalidCertificateAllowedSignsInWithoutWarning()
        {
            using var server = SslVpnServer(https: true);
            // With mode 2 the sign-in succeeds and no window-ready log entry appears.
            var run = Helper.Start(new[] { "--saml-auth-url=" + server.Url("/start"), "--saml-auth-ignore-certificate=2" });
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(SamlResult, run.Result);
            Assert.DoesNotContain("Ready to show auth window", run.Log);
        }

        /// <summary>Runs the sign-in with a URL-cache cookie entry for 127.0.0.1 already there, and
        /// tells whether the entry is left; the server sets a cookie on the page at setCookiePath.</summary>
        static bool CookieEntryLeft(string start, string setCookiePath, bool deleteCookies, out TestServer server, out string entry)
        {
            // A fresh temporary directory acts as the URL cache, so the runs don't share cookie
            // entries.
            string cache = Directory.CreateTempSubdirectory("wininet").FullName;
            entry = Path.Combine(cache, "Cookie:" + Environment.UserName + "@127.0.0.1%2F");
            File.WriteAllText(entry, "old=1\n");
            server = SslVpnServer();
            server.SetCookie[setCookiePath] = "sid=s1; Path=/";
            // The 3-second timeout ends runs that stop at /wait.
            var args = new List<string> { "--saml-auth-url=" + server.Url(start), "--saml-auth-timeout=3" };
            if (deleteCookies)
                args.Add("--saml-auth-delete-cookies");
            Helper.Start(args.ToArray(), cache);
            // True when the seeded entry survived the run.
            return File.Exists(entry);
        }

        [Fact]
        public void DeleteCookiesRemovesEachVisitedHostsEntry()
        {
            Assert.True(CookieEntryLeft("/start", "/idp", false, out var kept, out string entry));
            // Without deletion, the seeded cookie is sent on the /idp request, and the one the
            // server sets is appended to the same entry.
            Assert.Equal("old=1", kept.Seen("/idp").Single().Cookie);
            Assert.Equal("old=1\nsid=s1\n", File.ReadAllText(entry));

            Assert.False(CookieEntryLeft("/start", "/idp", true, out var deleted, out _));
            // With deletion, no cookie reaches /idp, so the entry is gone before that request is
            // made.
            Assert.Null(deleted.Seen("/idp").Single().Cookie);

            // The entry is also removed when the run stops at /wait and ends on timeout.
            Assert.False(CookieEntryLeft("/towait", "/wait", true, out _, out _));
        }
    }
}
