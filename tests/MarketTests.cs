/*
 * Runs the Borsa Italiana plug-in's Main end to end against a local HTTP site that serves
 * pipe-separated records from a temp file. The plug-in reaches it because the process-wide default
 * web proxy points at it. SiteFixture writes the data, points XDG_CONFIG_HOME at a fresh folder
 * for the ISIN cache and starts the site once for the class. Tests that rewrite the data file or
 * swap the proxy or config folder put them back in finally blocks, because every test shares these
 * globals. A quote must be fetched before GetOptionsChain for the same symbol, since the chain is
 * null until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OOServerLib.Global;
using OOServerLib.Interface;
using Xunit;

// The stand-in site on a loopback port with the tests' own data, reached through the proxy
// setting; the ISIN cache goes to a scratch folder.
public class SiteFixture
{
    /// <summary>
    /// Records by kind: stock lines carry market, ISIN, name, short code and contract size. Quote
    /// lines carry page, last, percent change, timestamp, high and low. Option lines carry month,
    /// strike, type, ISIN, bid, ask, last, open interest, volume and change. History lines carry
    /// date, open, high, low, close, volume and one more price.
    /// </summary>
    public const string Data =
        "stock|ENI|MI|IT0003132476|Eni S.p.A.|ENI|1000\n" +
        "stock|ISP|MI|IT0000072618|Intesa Sanpaolo|ISP|1000\n" +
        "stock|^FTSEMIB|MI|IT0003465736|FTSE MIB|FTSEMIB|2.5\n" +
        "quote|ENI|main|10.25|2.5|2026-12-11 17:35:00|10.40|10.01\n" +
        "quote|ISP|evening|4|-2|2026-12-11 20:45:00|4.1|3.9\n" +
        "quote|^FTSEMIB|index|30000|0|2026-12-11 17:50:00|30100|29900\n" +
        "option|ENI|2027-01|10|Call|IT01|0.5|0.6|0.55|300|20|0.05\n" +
        "option|ENI|2027-01|10|Put|IT02|0.2|0.3|0.25|150|10|-0.01\n" +
        "option|ENI|2027-03|11|Call|IT03|0.1|0.2||40|5|0.02\n" +
        "option|ENI|2027-03|11|Put|IT04||||7|1|0\n" +
        "option|^FTSEMIB|2027-01|30000|Call|IT05|500|520|510|60|6|1\n" +
        "stock|ENIX|MI|IT0000000001|Eni Rete (Gas)|ENIX|1\n" +
        "stock|EN3|DE|DE0000000001|Eni S.p.A.|EN3|1\n" +
        "stock|E||US0000000001|Eni S.p.A. ADR|E|1\n" +
        "history|ENI|2026-12-07|10.0|10.3|9.9|10.2|1000|10.2\n" +
        "history|ENI|2026-12-08|10.2|10.5|10.1|10.4|1100|10.4\n" +
        "history|ENI|2026-12-09|null|null|null|null|0|null\n" +
        "history|ENI|2026-12-10|10.4|10.6|10.3|10.5|1200|10.5\n" +
        "history|ENI|2026-12-11|10.5|10.7|10.4|10.6|1300|10.6\n";

    /// <summary>
    /// A file rather than a constant lets tests rewrite the data mid-run; the GUID-named config
    /// folder makes each run start with no cached ISINs.
    /// </summary>
    public readonly string DataFile = Path.GetTempFileName();
    public readonly string ConfigHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public SiteFixture()
    {
        File.WriteAllText(DataFile, Data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // Binding port 0 lets the OS choose a free loopback port, which is released and then
        // handed to the site.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        MarketSite.Program.Start(port, DataFile);
        // Every WebRequest without its own proxy now goes to the site, so the plug-in's usual URLs
        // are answered locally.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
    }
}

/// <summary>
/// Gives the plug-in a BackgroundWorker with progress reporting on, so the long-chain test can
/// record the percentages it reports.
/// </summary>
public class Host : IServerHost
{
    public BackgroundWorker BackgroundWorker { get; } = new BackgroundWorker { WorkerReportsProgress = true };
}

// Quotes, option chains, history and lookup from the stand-in site, through new Main() as the host uses it.
public class MarketTests : IClassFixture<SiteFixture>
{
    private readonly SiteFixture site;

    public MarketTests(SiteFixture site)
    {
        this.site = site;
    }

    /// <summary>
    /// Single throws if the symbol is missing or repeated, so each lookup also checks that the
    /// option appears once.
    /// </summary>
    private static Option Find(ArrayList chain, string symbol)
    {
        return chain.Cast<Option>().Single(o => o.symbol == symbol);
    }

    [Fact]
    public void QuoteOfStockEveningMarketIndexAndIsinInput()
    {
        OOServerBorsaItaliana.Main server = new OOServerBorsaItaliana.Main();
        // Lower-case input with the .MI suffix is accepted. Open and change are derived from last
        // and the 2.5 percent change: 10.25 / 1.025 = 10.0 and 10.25 - 10.0 = 0.25.
        Quote q = server.GetQuote("eni.mi");
        Assert.Equal("ENI", q.stock);
        Assert.Equal("Eni S.p.A.", q.name);
        Assert.Equal(10.25, q.price.last);
        Assert.Equal(10.0, q.price.open, 10);
        Assert.Equal(0.25, q.price.change, 10);
        Assert.Equal(10.40, q.price.high);
        Assert.Equal(10.01, q.price.low);
        Assert.Equal(new DateTime(2026, 12, 11, 17, 35, 0), q.update_timestamp);

        // The main market's page has no last price: the evening market's page is read.
        q = server.GetQuote("ISP");
        Assert.Equal(new[] { 4.0, 4.1, 3.9 }, new[] { q.price.last, q.price.high, q.price.low });

        // MIB is an alias of ^FTSEMIB, whose index page gives last, high and low.
        q = server.GetQuote("MIB");
        Assert.Equal(new[] { 30000.0, 30100, 29900 }, new[] { q.price.last, q.price.high, q.price.low });
        Assert.Equal("FTSE MIB", q.name);

        // A leading # marks the input as an ISIN, which is resolved to the stock's symbol.
        Assert.Equal("ISP", server.GetQuote("#IT0000072618").stock);
        Assert.Null(server.GetQuote("NOPE"));
    }

    [Fact]
    public void IsinIsReadBackFromTheCacheFileByALaterInstance()
    {
        // This first lookup writes ENI's ISIN to the cache under ConfigHome.
        Assert.NotNull(new OOServerBorsaItaliana.Main().GetQuote("ENI"));
        // With ENI moved to another market, a fresh lookup fails, so only a cached ISIN can still
        // find the stock.
        File.WriteAllText(site.DataFile, SiteFixture.Data.Replace("stock|ENI|MI|", "stock|ENI|XX|"));
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", site.ConfigHome + "-empty");
            // An empty config folder means no cache, so no quote.
            Assert.Null(new OOServerBorsaItaliana.Main().GetQuote("ENI"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", site.ConfigHome);
            // Back on the first folder, a new instance reads the ISIN the first one stored and
            // gets the quote.
            Assert.Equal(10.25, new OOServerBorsaItaliana.Main().GetQuote("ENI").price.last);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", site.ConfigHome);
            File.WriteAllText(site.DataFile, SiteFixture.Data);
        }
    }

    [Fact]
    public void ShortChainHasSeriesExpiriesAndTheFirstOptionsContractSize()
    {
        OOServerBorsaItaliana.Main server = new OOServerBorsaItaliana.Main();
        // No quote has been fetched yet, so the chain is null.
        Assert.Null(server.GetOptionsChain("ENI"));
        server.GetQuote("ENI");
        ArrayList chain = server.GetOptionsChain("ENI");
        // The put of strike 11 has no price at all and is left out.
        Assert.Equal(new[] { ".IT01", ".IT02", ".IT03" }, chain.Cast<Option>().Select(o => o.symbol));
        Option call = Find(chain, ".IT01"), put = Find(chain, ".IT02"), later = Find(chain, ".IT03");
        // An expiry month becomes the Saturday after its third Friday, as both expiries here show.
        Assert.Equal(new object[] { "Call", 10.0, new DateTime(2027, 1, 16), 0.5, 0.6, 0.55 }, new object[] { call.type, call.strike, call.expiration, call.price.bid, call.price.ask, call.price.last });
        Assert.Equal(new object[] { "Put", 10.0, 0.2, 0.3, 0.25 }, new object[] { put.type, put.strike, put.price.bid, put.price.ask, put.price.last });
        Assert.Equal(new DateTime(2027, 3, 20), later.expiration);
        // An empty last price is read as NaN; bid and ask still keep the option in the chain.
        Assert.True(double.IsNaN(later.price.last));
        // The default mode reads no detail pages, so open interest and volume stay zero. The
        // contract size comes from the stock line's 1000.
        Assert.All(chain.Cast<Option>(), o => Assert.Equal(new object[] { 1000.0, 0, 0.0 }, new object[] { o.stocks_per_contract, o.open_int, o.volume.total }));

        // The index has no "Opzioni" link: its chain comes from the fallback page.
        server.GetQuote("^FTSEMIB");
        // The index's contract size is the 2.5 of its stock line.
        Assert.Equal(2.5, ((Option)server.GetOptionsChain("^FTSEMIB")[0]).stocks_per_contract);
    }

    [Fact]
    public void LongChainReadsEachOptionsOwnDetailsAndReportsProgress()
    {
        OOServerBorsaItaliana.Main server = new OOServerBorsaItaliana.Main();
        Host host = new Host();
        List<int> progress = new List<int>();
        // The handler can run off the test thread, so the list is locked.
        host.BackgroundWorker.ProgressChanged += (sender, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
        server.Host = host;
        // The second mode reads each option's detail page for open interest, volume and change.
        server.Mode = (string)server.ModeList[1];
        server.GetQuote("ENI");
        ArrayList chain = server.GetOptionsChain("ENI");
        Assert.Equal(new[] { 300, 150, 40 }, new[] { ".IT01", ".IT02", ".IT03" }.Select(s => Find(chain, s).open_int));
        Assert.Equal(new[] { 20.0, 10.0, 5.0 }, new[] { ".IT01", ".IT02", ".IT03" }.Select(s => Find(chain, s).volume.total));
        Assert.Equal(-0.01, Find(chain, ".IT02").price.change);
        // With three options, progress is the integer share done: 100/3 = 33, 200/3 = 66, then
        // 100, and a final 0 after the chain is complete.
        Assert.Equal(new[] { 33, 66, 100, 0 }, progress);

        // The site fails on the detail page of IT06, whose change it cannot render: that option
        // keeps no details, and the others still get theirs.
        File.WriteAllText(site.DataFile, SiteFixture.Data + "option|ENI|2027-03|12|Call|IT06|0.1|0.2|0.15|9|9|broken\n");
        try
        {
            chain = server.GetOptionsChain("ENI");
            // IT06 stays in the chain with open interest 0, so a failed detail page neither drops
            // the option nor stops the loop.
            Assert.Equal(new[] { 300, 0 }, new[] { ".IT01", ".IT06" }.Select(s => Find(chain, s).open_int));
        }
        finally
        {
            File.WriteAllText(site.DataFile, SiteFixture.Data);
        }
    }

    [Fact]
    public void HistoryKeepsTheRangeAndTakesEachOpenFromTheFollowingClose()
    {
        // Both ends of the range are inclusive, and days outside it are not returned.
        ArrayList list = new OOServerBorsaItaliana.Main().GetHistoricalData("ENI", new DateTime(2026, 12, 8), new DateTime(2026, 12, 10));
        // Newest first; the line of the 9th doesn't parse and is dropped.
        Assert.Equal(new[] { new DateTime(2026, 12, 10), new DateTime(2026, 12, 8) }, list.Cast<History>().Select(h => h.date));
        History last = (History)list[0], first = (History)list[1];
        // The newest day keeps its own high, low, close and volume; its open of 10.4 equals the
        // close of the next day in the list.
        Assert.Equal(new[] { 10.4, 10.6, 10.3, 10.5, 1200 }, new[] { last.price.open, last.price.high, last.price.low, last.price.close, last.volume.total });
        // The oldest day has no later entry, and its open is 10.4, its own close, instead of the
        // 10.2 listed.
        Assert.Equal(new[] { 10.4, 10.4 }, new[] { first.price.open, first.price.close });

        // No site answers through a proxy port that nothing listens on: the download fails.
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // Nothing listens on loopback port 1, so the connection is refused.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
        try
        {
            // A failed download yields null instead of an empty list.
            Assert.Null(new OOServerBorsaItaliana.Main().GetHistoricalData("ENI", new DateTime(2026, 12, 8), new DateTime(2026, 12, 10)));
        }
        finally
        {
            WebRequest.DefaultWebProxy = proxy;
        }
    }

    [Fact]
    public void LookupListsMilanMatchesOnly()
    {
        // Only MI listings that match are given, as "name (symbol)", so the DE and US lines are
        // left out; parentheses inside a name become square brackets.
        Assert.Equal(new ArrayList { "Eni S.p.A. (ENI)", "Eni Rete [Gas] (ENIX)" }, new OOServerBorsaItaliana.Main().GetStockSymbolLookup("ENI.MI"));
    }
}
