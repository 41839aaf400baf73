// Stand-in for the IE browser control (the interops of the "SHDocVw" type library and of its
// ActiveX wrapper), with only the members that Synopsis.DisplayCore.HtmlDisplayer uses. The
// browser itself is not rebuilt.
//
// - GetOcx() returns the control itself as connection point container and connection point;
//   Advise keeps the sink (one at a time), Unadvise drops it.
// - Navigate(url) first calls the sink's BeforeNavigate(url, 0, "", ref null, "", ref cancel), as
//   IE raises the legacy event; when the sink cancels, nothing else happens. Otherwise the file is
//   read (UTF-8) and shown: the page as plain text (tags stripped, entities decoded) above the list
//   of its links. Clicking a link navigates to its href, so the sink's filter sees it as well.
// - NavigateComplete2 is never raised, Document is null, OcxState is kept and not used.
// - Test hooks: CurrentUrl, CurrentHtml, PageText, Links (href and text, in page order) and
//   Click(guid), which navigates to "intern://synopsiscmd/" + guid.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SHDocVw
{
    [Guid("EAB22AC2-30C1-11CF-A7EB-0000C05BAE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DWebBrowserEvents
    {
        void BeforeNavigate(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Cancel);
        void NavigateComplete(string URL);
        void StatusTextChange(string Text);
        void ProgressChange(int Progress, int ProgressMax);
        void DownloadComplete();
        void CommandStateChange(int Command, bool Enable);
        void DownloadBegin();
        void NewWindow(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Processed);
        void TitleChange(string Text);
        void FrameBeforeNavigate(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Cancel);
        void FrameNavigateComplete(string URL);
        void FrameNewWindow(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Processed);
        void Quit(ref bool Cancel);
        void WindowMove();
        void WindowResize();
        void WindowActivate();
        void PropertyChange(string Property);
    }
}

namespace AxSHDocVw
{
    public class DWebBrowserEvents2_NavigateComplete2Event
    {
        public object pDisp;
        public object uRL;

        public DWebBrowserEvents2_NavigateComplete2Event(object pDisp, object uRL)
        {
            this.pDisp = pDisp;
            this.uRL = uRL;
        }
    }

    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);

    public class WebLink
    {
        public string Href;
        public string Text;

        public override string ToString() { return Text; }
    }

    public class AxWebBrowser : Control, ISupportInitialize, UCOMIConnectionPointContainer, UCOMIConnectionPoint
    {
        private SHDocVw.DWebBrowserEvents sink;
        private TextBox page = new TextBox();
        private ListBox links = new ListBox();

        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;

        public AxHost.State OcxState { get; set; }
        public object Document { get { return null; } }
        public string CurrentUrl { get; private set; }
        public string CurrentHtml { get; private set; }
        public string PageText { get { return page.Text; } }
        public List<WebLink> Links { get; private set; }

        public AxWebBrowser()
        {
            Links = new List<WebLink>();
            page.Multiline = true;
            page.ReadOnly = true;
            page.BackColor = System.Drawing.SystemColors.Window;
            page.ScrollBars = ScrollBars.Both;
            page.Dock = DockStyle.Fill;
            links.Dock = DockStyle.Bottom;
            links.Height = 160;
            links.Click += delegate { if (links.SelectedItem != null) Navigate(((WebLink)links.SelectedItem).Href); };
            Controls.Add(page);
            Controls.Add(links);
        }

        public void BeginInit() { }
        public void EndInit() { }

        public object GetOcx() { return this; }

        public void Click(string guid)
        {
            Navigate("intern://synopsiscmd/" + guid);
        }

        public void Navigate(string URL)
        {
            object o = null;
            Navigate(URL, ref o, ref o, ref o, ref o);
        }

        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            bool cancel = false;
            object post = null;
            if (sink != null)
                sink.BeforeNavigate(URL, 0, "", ref post, "", ref cancel);
            if (cancel)
                return;
            CurrentUrl = URL;
            try
            {
                CurrentHtml = File.ReadAllText(URL);
            }
            catch (Exception e)
            {
                CurrentHtml = WebUtility.HtmlEncode(e.Message);
            }
            Links = new List<WebLink>();
            foreach (Match m in Regex.Matches(CurrentHtml, "<a\\s+href\\s*=\\s*\"([^\"]*)\"([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                string text = toText(m.Groups[3].Value).Trim();
                Match title = Regex.Match(m.Groups[2].Value, "TITLE\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (text.Length == 0)
                    text = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value) : m.Groups[1].Value;
                Links.Add(new WebLink { Href = m.Groups[1].Value, Text = text });
            }
            page.Text = toText(Regex.Replace(CurrentHtml, "<(title|style)\\b[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase));
            links.Items.Clear();
            links.Items.AddRange(Links.ToArray());
        }

        /// <summary>
        /// Plain text of an html fragment: line breaks in the source are blanks, table rows,
        /// breaks and rules end a line, cells are parted by a blank, other tags are dropped.
        /// </summary>
        private static string toText(string html)
        {
            html = Regex.Replace(html, "\\s+", " ");
            html = Regex.Replace(html, "<(br|hr|/tr|/table|/div|p)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "</?t[dh]\\b[^>]*>", " ", RegexOptions.IgnoreCase);
            html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
            html = Regex.Replace(Regex.Replace(html, " +", " "), " ?\n[ \n]*", "\r\n");
            return html.Trim();
        }

        public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP) { ppCP = this; }
        public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum) { ppEnum = null; }
        public void GetConnectionInterface(out Guid pIID) { pIID = typeof(SHDocVw.DWebBrowserEvents).GUID; }
        public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC) { ppCPC = this; }
        public void EnumConnections(out UCOMIEnumConnections ppEnum) { ppEnum = null; }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            sink = (SHDocVw.DWebBrowserEvents)pUnkSink;
            pdwCookie = 1;
        }

        public void Unadvise(int dwCookie) { sink = null; }
    }
}
