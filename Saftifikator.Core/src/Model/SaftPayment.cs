using System;
using System.Collections.Generic;

namespace Saftifikator.Core.Model;

/// <summary>
/// One filed bank/cash statement row: a 5.4 Payments.Payment element, with its
/// PaymentLines (the customer / supplier / VAT-period sub-accounts a SAF-T file
/// carries). <see cref="Lines"/> may be empty.
/// </summary>
public sealed class SaftPayment
{
    /// <summary>Document / transaction reference (17 symbols with its prefix).</summary>
    public required string RefNo { get; init; }
    /// <summary>Business bank TransactionID reference (3 symbols).</summary>
    public required string TransactionId { get; init; }
    /// <summary>Payment (statement) date.</summary>
    public required DateTime Date { get; init; }
    /// <summary>Payment method code — <c>BT</c> or <c>CA</c>.</summary>
    public required string Method { get; init; }
    /// <summary>Payment mechanism code — <c>NU</c>, <c>PR</c>, <c>MR</c>, <c>Hz</c> or <c>OV</c>.</summary>
    public required string Mechanism { get; init; }
    /// <summary>Statement description.</summary>
    public required string Description { get; init; }
    /// <summary>The PaymentLines of this statement; may be empty.</summary>
    public List<SaftPaymentLine> Lines { get; } = new();
}

/// <summary>One sub-account line of a filed bank/cash statement (a 5.4 PaymentLine).</summary>
public sealed record SaftPaymentLine(
    /// <summary>Where from (payment) / where to (receipt) NRA account code.</summary>
    string NraAccount,
    /// <summary>SourceDocumentID, 200 symbols.</summary>
    string SourceDocumentId,
    /// <summary>DIM 302 customer code, 12 symbols; null when not a customer line.</summary>
    string? CustomerId,
    /// <summary>DIM 301 supplier code, 12 symbols; null when not a supplier line.</summary>
    string? SupplierId,
    /// <summary>Line description.</summary>
    string Description,
    /// <summary><c>true</c> on the debit side, <c>false</c> on the credit side.</summary>
    bool IsDebit,
    /// <summary>Line amount.</summary>
    decimal Amount);
