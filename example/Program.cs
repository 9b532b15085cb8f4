// The start: a short program that does the host program's part. It loads the Borsa Italiana
// plug-in, hands it a host whose BackgroundWorker prints progress, and runs one command:
//   quote TICKER | chain TICKER [long] | history TICKER FROM TO | lookup NAME
using System;
using System.Collections;
using System.ComponentModel;
using OOServerLib.Global;
using OOServerLib.Interface;

namespace Example
{
    /// <summary>
    /// Host is the whole of the host's side that the plug-in sees: it gets this object through its
    /// Host property and reaches only the BackgroundWorker.
    /// </summary>
    public class Host : IServerHost
    {
        /// <summary>
        /// WorkerReportsProgress must be true, or ReportProgress on this worker throws
        /// InvalidOperationException instead of raising ProgressChanged.
        /// </summary>
        public BackgroundWorker BackgroundWorker { get; } = new BackgroundWorker { WorkerReportsProgress = true };
    }

    public static class Program
    {
        /// <summary>
        /// WinForms controls such as WebBrowser need a single-threaded apartment, so the main
        /// thread is marked STA.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            OOServerBorsaItaliana.Main server = new OOServerBorsaItaliana.Main();
            Host host = new Host();
            // The handler is attached before any request runs, so progress from the first call is
            // already printed.
            host.BackgroundWorker.ProgressChanged += (sender, e) => Console.WriteLine("progress: " + e.ProgressPercentage + "%");
            server.Host = host;
            Console.WriteLine(server.Name + " " + server.Version);
            Console.WriteLine("modes: " + String.Join(" | ", server.ModeList.ToArray()));
            // The result is printed between quotes so that an empty string still shows.
            Console.WriteLine("authentication: \"" + server.Authentication("1.0", "") + "\"");
            // With fewer than two arguments only the name, version, modes and authentication are
            // printed; an unknown command also prints nothing more.
            if (args.Length < 2) return;
            switch (args[0])
            {
                case "quote":
                    Print(server.GetQuote(args[1]));
                    break;
                case "chain":
                    // "long" selects the second entry of ModeList, and it must be set before
                    // GetOptionsChain runs; a plug-in with fewer than two modes makes this index
                    // throw ArgumentOutOfRangeException.
                    if (args.Length > 2 && args[2] == "long") server.Mode = (string)server.ModeList[1];
                    Print(server.GetQuote(args[1]));
                    Print(server.GetOptionsChain(args[1]));
                    break;
                case "history":
                    // DateTime.Parse reads the dates in the current culture; a missing TO argument
                    // makes args[3] throw IndexOutOfRangeException.
                    Print(server.GetHistoricalData(args[1], DateTime.Parse(args[2]), DateTime.Parse(args[3])));
                    break;
                case "lookup":
                    Print(server.GetStockSymbolLookup(args[1]));
                    break;
            }
        }

        /// <summary>
        /// Print recurses into lists, so an ArrayList of quotes, options or histories prints one
        /// line per item; strings are excluded because a string is itself an IEnumerable of chars.
        /// </summary>
        private static void Print(object item)
        {
            if (item is IEnumerable list && !(item is string))
            {
                foreach (object o in list) Print(o);
            }
            else if (item is Quote q)
            {
                // "0.####" shows at most four decimals, so a change of 1.234567 prints as 1.2346
                // and 2.5 as 2.5.
                Console.WriteLine("{0} {1}: last {2} change {3:0.####} open {4:0.####} high {5} low {6} at {7:yyyy-MM-dd HH:mm:ss}", q.stock, q.name, q.price.last, q.price.change, q.price.open, q.price.high, q.price.low, q.update_timestamp);
            }
            else if (item is Option o)
            {
                Console.WriteLine("{0} {1} {2} {3:yyyy-MM-dd} {4}: bid {5} ask {6} last {7} open int {8} volume {9} change {10} size {11}", o.symbol, o.stock, o.type, o.expiration, o.strike, o.price.bid, o.price.ask, o.price.last, o.open_int, o.volume.total, o.price.change, o.stocks_per_contract);
            }
            else if (item is History h)
            {
                Console.WriteLine("{0:yyyy-MM-dd} open {1} high {2} low {3} close {4} volume {5}", h.date, h.price.open, h.price.high, h.price.low, h.price.close, h.volume.total);
            }
            else
            {
                // A null result, such as a quote that was not found, prints "(none)"; any other
                // object prints through its ToString.
                Console.WriteLine(item ?? "(none)");
            }
        }
    }
}
