using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace OOServerBorsaItaliana
{
    /// <summary>
    /// The plug-in's hidden browser form: it loads a page in its WebBrowser and waits until the
    /// page is ready to be read.
    /// </summary>
    public class WebForm : Form
    {
        private WebBrowser browser = new WebBrowser();
        private bool completed;

        public WebForm()
        {
            ShowInTaskbar = false;
            browser.Dock = DockStyle.Fill;
            browser.DocumentCompleted += delegate { completed = true; };
            Controls.Add(browser);
        }

        /// <summary>
        /// Navigates to url and waits up to timeout seconds until the page has loaded and its body
        /// text contains text. Null on timeout.
        /// </summary>
        public HtmlDocument GetHtmlDocumentWithWebBrowser(string url, string text, int timeout)
        {
            return GetHtmlDocument(url, text, null, null, null, timeout);
        }

        /// <summary>
        /// The same, where each of name, id and tag that is not null must also be present.
        /// </summary>
        public HtmlDocument GetHtmlDocumentWithWebBrowser(string url, string name, string id, string tag, int timeout)
        {
            return GetHtmlDocument(url, null, name, id, tag, timeout);
        }

        private HtmlDocument GetHtmlDocument(string url, string text, string name, string id, string tag, int timeout)
        {
            // The browser belongs to the form's thread: another thread works it through Invoke,
            // while the form's own thread pumps its messages as it waits.
            OnFormThread(delegate { completed = false; browser.Navigate(url); return null; });
            for (DateTime until = DateTime.Now.AddSeconds(timeout); DateTime.Now < until; )
            {
                HtmlDocument doc = OnFormThread(delegate { return Ready(text, name, id, tag); });
                if (doc != null) return doc;
                if (!InvokeRequired) Application.DoEvents();
                Thread.Sleep(20);
            }
            return null;
        }

        private HtmlDocument OnFormThread(Func<HtmlDocument> call)
        {
            return InvokeRequired ? (HtmlDocument)Invoke(call) : call();
        }

        private HtmlDocument Ready(string text, string name, string id, string tag)
        {
            HtmlDocument doc = browser.Document;
            if (!completed || doc == null || doc.Body == null) return null;
            if (text != null && (doc.Body.InnerText == null || !doc.Body.InnerText.Contains(text))) return null;
            if (name != null && doc.All.GetElementsByName(name).Count == 0) return null;
            if (id != null && doc.GetElementById(id) == null) return null;
            if (tag != null && doc.GetElementsByTagName(tag).Count == 0) return null;
            return doc;
        }

        /// <summary>
        /// Of the innermost elements whose text contains text, the index-th in document order,
        /// climbed to its nearest ancestor-or-self whose tag is tag. Null when there is none.
        /// </summary>
        public static HtmlElement LocateParentElement(HtmlDocument doc, string text, int index, string tag)
        {
            List<HtmlElement> found = new List<HtmlElement>();
            foreach (HtmlElement root in doc.GetElementsByTagName("HTML"))
            {
                CollectInnermost(root, text, found);
            }
            if (index >= found.Count) return null;
            // Under Mono the parent above HTML is an empty wrapper, not null, so the climb stops
            // at HTML.
            for (HtmlElement element = found[index]; element != null; element = element.Parent)
            {
                if (element.TagName == tag) return element;
                if (element.TagName == "HTML") break;
            }
            return null;
        }

        private static bool CollectInnermost(HtmlElement element, string text, List<HtmlElement> found)
        {
            if (element.InnerText == null || !element.InnerText.Contains(text)) return false;
            bool inner = false;
            foreach (HtmlElement child in element.Children)
            {
                inner |= CollectInnermost(child, text, found);
            }
            if (!inner) found.Add(element);
            return true;
        }
    }
}
