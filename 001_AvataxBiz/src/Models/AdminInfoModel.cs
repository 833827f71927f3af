
/*
 * Holds SAP company administration values as settable properties: the default warehouse, the
 * branch flag, the separator, the local and system currencies and the decimal accuracies for
 * totals, quantities, prices, rates, percentages and measures.
 */
namespace Avatax.Biz.Models
{
    /// <summary>The SAP company administration data the calculations need.</summary>
    public class AdminInfoModel
    {
        public string DefaultWarehouse { get; set; }
        public bool MltpBrnchs { get; set; }
        public string ThousandsSeparator { get; set; }
        public string MainCurrency { get; set; }
        public string SystemCurrency { get; set; }
        public int TotalsAccuracy { get; set; }
        public int AccuracyofQuantities { get; set; }
        public int PriceAccuracy { get; set; }
        public int RateAccuracy { get; set; }
        public int PercentageAccuracy { get; set; }
        public int MeasuringAccuracy { get; set; }
    }
}
