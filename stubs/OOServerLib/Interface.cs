// Stand-in for the host program's plug-in library (OOServerLib), which no registry serves: the
// interfaces a plug-in implements and receives, with only the members the plug-ins use.
using System.Collections;
using System.ComponentModel;
using OOServerLib.Global;

namespace OOServerLib.Interface
{
    public enum FeaturesT { FEATURE_HISTORICAL, FEATURE_OPTION }

    // What the host hands a plug-in: the worker that receives its progress.
    public interface IServerHost
    {
        BackgroundWorker BackgroundWorker { get; }
    }

    // What the host calls on a plug-in.
    public interface IServer
    {
        void Initialize(string config);
        void Dispose();
        ArrayList FeatureList { get; }
        ArrayList ServerList { get; }
        ArrayList ModeList { get; }
        int DisplayAccuracy { get; }
        string Author { get; }
        string Description { get; }
        string Name { get; }
        string Version { get; }
        string Authentication(string oo_version, string phrase);
        string Username { set; }
        string Password { set; }
        string Configuration { get; }
        string Server { get; set; }
        string Mode { get; set; }
        IServerHost Host { get; set; }
        bool Connect { get; set; }
        bool LogEnable { get; set; }
        string DebugLog { get; }
        void ShowConfigForm(object form);
        string DefaultSymbol { get; }
        string CorrectSymbol(string ticker);
        Quote GetQuote(string ticker);
        ArrayList GetOptionsChain(string ticker);
        ArrayList GetHistoricalData(string ticker, System.DateTime start, System.DateTime end);
        ArrayList GetStockSymbolLookup(string name);
        double GetAnnualInterestRate(double duration);
        double GetHistoricalVolatility(string ticker, double duration);
        string GetParameter(string name);
        void SetParameter(string name, string value);
        ArrayList GetParameterList(string name);
        void SetParameterList(string name, ArrayList value);
    }
}
