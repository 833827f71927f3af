// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// Enumerations named by the project's code. No network calls are made anywhere in this library.

namespace Avalara.AvaTax.RestClient
{
    /// <summary>Which service environment the client was built for (informational only here).</summary>
    public enum AvaTaxEnvironment { Sandbox = 0, Production = 1 }

    /// <summary>Letter case of a resolved address. Values other than Upper are treated as Mixed.</summary>
    public enum TextCase { Upper = 0, Mixed = 1 }

    /// <summary>Order types are estimates (never stored); invoice types are recorded.</summary>
    public enum DocumentType { SalesOrder = 0, SalesInvoice = 1, ReturnOrder = 4, ReturnInvoice = 5, Any = -1 }

    public enum DocumentStatus { Temporary, Saved, Posted, Committed, Cancelled, Adjusted }

    public enum TaxOverrideType { None, TaxAmount, Exemption, TaxDate }

    public enum TaxDebugLevel { Normal, Diagnostic }

    public enum AdjustmentReason
    {
        NotAdjusted, SourcingIssue, ReconciledWithGeneralLedger, ExemptCertApplied, PriceAdjusted,
        ProductReturned, ProductExchanged, BadDebt, Other, Offline
    }

    public enum JurisdictionType { Country, State, County, City, Special }
}
