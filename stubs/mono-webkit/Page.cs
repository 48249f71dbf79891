// Part of the browser stand-in: one page. It serves Mono's IDocument and IElement members that
// the WebBrowser control calls (through Dom), shows the page as controls, and runs its scripts.
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Jint;

namespace Mono.WebKit
{
    public class Page
    {
        readonly WebBrowser browser;
        readonly string html;
        readonly IHtmlDocument dom;
        readonly Engine engine = new Engine();
        bool renderPending;

        public Page(WebBrowser browser, string url, string html)
        {
            this.browser = browser;
            this.html = html;
            Url = url;
            dom = new HtmlParser().ParseDocument(html);
        }

        // IDocument and IElement members: the document element's OuterHTML is the HTML as received.
        public string Url { get; }
        public string Title => dom.Title ?? string.Empty;
        public Mono.WebBrowser.DOM.IElement DocumentElement => Dom.Of<Mono.WebBrowser.DOM.IElement>(this);
        public Mono.WebBrowser.DOM.IElement Body => DocumentElement;
        public string InnerText
        {
            get
            {
                var text = new StringBuilder();
                if (dom.Body != null)
                    Show(dom.Body, null, text);
                return Lines(text);
            }
        }
        public string OuterHTML
        {
            get => html;
            set => browser.Navigate("about:blank", "GET", null, value);
        }

        public void RunScripts()
        {
            engine.Execute("var window = this, self = this;");
            engine.SetValue("document", new JsDocument(this));
            engine.SetValue("location", new JsLocation(this));
            foreach (var script in dom.Scripts.Where(s => s.Source == null).ToList())
                Run(script.Text);
            Run(dom.Body?.GetAttribute("onload"));
        }

        public void Run(string script)
        {
            if (string.IsNullOrWhiteSpace(script))
                return;
            try
            {
                engine.Execute(script);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("script error: " + e.Message);
            }
        }

        internal string Resolve(string url)
        {
            return Uri.TryCreate(new Uri(Url), url ?? string.Empty, out Uri uri) ? uri.ToString() : url;
        }

        internal void Go(string url) => browser.Navigate(Resolve(url), "GET", null);

        internal void Click(IElement element)
        {
            Run(element.GetAttribute("onclick"));
            string href = element.GetAttribute("href");
            if (element.LocalName == "a" && href != null)
            {
                if (href.StartsWith("javascript:"))
                    Run(href.Substring(11));
                else
                    Go(href);
            }
            else if (element is IHtmlButtonElement || (element as IHtmlInputElement)?.Type == "submit")
            {
                var form = element.Closest("form");
                if (form != null && (element as IHtmlButtonElement)?.Type != "button")
                    Submit(form, element);
            }
        }

        internal void Submit(IElement form, IElement submitter)
        {
            var fields = new StringBuilder();
            foreach (var field in form.QuerySelectorAll("input, textarea, select"))
            {
                string name = field.GetAttribute("name"), type = (field.GetAttribute("type") ?? "text").ToLower();
                if (string.IsNullOrEmpty(name) || ((type == "submit" || type == "button") && field != submitter)
                    || ((type == "checkbox" || type == "radio") && !field.HasAttribute("checked")))
                    continue;
                string value = (field as IHtmlInputElement)?.Value ?? (field as IHtmlTextAreaElement)?.Value ?? (field as IHtmlSelectElement)?.Value ?? "";
                fields.Append(fields.Length > 0 ? "&" : "").Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
            }
            string action = Resolve(form.GetAttribute("action") ?? string.Empty);
            if ((form.GetAttribute("method") ?? "get").ToLower() == "post")
                browser.Navigate(action, "POST", fields.ToString());
            else
                browser.Navigate(action.Split('?')[0] + "?" + fields, "GET", null);
        }

        /// <summary>Shows the page again once the current event is over.</summary>
        internal void Invalidate()
        {
            if (!renderPending)
            {
                renderPending = true;
                browser.Control.BeginInvoke((Action)Render);
            }
        }

        public void Render()
        {
            renderPending = false;
            var control = browser.Control;
            control.SuspendLayout();
            foreach (var old in control.Controls.Cast<Control>().ToList())
                old.Dispose();
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White };
            flow.MouseUp += (s, e) => browser.ShowContextMenu(e);
            var text = new StringBuilder();
            if (dom.Body != null)
                Show(dom.Body, flow, text);
            AddText(flow, text);
            control.Controls.Add(flow);
            control.ResumeLayout();
        }

        void Show(INode node, FlowLayoutPanel flow, StringBuilder text)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child is IText)
                {
                    text.Append(System.Text.RegularExpressions.Regex.Replace(child.TextContent, @"\s+", " "));
                    continue;
                }
                var element = child as IElement;
                string type = (element?.GetAttribute("type") ?? "text").ToLower();
                if (element == null || element.LocalName == "script" || element.LocalName == "style" || type == "hidden"
                    || (element.GetAttribute("style") ?? "").Replace(" ", "").Contains("display:none"))
                    continue;
                if (element.LocalName == "br" || element.LocalName == "p" || element.LocalName == "div" || element.LocalName.StartsWith("h"))
                    text.Append('\n');
                if (flow == null)
                {
                    Show(element, null, text);
                }
                else if (element.LocalName == "a" || element.LocalName == "button" || (element.LocalName == "input" && (type == "submit" || type == "button")))
                {
                    AddText(flow, text);
                    var button = new Button { Text = element.LocalName == "input" ? element.GetAttribute("value") : element.TextContent.Trim(), Width = 300, Height = 30 };
                    button.Click += (s, e) => { Click(element); Invalidate(); };
                    flow.Controls.Add(button);
                }
                else if (element is IHtmlInputElement input && type != "checkbox" && type != "radio")
                {
                    AddText(flow, text);
                    var box = new TextBox { Text = input.Value, Width = 300, UseSystemPasswordChar = type == "password" };
                    box.TextChanged += (s, e) => input.Value = box.Text;
                    flow.Controls.Add(box);
                }
                else
                {
                    Show(element, flow, text);
                }
            }
        }

        static string Lines(StringBuilder text)
        {
            return string.Join("\n", text.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        }

        void AddText(FlowLayoutPanel flow, StringBuilder text)
        {
            string lines = Lines(text);
            text.Clear();
            if (lines.Length > 0)
                flow.Controls.Add(new Label { Text = lines, AutoSize = true, MaximumSize = new Size(Math.Max(100, browser.Control.Width - 30), 0) });
        }

        // What the page's scripts see: document, location and elements, with the DOM's own names.
        public class JsLocation
        {
            readonly Page page;
            public JsLocation(Page page) { this.page = page; }
            public string href { get => page.Url; set => page.Go(value); }
        }

        public class JsDocument
        {
            readonly Page page;
            public JsDocument(Page page) { this.page = page; }
            public JsElement[] forms => page.dom.Forms.Select(f => new JsElement(page, f)).ToArray();
            public JsElement getElementById(string id)
            {
                var element = page.dom.GetElementById(id);
                return element == null ? null : new JsElement(page, element);
            }
        }

        public class JsElement
        {
            readonly Page page;
            readonly IElement element;
            public JsElement(Page page, IElement element) { this.page = page; this.element = element; }
            public JsStyle style => new JsStyle(this);
            public string innerHTML
            {
                get => element.InnerHtml;
                set { element.InnerHtml = value; page.Invalidate(); }
            }
            public void submit() => page.Submit(element, null);

            public class JsStyle
            {
                readonly JsElement owner;
                public JsStyle(JsElement owner) { this.owner = owner; }
                string Style => owner.element.GetAttribute("style") ?? "";
                public string display
                {
                    get => System.Text.RegularExpressions.Regex.Match(Style, @"display\s*:\s*([\w-]+)").Groups[1].Value;
                    set
                    {
                        owner.element.SetAttribute("style", "display:" + value + ";" + System.Text.RegularExpressions.Regex.Replace(Style, @"display\s*:\s*[\w-]+;?", ""));
                        owner.page.Invalidate();
                    }
                }
            }
        }
    }
}
