// Stand-in browser engine for Mono's System.Windows.Forms.WebBrowser, which has no engine on
// Debian. Mono loads it when MONO_BROWSER_ENGINE=webkit and the assembly "mono-webkit" is found.
// It renders nothing: Navigation.Go downloads the page (with the default proxy, from http_proxy),
// parses it with HtmlAgilityPack and serves its DOM. The members that do no work are there only
// because the interfaces demand them, and throw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using HtmlAgilityPack;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;
using NI = System.NotImplementedException;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private IntPtr handle;
        private Document document;

        /// <summary>
        /// Unlike a real engine, which creates a native view of the given size here, this keeps
        /// only the handle and ignores width and height.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height)
        {
            this.handle = handle;
            return true;
        }

        public void Shutdown() { }
        public void FocusOut() { }
        public void Activate() { }
        public void Resize(int width, int height) { }
        public IDocument Document => document;
        public INavigation Navigation => this;

        // Loads the page, then tells the control on its own thread that it has finished.
        public void Go(string url)
        {
            // A real engine loads asynchronously and raises LoadStarted and ProgressChanged; here
            // Go blocks its caller until the download ends, raises only LoadFinished, and a failed
            // download gives an empty page instead of an error page.
            string html = "";
            try
            {
                using (WebResponse response = WebRequest.Create(url).GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    html = reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
            }
            Document loaded = new Document(html, url);
            Control.FromHandle(handle).BeginInvoke((Action)delegate
            {
                document = loaded;
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            });
        }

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

        public void FocusIn(FocusOption focus) => throw new NI();
        public void Deactivate() => throw new NI();
        public void Render(byte[] data) => throw new NI();
        public void Render(string html) => throw new NI();
        public void Render(string html, string uri, string contentType) => throw new NI();
        public void ExecuteScript(string script) => throw new NI();
        public bool Initialized => throw new NI();
        public IWindow Window => throw new NI();
        public bool Offline { get => throw new NI(); set => throw new NI(); }
        public bool Back() => throw new NI();
        public bool Forward() => throw new NI();
        public void Home() => throw new NI();
        public void Reload() => throw new NI();
        public void Reload(ReloadOption option) => throw new NI();
        public void Stop() => throw new NI();
        public void Go(int index) => throw new NI();
        public void Go(int index, bool relative) => throw new NI();
        public void Go(string url, LoadFlags flags) => throw new NI();
        public bool CanGoBack => throw new NI();
        public bool CanGoForward => throw new NI();
        public int HistoryCount => throw new NI();
    }

    // The elements of a node list.
    internal class Elements : List<IElement>, IElementCollection
    {
        public Elements(IEnumerable<HtmlNode> nodes) : base(nodes.Where(n => n.NodeType == HtmlNodeType.Element).Select(n => (IElement)new Element(n))) { }
        INode INodeList.this[int index] { get => this[index]; set => throw new NI(); }
    }

    internal abstract class Node : INode
    {
        protected readonly HtmlNode node;

        protected Node(HtmlNode node)
        {
            this.node = node;
        }

        protected static IElement Wrap(HtmlNode node)
        {
            return node == null ? null : new Element(node);
        }

        // Only elements are linked: Mono takes every linked node for an element.
        public INode Parent => node.ParentNode != null && node.ParentNode.NodeType == HtmlNodeType.Element ? Wrap(node.ParentNode) : null;
        public INode FirstChild => Wrap(node.ChildNodes.FirstOrDefault(n => n.NodeType == HtmlNodeType.Element));
        public INode Next
        {
            get
            {
                HtmlNode next = node.NextSibling;
                while (next != null && next.NodeType != HtmlNodeType.Element) next = next.NextSibling;
                return Wrap(next);
            }
        }
        public override bool Equals(object obj) => obj is Node other && other.node == node;
        public override int GetHashCode() => node.GetHashCode();

        /// <summary>
        /// In the DOM the name "*" matches every element; here it matches none, since names are
        /// compared one by one.
        /// </summary>
        public IElementCollection GetElementsByTagName(string name) => new Elements(node.Descendants().Where(n => String.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)));

        public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseOver, MouseUp, OnFocus, OnBlur;

        public INode InsertBefore(INode newChild, INode refChild) => throw new NI();
        public INode ReplaceChild(INode newChild, INode oldChild) => throw new NI();
        public INode RemoveChild(INode child) => throw new NI();
        public INode AppendChild(INode child) => throw new NI();
        public void FireEvent(string eventName) => throw new NI();
        public void AttachEventHandler(string eventName, EventHandler handler) => throw new NI();
        public void DetachEventHandler(string eventName, EventHandler handler) => throw new NI();
        public void AttachEventHandler(string eventName, Delegate handler) => throw new NI();
        public void DetachEventHandler(string eventName, Delegate handler) => throw new NI();
        public IAttributeCollection Attributes => throw new NI();
        public INodeList ChildNodes => throw new NI();
        public INode LastChild => throw new NI();
        public string LocalName => throw new NI();
        public IDocument Owner => throw new NI();
        public INode Previous => throw new NI();
        public NodeType Type => throw new NI();
        public string Value { get => throw new NI(); set => throw new NI(); }
        public IntPtr AccessibleObject => throw new NI();
    }

    internal class Document : Node, IDocument
    {
        private readonly string url;

        public Document(string html, string url) : base(Parse(html))
        {
            this.url = url;
        }

        // Mono's wrapper needs html and body, which some pages lack.
        private static HtmlNode Parse(string html)
        {
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            HtmlNode root = doc.DocumentNode.Element("html");
            if (root == null)
            {
                root = doc.CreateElement("html");
                root.AppendChildren(doc.DocumentNode.ChildNodes);
                doc.DocumentNode.RemoveAllChildren();
                doc.DocumentNode.AppendChild(root);
            }
            if (root.Element("body") == null)
            {
                HtmlNode body = doc.CreateElement("body");
                body.AppendChildren(root.ChildNodes);
                root.RemoveAllChildren();
                root.AppendChild(body);
            }
            return doc.DocumentNode;
        }

        public IElement DocumentElement => Wrap(node.Element("html"));
        public IElement Body => Wrap(node.Element("html").Element("body"));
        public string Title
        {
            // The DOM's title strips and collapses whitespace; this one keeps the text's
            // whitespace as written.
            get => HtmlEntity.DeEntitize(node.Descendants("title").FirstOrDefault()?.InnerText ?? "");
            set => throw new NI();
        }
        public string Url => url;

        public event EventHandler LoadStopped;

        public IAttribute CreateAttribute(string name) => throw new NI();
        public IElement CreateElement(string tagName) => throw new NI();
        /// <summary>
        /// In the DOM getElementById gives the element or null; here every call throws
        /// NotImplementedException.
        /// </summary>
        public IElement GetElementById(string id) => throw new NI();
        public IElement GetElement(int x, int y) => throw new NI();
        public void Write(string text) => throw new NI();
        public string InvokeScript(string script) => throw new NI();
        public IElement Active => throw new NI();
        public string ActiveLinkColor { get => throw new NI(); set => throw new NI(); }
        public IElementCollection Anchors => throw new NI();
        public IElementCollection Applets => throw new NI();
        public string Background { get => throw new NI(); set => throw new NI(); }
        public string BackColor { get => throw new NI(); set => throw new NI(); }
        public string Charset { get => throw new NI(); set => throw new NI(); }
        public string Cookie { get => throw new NI(); set => throw new NI(); }
        public IDocumentType DocType => throw new NI();
        public string Domain => throw new NI();
        public string ForeColor { get => throw new NI(); set => throw new NI(); }
        public IElementCollection Forms => throw new NI();
        public IElementCollection Images => throw new NI();
        public IDOMImplementation Implementation => throw new NI();
        public string LinkColor { get => throw new NI(); set => throw new NI(); }
        public IElementCollection Links => throw new NI();
        public IStylesheetList Stylesheets => throw new NI();
        public string VisitedLinkColor { get => throw new NI(); set => throw new NI(); }
        public IWindow Window => throw new NI();
    }

    internal class Element : Node, IElement
    {
        public Element(HtmlNode node) : base(node) { }

        public IElementCollection Children => new Elements(node.ChildNodes);
        public string TagName => node.Name.ToUpperInvariant();
        public string InnerText { get => HtmlEntity.DeEntitize(node.InnerText); set => throw new NI(); }
        public string OuterHTML { get => node.OuterHtml; set => throw new NI(); }
        public string GetAttribute(string name) => HtmlEntity.DeEntitize(node.GetAttributeValue(name, null));

        public IElement AppendChild(IElement child) => throw new NI();
        public void Blur() => throw new NI();
        public void Focus() => throw new NI();
        public bool HasAttribute(string name) => throw new NI();
        public void ScrollIntoView(bool alignWithTop) => throw new NI();
        public void SetAttribute(string name, string value) => throw new NI();
        public IElementCollection All => throw new NI();
        public int ClientWidth => throw new NI();
        public int ClientHeight => throw new NI();
        public int ScrollHeight => throw new NI();
        public int ScrollWidth => throw new NI();
        public int ScrollLeft { get => throw new NI(); set => throw new NI(); }
        public int ScrollTop { get => throw new NI(); set => throw new NI(); }
        public int OffsetHeight => throw new NI();
        public int OffsetWidth => throw new NI();
        public int OffsetLeft => throw new NI();
        public int OffsetTop => throw new NI();
        public IElement OffsetParent => throw new NI();
        public string InnerHTML { get => throw new NI(); set => throw new NI(); }
        public string OuterText { get => throw new NI(); set => throw new NI(); }
        public string Style { get => throw new NI(); set => throw new NI(); }
        public int TabIndex { get => throw new NI(); set => throw new NI(); }
        public bool Disabled { get => throw new NI(); set => throw new NI(); }
        public Stream ContentStream => throw new NI();
    }
}
