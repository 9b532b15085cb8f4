// Stand-in for the exchange's and the quote sites' web servers, which these machines cannot
// reach. Reached through the proxy setting (http_proxy), it serves the pages the plug-in reads,
// each rendered from one data file that is read anew on every request.
// Usage: MarketSite PORT DATAFILE (the data file's format is told in sample.txt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace MarketSite
{
    public static class Program
    {
        private static readonly CultureInfo it = new CultureInfo("it-IT");

        public static void Main(string[] args)
        {
            Start(Int32.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on every host name, as a proxy receives requests for foreign hosts.
        public static void Start(int port, string dataFile)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        Serve(context, dataFile);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(HttpListenerContext context, string dataFile)
        {
            string host = context.Request.Headers["Host"], path = context.Request.Url.AbsolutePath;
            Func<string, string> query = name => context.Request.QueryString[name] ?? "";
            List<string[]> data = File.ReadAllLines(dataFile).Where(l => l.Trim() != "" && !l.StartsWith("#")).Select(l => l.Split('|')).ToList();
            string page;
            if (host == "it.finance.yahoo.com" && path == "/q") page = IsinPage(data, query("s") + "." + query("m"));
            else if (host == "ichart.yahoo.com" && path == "/table.csv") page = HistoryCsv(data, query);
            else if (host == "finance.yahoo.com" && path == "/lookup") page = LookupPage(data, query("s"));
            else if (host == "www.borsaitaliana.it") page = BorsaPage(data, path, query);
            else page = "<html><body>Not found</body></html>";
            byte[] body = Encoding.UTF8.GetBytes(page);
            context.Response.ContentType = path.EndsWith(".csv") ? "text/csv" : "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // Records of one kind: the fields after the kind.
        private static IEnumerable<string[]> Records(List<string[]> data, string kind)
        {
            return data.Where(r => r[0] == kind).Select(r => r.Skip(1).ToArray());
        }

        // stock|symbol|market|isin|name|trading code|contract size
        private static string YahooSymbol(string[] stock)
        {
            return stock[0].StartsWith("^") || stock[1] == "" ? stock[0] : stock[0] + "." + stock[1];
        }

        private static string Number(string value)
        {
            return value == "" ? "" : Double.Parse(value, CultureInfo.InvariantCulture).ToString(it);
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        private static string IsinPage(List<string[]> data, string symbol)
        {
            string[] stock = Records(data, "stock").FirstOrDefault(s => YahooSymbol(s) == symbol);
            if (stock == null) return "<html><body><p>Nessun risultato per " + Encode(symbol) + "</p></body></html>";
            return "<html><body><h1>" + Encode(stock[3]) + " (" + symbol + ")</h1><p>ISIN " + stock[2] + " - Borsa Italiana, Milano</p></body></html>";
        }

        // history|symbol|date|open|high|low|close|volume|adj close, newest first, from a/b/c to
        // d/e/f (months counted from 0); a bound that is not given does not limit.
        private static string HistoryCsv(List<string[]> data, Func<string, string> query)
        {
            Func<string, string, string, DateTime, DateTime> date = (m, d, y, none) => y == "" ? none : new DateTime(Int32.Parse(y), Int32.Parse(m) + 1, Int32.Parse(d));
            DateTime start = date(query("a"), query("b"), query("c"), DateTime.MinValue), end = date(query("d"), query("e"), query("f"), DateTime.MaxValue);
            StringBuilder csv = new StringBuilder("Date,Open,High,Low,Close,Volume,Adj Close\n");
            foreach (string[] h in Records(data, "history").Where(h => h[0] + ".MI" == query("s") || h[0] == query("s"))
                .Select(h => new { day = DateTime.Parse(h[1], CultureInfo.InvariantCulture), h })
                .Where(x => x.day >= start && x.day <= end).OrderByDescending(x => x.day).Select(x => x.h))
            {
                csv.Append(String.Join(",", h.Skip(1)) + "\n");
            }
            return csv.ToString();
        }

        private static string LookupPage(List<string[]> data, string name)
        {
            StringBuilder rows = new StringBuilder("<tr><th>Simbolo</th><th>Nome</th></tr>");
            foreach (string[] stock in Records(data, "stock").Where(s => s[0].IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || s[3].IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                rows.Append("<tr><td><a href=\"/q?s=" + YahooSymbol(stock) + "\">" + YahooSymbol(stock) + "</a></td><td>" + Encode(stock[3]) + "</td></tr>");
            }
            return "<html><body><div><br><br><table><tr><td>Yahoo! Finanza</td></tr><tr><td>Ricerca simboli</td></tr><tr><td>" +
                "<table><tr><td>Azioni</td></tr></table><table><tr><td>" + Encode(name) + "</td></tr><tr><td>Risultati</td></tr><tr><td>" +
                "<table><tr><td><table>" + rows + "</table></td></tr></table></td></tr></table></td></tr></table></div></body></html>";
        }

        private static string BorsaPage(List<string[]> data, string path, Func<string, string> query)
        {
            string[] stock = Records(data, "stock").FirstOrDefault(s => s[2] == query("isin") || s[0] == "^" + query("indexCode"));
            switch (path)
            {
                case "/borsa/azioni/scheda.html":
                    return stock == null || stock[0].StartsWith("^") ? ErrorPage() : QuotePage(data, stock, "main");
                case "/borsa/azioni/mercato-serale/scheda.html":
                    return stock == null || stock[0].StartsWith("^") ? ErrorPage() : QuotePage(data, stock, "evening");
                case "/borsa/indici/indici-in-continua/dettaglio.html":
                    return stock == null ? ErrorPage() : QuotePage(data, stock, "index");
                case "/borsa/quotazioni/derivati/ftse-mib-options/lista.html":
                    return ChainPage(data, Records(data, "stock").FirstOrDefault(s => s[0] == "^FTSEMIB"));
                case "/borsa/derivati/opzioni/lista.html":
                    return ChainPage(data, stock);
                case "/borsa/derivati/opzioni/scheda.html":
                    return OptionPage(data, query("isin"));
            }
            return ErrorPage();
        }

        private static string Layout(string title, string content)
        {
            return "<html><head><title>" + Encode(title) + " - Borsa Italiana</title></head><body><div>" + content +
                "</div><div><h3>Strumenti Correlati</h3></div><div><a href=\"/contatti.html\">Contattaci</a></div></body></html>";
        }

        private static string ErrorPage()
        {
            return Layout("Errore", "<p>Pagina di Errore / Error Page</p>");
        }

        // quote|symbol|main, evening or index|last|change %|time|high|low
        private static string QuotePage(List<string[]> data, string[] stock, string market)
        {
            string[] q = Records(data, "quote").FirstOrDefault(r => r[0] == stock[0] && r[1] == market) ?? new[] { "", "", "", "", "", "", "" };
            string time = q[4] == "" ? "" : DateTime.Parse(q[4], CultureInfo.InvariantCulture).ToString("dd/MM/yyyy - HH:mm:ss");
            string link = Records(data, "option").Any(o => o[0] == stock[0]) && market != "index" ? "<p><a href=\"/borsa/derivati/opzioni/lista.html?isin=" + stock[2] + "&amp;lang=it\">Opzioni</a></p>" : "";
            // The main market's page has a first row above its high and low.
            string first = market == "main" ? "<tr><td>Prezzi del giorno</td><td></td></tr>" : "";
            return Layout(stock[3], "<h1>" + Encode(stock[3]) + "</h1>" + link +
                "<table><thead><tr><th>" + (market == "index" ? "Ultimo Valore" : "Ultimo Prezzo") + "</th><th>Var %</th><th>Ora</th></tr></thead><tbody><tr><td>" +
                Number(q[2]) + "</td><td>" + Number(q[3]) + "</td><td>" + time + "</td></tr></tbody></table>" +
                "<table><tbody>" + first + "<tr><td>Max Oggi</td><td>" + Number(q[5]) + "</td></tr><tr><td>Min Oggi</td><td>" + Number(q[6]) + "</td></tr></tbody></table>" +
                "<table><tbody><tr><td>Codice Di Negoziazione</td><td>" + stock[4] + "</td></tr><tr><td>Codice ISIN</td><td>" + stock[2] + "</td></tr></tbody></table>");
        }

        // option|symbol|expiry (yyyy-MM)|strike|Call or Put|isin|bid|ask|last|open interest|volume|change
        private static string ChainPage(List<string[]> data, string[] stock)
        {
            List<string[]> options = stock == null ? new List<string[]>() : Records(data, "option").Where(o => o[0] == stock[0]).ToList();
            if (options.Count == 0) return ErrorPage();
            Func<string, string, string[]> find = (expiry, key) => options.FirstOrDefault(o => o[1] + "|" + o[2] + "|" + o[3] == expiry + "|" + key) ?? new[] { "", "", "", "", "", "", "", "", "", "", "" };
            Func<string[], string, string> link = (o, text) => o[4] == "" ? "" : "<a href=\"/borsa/derivati/opzioni/scheda.html?isin=" + o[4] + "&amp;lang=it\">" + text + "</a>";
            StringBuilder rows = new StringBuilder();
            foreach (string expiry in options.Select(o => o[1]).Distinct().OrderBy(e => e))
            {
                DateTime month = DateTime.ParseExact(expiry, "yyyy-MM", CultureInfo.InvariantCulture);
                rows.Append("<tr><td colspan=\"10\">Scadenza " + it.DateTimeFormat.GetMonthName(month.Month) + " " + month.Year + "</td></tr>");
                foreach (string strike in options.Where(o => o[1] == expiry).Select(o => o[2]).Distinct().OrderBy(s => Double.Parse(s, CultureInfo.InvariantCulture)))
                {
                    string[] c = find(expiry, strike + "|Call"), p = find(expiry, strike + "|Put");
                    rows.Append("<tr><td></td><td>" + Number(c[5]) + "</td><td>" + Number(c[6]) + "</td><td>" + Number(c[7]) + "</td><td>" + link(c, "C " + Number(strike)) +
                        "</td><td>" + Number(strike) + "</td><td>" + link(p, "P " + Number(strike)) + "</td><td>" + Number(p[7]) + "</td><td>" + Number(p[5]) + "</td><td>" + Number(p[6]) + "</td></tr>");
                }
            }
            return Layout("Opzioni " + stock[3], "<table><thead><tr><th></th><th>Bid</th><th>Ask</th><th>Ultimo</th><th>Call</th><th>Strike</th><th>Put</th><th>Ultimo</th><th>Bid</th><th>Ask</th></tr></thead><tbody>" + rows + "</tbody></table>");
        }

        // The details are in the page's third table.
        private static string OptionPage(List<string[]> data, string isin)
        {
            string[] o = Records(data, "option").FirstOrDefault(r => r[4] == isin);
            if (o == null) return ErrorPage();
            string[] stock = Records(data, "stock").First(s => s[0] == o[0]);
            return Layout(o[3] + " " + stock[3], "<table><tr><td>Opzioni</td></tr></table><table><tr><td>" + Encode(stock[3]) + "</td><td>" + Number(o[7]) + "</td></tr></table><table>" +
                "<tr><td>Sottostante</td><td>" + stock[4] + "</td><td>Strike</td><td>" + Number(o[2]) + "</td></tr>" +
                "<tr><td>Tipo</td><td>" + o[3] + "</td><td>Lotto</td><td>" + Number(stock[5]) + "</td></tr>" +
                "<tr><td>Scadenza</td><td>" + o[1] + "</td><td>Open Interest</td><td>" + o[8] + "</td></tr>" +
                "<tr><td>Volume</td><td>" + o[9] + "</td><td></td><td></td></tr>" +
                "<tr><td>Ultimo</td><td>" + Number(o[7]) + "</td><td>Variazione</td><td>" + Number(o[10]) + "</td></tr></table>");
        }
    }
}
