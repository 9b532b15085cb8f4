// Stand-in for the host program's plug-in library (OOServerLib): the records a plug-in fills in,
// with only the fields the plug-ins read and write.
using System;

namespace OOServerLib.Global
{
    public class Price
    {
        public double last, change, open, low, high, bid, ask, close, close_adj;
    }

    public class Volume
    {
        public double total;
    }

    public class Quote
    {
        public string stock, name;
        public DateTime update_timestamp;
        public Price price = new Price();
        public Volume volume = new Volume();
    }

    public class Option
    {
        public string stock, symbol, type;
        public DateTime expiration, update_timestamp;
        public double strike, stocks_per_contract;
        public int open_int;
        public Price price = new Price();
        public Volume volume = new Volume();
    }

    public class History
    {
        public string stock;
        public DateTime date;
        public Price price = new Price();
        public Volume volume = new Volume();
    }
}
