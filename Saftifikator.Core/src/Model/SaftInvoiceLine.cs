using System;

namespace Saftifikator.Core.Model;

/// <summary>
/// One Delta Pro document line, as the SAF-T sold/purchased invoice carries it.
/// <see cref="Amount"/> is the net line amount after discount, and <see cref="UnitPrice"/>
/// the price the document filed.
/// </summary>
/// <param name="NraAccount">NraAccount element — the НАП account or a generic literal.</param>
/// <param name="ProductCode">ProductCode element (max 35) — the code of the goods or service.</param>
/// <param name="ProductDescription">ProductDescription element (max 255) — the name of the goods, or the service position/note.</param>
/// <param name="Quantity">Quantity element — document quantity.</param>
/// <param name="UnitPrice">UnitPrice element — the filed unit price.</param>
/// <param name="TaxPointDate">TaxPointDate element — the document date.</param>
/// <param name="Description">Description element (max 255) — the document's name.</param>
/// <param name="Amount">Net line amount (amount less VAT).</param>
/// <param name="IsDebit">Debit (invoice) vs credit (credit note).</param>
/// <param name="Tax">Tax element — the line's Taxes block (TaxInformation).</param>
public sealed record SaftInvoiceLine(
    string NraAccount,
    string ProductCode,
    string ProductDescription,
    decimal Quantity,
    decimal UnitPrice,
    DateTime TaxPointDate,
    string Description,
    decimal Amount,
    bool IsDebit,
    SaftTax Tax);
