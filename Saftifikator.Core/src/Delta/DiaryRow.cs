/*
 * Immutable diary entry holding document type, number and date, company, base and VAT amounts.
 */
using System;

namespace Saftifikator.Core.Delta;

public sealed record DiaryRow(
    int AccountingID,
    string DocType,
    string DocNumber,
    DateTime DocDate,
    string CompanyVat,
    string CompanyName,
    decimal Base,
    decimal Vat);
