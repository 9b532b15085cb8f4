/*
 * Loads a local HTML file through the plug-in's hidden WebForm, which returns the document only
 * once it contains a given text and returns null when the timeout passes first. It then finds the
 * element with a given tag that encloses the n-th occurrence of a text.
 */
using System;
using System.IO;
using System.Windows.Forms;
using OOServerBorsaItaliana;
using Xunit;

// The hidden browser form as Main uses it, with Mono's WebBrowser on the stand-in engine.
public class WebFormTest
{
    [Fact]
    public void LoadsPageOnceItHoldsTheWaitTextAndLocatesEnclosingElements()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<html><head><title>T</title></head><body><p>Lone Prezzo</p>" +
            "<table><tbody><tr><td><b>Ultimo Prezzo</b></td></tr></tbody></table><table><tr><td>Prezzo 2</td></tr></table><div>Ready</div></body></html>");
        WebForm form = new WebForm();
        // Show and Hide create the form's window before the browser navigates.
        form.Show(); form.Hide();
        // The wait text never appears, so the call gives up after the timeout of 1 and returns
        // null.
        Assert.Null(form.GetHtmlDocumentWithWebBrowser(new Uri(file).AbsoluteUri, "Never there", 1));
        HtmlDocument doc = form.GetHtmlDocumentWithWebBrowser(new Uri(file).AbsoluteUri, "Ready", 10);
        Assert.NotNull(doc);
        // Occurrences count from 0 through the document. The 0th is in the lone paragraph, which
        // has no TABLE ancestor; the 1st is in the first table's bold cell and the 2nd in the
        // second table.
        Assert.Null(WebForm.LocateParentElement(doc, "Prezzo", 0, "TABLE"));
        Assert.Contains("<b>Ultimo Prezzo</b>", WebForm.LocateParentElement(doc, "Prezzo", 1, "TABLE").OuterHtml);
        Assert.Contains("Prezzo 2", WebForm.LocateParentElement(doc, "Prezzo", 2, "TABLE").OuterHtml);
        Assert.Null(WebForm.LocateParentElement(doc, "Prezzo", 3, "TABLE"));
        // A text that is not found gives null instead of an exception.
        Assert.Null(WebForm.LocateParentElement(doc, "Absent", 0, "TABLE"));
    }
}
