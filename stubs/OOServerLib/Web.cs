// Stand-in for the host program's plug-in library (OOServerLib): downloading web pages, cutting
// them and turning their HTML into XML (with HtmlAgilityPack), and reading nodes by path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using HtmlAgilityPack;

namespace OOServerLib.Web
{
    // Base class of a plug-in that reads web sites.
    public class WebSite
    {
        protected WebCapture cap = new WebCapture();
        protected XmlParser prs = new XmlParser();
    }

    public class WebCapture
    {
        // As SGML without a DTD, no element is known to be empty: one left open, such as <br>,
        // holds what follows until its parent closes.
        static WebCapture()
        {
            foreach (string name in new List<string>(HtmlNode.ElementsFlags.Keys))
            {
                if ((HtmlNode.ElementsFlags[name] & HtmlElementFlag.Empty) != 0) HtmlNode.ElementsFlags.Remove(name);
            }
        }

        public string ProxyAddress { get; set; }
        public bool UseProxy { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public ICredentials Credentials { get; set; }
        public int ConnectionsRetries { get; set; } = 1;

        // The page as text, or null when every try fails. Without UseProxy the default proxy
        // applies (Mono takes it from http_proxy).
        public string DownloadHtmlWebPage(string url)
        {
            for (int i = 0; i < Math.Max(1, ConnectionsRetries); i++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    if (UseProxy && !String.IsNullOrEmpty(ProxyAddress)) request.Proxy = new WebProxy(ProxyAddress);
                    if (Credentials != null) request.Credentials = Credentials;
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (WebException)
                {
                }
            }
            return null;
        }

        // From the index-th occurrence of start through the count-th occurrence of end after it,
        // both included; null when either is missing.
        public string GetPartialWebPage(string html, string start, string end, int index, int count)
        {
            if (html == null) return null;
            int from = -1;
            for (int i = 0; i < index; i++)
            {
                from = html.IndexOf(start, from + 1);
                if (from < 0) return null;
            }
            int to = from;
            for (int i = 0; i < count; i++)
            {
                to = html.IndexOf(end, to);
                if (to < 0) return null;
                to += end.Length;
            }
            return html.Substring(from, to - from);
        }

        // An XmlDocument whose FirstChild is the outermost element of the html, or null. Text
        // keeps its entities, for the callers to decode.
        public XmlDocument ConvertHtmlToXml(string html)
        {
            try
            {
                HtmlDocument htmldoc = new HtmlDocument();
                htmldoc.LoadHtml(html);
                XmlDocument xmldoc = new XmlDocument();
                foreach (HtmlNode node in htmldoc.DocumentNode.ChildNodes)
                {
                    if (node.NodeType == HtmlNodeType.Element)
                    {
                        xmldoc.AppendChild(ConvertNode(xmldoc, node));
                        return xmldoc;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static XmlNode ConvertNode(XmlDocument xmldoc, HtmlNode node)
        {
            if (node.NodeType == HtmlNodeType.Text) return xmldoc.CreateTextNode(((HtmlTextNode)node).Text);
            XmlElement element = xmldoc.CreateElement(XmlConvert.EncodeLocalName(node.Name));
            foreach (HtmlAttribute attribute in node.Attributes)
            {
                element.SetAttribute(XmlConvert.EncodeLocalName(attribute.Name), attribute.Value);
            }
            foreach (HtmlNode child in node.ChildNodes)
            {
                if (child.NodeType != HtmlNodeType.Comment) element.AppendChild(ConvertNode(xmldoc, child));
            }
            return element;
        }

        public XmlDocument DownloadXmlWebPage(string url)
        {
            return ConvertHtmlToXml(DownloadHtmlWebPage(url));
        }

        // The part of the page, wrapped in <html>...</html>; null when the download fails or the
        // part is missing, as DownloadXmlWebPage gives null for a failed download.
        public XmlDocument DownloadXmlPartialWebPage(string url, string start, string end, int index, int count)
        {
            string part = GetPartialWebPage(DownloadHtmlWebPage(url), start, end, index, count);
            return part == null ? null : ConvertHtmlToXml("<html>" + part + "</html>");
        }
    }

    public class XmlParser
    {
        // Steps split on '\', each a child element name in any case with an optional 1-based
        // index "(n)" among the children of that name; null when a step is missing.
        public XmlNode GetXmlNodeByPath(XmlNode node, string path)
        {
            foreach (string step in path.Split('\\'))
            {
                if (node == null) return null;
                string name = step;
                int n = 1, open = step.IndexOf('(');
                if (open >= 0)
                {
                    name = step.Substring(0, open);
                    n = Int32.Parse(step.Substring(open + 1, step.Length - open - 2));
                }
                XmlNode found = null;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (String.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase) && --n == 0)
                    {
                        found = child;
                        break;
                    }
                }
                node = found;
            }
            return node;
        }
    }
}
