namespace Saftifikator.Core.Model;

/// <summary>
/// The monthly SAF-T file as MonthlyBuilder assembles it, with what the checks found on the way.
/// </summary>
public sealed class SaftMonthly
{
    public required SaftHeader Header { get; init; }
    /// <summary>What the user still has to fill in or look at.</summary>
    public List<string> Issues { get; } = [];
    public List<SaftAccount> Accounts { get; } = [];
    public List<SaftPartner> Customers { get; } = [];
    public List<SaftPartner> Suppliers { get; } = [];
    public List<PartnerReview> PartnerReviews { get; } = [];
    public List<SaftTransaction> Transactions { get; } = [];
    public List<SaftTaxEntry> TaxTable { get; } = [];
    /// <summary>Unit of measure: code and description.</summary>
    public List<(string Code, string Description)> Uom { get; } = [];
    public List<SaftProduct> Products { get; } = [];
    public List<SaftInvoice> SalesInvoices { get; } = [];
    public List<SaftInvoice> PurchaseInvoices { get; } = [];
    public List<SaftPayment> Payments { get; } = [];
    /// <summary>Every difference against Делта Про, for the Excel export.</summary>
    public List<Difference> Differences { get; } = [];
}
