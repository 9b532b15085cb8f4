/*
 * Checks a new Main's identity, feature list, modes, authentication answer and symbol
 * normalisation; xUnit builds a new class instance, and so a new server, for each test. The
 * assembly attribute runs every test in this assembly one at a time. The other classes need this
 * because they change the default web proxy, an environment variable and the shared data file.
 */
using System.Collections;
using OOServerLib.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in as the host creates it.
public class PluginTests
{
    private readonly OOServerBorsaItaliana.Main server = new OOServerBorsaItaliana.Main();

    [Fact]
    public void IdentityFeaturesAndModes()
    {
        Assert.Equal("PlugIn Server Italy (Borsa Italiana)", server.Name);
        Assert.Equal(new ArrayList { server.Name }, server.ServerList);
        Assert.Equal(new ArrayList { FeaturesT.FEATURE_HISTORICAL, FeaturesT.FEATURE_OPTION }, server.FeatureList);
        Assert.False(string.IsNullOrEmpty(server.Description + server.Author + server.Version));
        Assert.Equal(2, server.ModeList.Count);
        server.Mode = (string)server.ModeList[1];
        Assert.Equal(server.ModeList[1], server.Mode);
        // An unknown mode name is not kept: Mode falls back to the first entry.
        server.Mode = "no such mode";
        Assert.Equal(server.ModeList[0], server.Mode);
    }

    [Fact]
    public void AuthenticationIsRefusedWithThePlaceholderKey()
    {
        // This key is refused, and the answer is an empty string.
        Assert.Equal("", server.Authentication("1.0", "c2VjcmV0"));
    }

    [Fact]
    public void CorrectSymbolNormalisesAndMapsIndexAliases()
    {
        // Spaces are trimmed, letters upper-cased and the .MI suffix dropped.
        Assert.Equal("ENI", server.CorrectSymbol(" eni.mi "));
        // The S&P/MIB name and MIB.MI both map to ^FTSEMIB, while another caret symbol is only
        // upper-cased.
        Assert.Equal("^FTSEMIB", server.CorrectSymbol("s&p/mib"));
        Assert.Equal("^FTSEMIB", server.CorrectSymbol("MIB.MI"));
        Assert.Equal("^SPX", server.CorrectSymbol("^spx"));
    }
}
