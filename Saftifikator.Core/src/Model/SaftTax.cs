namespace Saftifikator.Core.Model;

/// <summary>One entry in the TaxInformation master data table.</summary>
public sealed record SaftTaxEntry(
    string TaxType,
    string TypeDescription,
    string TaxCode,
    string CodeDescription,
    decimal? Percentage,
    decimal? BaseRate
);

/// <summary>One entry in the Product master data table.</summary>
public sealed record SaftProduct(
    string Code,
    string Description,
    string CommodityCode,
    string UomBase,
    string UomStandard,
    string GoodsServices
);
