/*
 * Checks helpers that the three other plug-in assemblies each carry. Each plug-in's Parkinson
 * high-low volatility estimator gets the same two-day history and must give the same annualised
 * figure, and NaN for no days. The Borsa Italiana plug-in's XML escape and unescape pair is
 * checked on mixed entities, empty input and null.
 */
using System;
using System.Collections;
using OOServerLib.Global;
using Xunit;

// The helpers of the other three plug-ins.
public class HelperTests
{
    /// <summary>
    /// Builds History entries from alternating high and low values, so Days(110, 100, 100, 100)
    /// gives two days; the argument count is expected to be even.
    /// </summary>
    private static ArrayList Days(params double[] highLow)
    {
        ArrayList list = new ArrayList();
        for (int i = 0; i < highLow.Length; i += 2)
        {
            History h = new History();
            h.price.high = highLow[i];
            h.price.low = highLow[i + 1];
            list.Add(h);
        }
        return list;
    }

    [Fact]
    public void ParkinsonVolatilityIsAnnualisedOver252DaysInEachPlugin()
    {
        Func<ArrayList, double>[] estimators =
        {
            OOServerInteractiveBrokers.HistoryVolatility.HighLowParkinson,
            OOServerNSE.HistoryVolatility.HighLowParkinson,
            OOServerUS.HistoryVolatility.HighLowParkinson,
        };
        // ln(110/100)^2 and ln(100/100)^2 over two days: sqrt(252 * 0.009085 / (2 * 4 ln 2)) = 0.6425.
        foreach (Func<ArrayList, double> estimator in estimators)
        {
            Assert.Equal(0.6425, estimator(Days(110, 100, 100, 100)), 4);
            Assert.True(double.IsNaN(estimator(new ArrayList())));
        }
    }

    [Fact]
    public void EscapeXmlEscapesAmpersandFirstAndUnescapeDecodesItLast()
    {
        // The & of the input's &lt; becomes &amp;lt;, so & is replaced before < and > and the
        // entities they produce are not escaped again; the leading and trailing spaces are
        // trimmed.
        Assert.Equal("a &amp;lt; b &lt;c&gt; &quot;d&quot; &apos;e&apos;", OOServerNSE.Global.EscapeXml(" a &lt; b <c> \"d\" 'e' "));
        // &amp;lt; comes back as &lt; and not <, so &amp; is decoded after the other entities;
        // each &nbsp; becomes one plain space.
        Assert.Equal("&lt; <x> \"'  &", OOServerNSE.Global.UnescapeXml("&amp;lt; &lt;x&gt; &quot;&apos;&nbsp;&nbsp;&amp;"));
        Assert.Equal("", OOServerNSE.Global.EscapeXml(""));
        // Null input is not checked first, so the call throws.
        Assert.Throws<NullReferenceException>(() => OOServerNSE.Global.EscapeXml(null));
    }
}
