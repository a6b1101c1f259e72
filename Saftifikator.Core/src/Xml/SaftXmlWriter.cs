/*
 * Serialises a monthly SAF-T audit model into a namespaced XML file by streaming elements through
 * one XmlWriter held in a field. Write opens the file and writer, then calls the header,
 * master-file, ledger and source-document sections in that order, and each section builds on the
 * shared E, Start/End, Amount, Tax, Address and DebitCredit helpers. Every element is written
 * under the same "nsSAFT" prefix and namespace. Empty collections get a single placeholder record
 * built from fixed values, so each section still writes at least one entry. All numbers and dates
 * are formatted with the invariant culture.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using Saftifikator.Core.Model;

namespace Saftifikator.Core.Xml;

/// <summary>
/// Writes the SAF-T BG monthly XML (version 1.0.3) from a domain model:
///   AuditFile { Header, MasterFiles, GeneralLedgerEntries, SourceDocuments }
///   Header { AuditFileVersion, AuditFileCountry, AuditFileRegion?, AuditFileDateCreated,
///     SoftwareCompanyName, SoftwareID, SoftwareVersion,
///     Company { RegistrationNumber, Name, Address{StreetName?,City,PostalCode,Country},
///               Contact{ContactPerson{FirstName,LastName},Telephone,Email},
///               TaxRegistration{TaxRegistrationNumber,TaxType,TaxAuthority}?,
///               BankAccount{IBANNumber}* },
///     Ownership{IsPartOfGroup,BeneficialOwnerNameCyrillicBG*,BeneficialOwnerEGN*,
///               UltimateOwnerNameCyrillicBG,UltimateOwnerUICBG,
///               UltimateOwnerNameCyrillicForeign,UltimateOwnerNameLatinForeign,
///               CountryForeign},
///     DefaultCurrencyCode,
///     SelectionCriteria{TaxReportingJurisdiction,PeriodStart,PeriodStartYear,
///                       PeriodEnd,PeriodEndYear},
///     HeaderComment, TaxAccountingBasis }
/// Reference values such as IsPartOfGroup Y/N are NOT inferred —
/// they come from the source header (see SaftHeader).
/// </summary>
public sealed class SaftXmlWriter
{
    /// <summary>
    /// Invariant culture keeps decimal points and dates the same on any machine; "12.3" never
    /// becomes "12,3".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Ns = "mf:nra:dgti:dxxxx:declaration:v1";
    /// <summary>
    /// Shared writer set only inside Write; every helper writes through it, so the helpers work
    /// only while a Write call is running, and one instance can serve one Write at a time.
    /// </summary>
    private XmlWriter _w = null!;

    /// <summary>
    /// File.Create replaces any existing file at path, so a failure part-way leaves a truncated
    /// document behind.
    /// </summary>
    public void Write(SaftMonthly f, string path)
    {
        // UTF-8 without a byte-order mark and "\n" newlines give the same bytes on every platform.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false), // no BOM
            NewLineChars = "\n",
        };
        using var fs = File.Create(path);
        // The XmlWriter is disposed at the end of this block, which flushes its buffer into fs; fs
        // itself is disposed later, at the end of the method.
        using (_w = XmlWriter.Create(fs, settings))
        {
            // The root element opens here and stays open until all four sections are written;
            // section order must match the schema sequence.
            _w.WriteStartDocument();
            _w.WriteStartElement("nsSAFT", "AuditFile", Ns);
            WriteHeader(f.Header);
            WriteMasterFiles(f);
            WriteGeneralLedger(f);
            WriteSourceDocuments(f);
            _w.WriteEndElement();
            _w.WriteEndDocument();
        }
    }

    // ---------------- element helpers ----------------

    /// <summary>Writes an element with text content, skipping null values.</summary>
    private void E(string name, string? value, int? maxLen = null)
    {
        // Null means "omit the element entirely"; an empty or whitespace string still writes an
        // element, with empty content after trimming.
        if (value is null) return;
        var v = value.Trim();
        // Truncation counts UTF-16 characters after trimming, e.g. a 40-character name with maxLen
        // 35 keeps only its first 35 characters.
        if (maxLen.HasValue && v.Length > maxLen.Value) v = v[..maxLen.Value];
        _w.WriteStartElement("nsSAFT", name, Ns);
        _w.WriteString(v);
        _w.WriteEndElement();
    }

    /// <summary>
    /// Always two decimals, e.g. 12.3m is written as "12.30" and -5m as "-5.00".
    /// </summary>
    private void E(string name, decimal value) => E(name, value.ToString("0.00", Inv));
    private void E(string name, int value) => E(name, value.ToString(Inv));
    private void E(string name, DateTime value) => E(name, value.ToString("yyyy-MM-dd", Inv));

    private void Start(string name) => _w.WriteStartElement("nsSAFT", name, Ns);
    private void End() => _w.WriteEndElement();

    /// <summary>
    /// Substitutes "-" for null, empty or blank input so that elements the schema requires are
    /// never empty; non-blank input is returned unchanged and trimmed later by E.
    /// </summary>
    private static string Req(string? s, string fallback = "-")
        => string.IsNullOrWhiteSpace(s) ? fallback : s;

    private void Amount(string name, SaftAmount a)
    {
        Start(name);
        E("Amount", a.Amount);
        E("CurrencyCode", a.CurrencyCode);
        // When no foreign-currency amount is given, CurrencyAmount repeats Amount, so a plain
        // amount of 100 gives Amount and CurrencyAmount both "100.00". CurrencyCode is omitted if
        // null.
        E("CurrencyAmount", a.CurrencyAmount ?? a.Amount);
        // Four decimals, e.g. a rate of 1.95583 is written as "1.9558".
        if (a.ExchangeRate.HasValue) E("ExchangeRate", a.ExchangeRate.Value.ToString("0.0000", Inv));
        End();
    }

    private void Tax(string name, SaftTax t)
    {
        Start(name);
        E("TaxType", t.TaxType);
        E("TaxCode", t.TaxCode);
        // "0.##" drops trailing zeros: 20m gives "20" and 9.5m gives "9.5". TaxAmount below is
        // always written, even when percentage and base are absent.
        if (t.Percentage.HasValue) E("TaxPercentage", t.Percentage.Value.ToString("0.##", Inv));
        if (t.TaxBase.HasValue) E("TaxBase", t.TaxBase.Value.ToString("0.00", Inv));
        Amount("TaxAmount", t.TaxAmount);
        End();
    }

    private void Address(string name, SaftAddress a)
    {
        Start(name);
        // Blank street and postal code are omitted, while City falls back to "-". Any country
        // value that is not exactly two characters becomes "BG", e.g. "BGR" yields "BG".
        E("StreetName", string.IsNullOrWhiteSpace(a.Street) ? null : a.Street, 70);
        E("City", Req(a.City), 35);
        E("PostalCode", string.IsNullOrWhiteSpace(a.PostalCode) ? null : a.PostalCode, 18);
        E("Country", a.Country.Length == 2 ? a.Country : "BG");
        End();
    }

    private void DebitCredit(string debitName, string creditName, decimal balance)
    {
        // Zero counts as a debit, so a 0 balance gives a debit element of "0.00". A balance of
        // -150.5 gives the credit element with "150.50".
        if (balance >= 0) E(debitName, balance);
        else E(creditName, -balance);
    }

    // ---------------- Header ----------------

    private void WriteHeader(SaftHeader h)
    {
        // Children are written in the fixed schema order; the version, country, tax type,
        // authority, currency and comment values below are constants, not taken from the header
        // model.
        Start("Header");
        E("AuditFileVersion", "1.0.3");
        E("AuditFileCountry", "BG");
        if (!string.IsNullOrWhiteSpace(h.Region))
            E("AuditFileRegion", h.Region);
        E("AuditFileDateCreated", h.Created);
        E("SoftwareCompanyName", h.SoftwareCompany, 70);
        E("SoftwareID", h.SoftwareId, 256);
        E("SoftwareVersion", h.SoftwareVersion, 18);

        Start("Company");
        E("RegistrationNumber", h.Eik);
        E("Name", h.CompanyName, 70);
        Address("Address", h.Address);
        Start("Contact");
        Start("ContactPerson");
        E("FirstName", Req(h.ContactFirstName), 35);
        E("LastName", Req(h.ContactLastName), 70);
        End();
        E("Telephone", Req(h.Telephone), 18);
        E("Email", Req(h.Email), 70);
        End();
        // TaxRegistration appears only for companies with a VAT number; without it the element is
        // omitted.
        if (!string.IsNullOrWhiteSpace(h.VatNumber))
        {
            Start("TaxRegistration");
            E("TaxRegistrationNumber", h.VatNumber);
            E("TaxType", "100010");
            E("TaxAuthority", "NRA");
            End();
        }
        // With no IBANs, DefaultIfEmpty produces one BankAccount holding "-", so the Company
        // element always has at least one.
        foreach (var iban in h.Ibans.DefaultIfEmpty("-"))
        {
            Start("BankAccount");
            // Spaces are removed before the 35-character cut, so a spaced IBAN is measured in its
            // compact form.
            E("IBANNumber", iban.Replace(" ", ""), 35);
            End();
        }
        End(); // Company

        Start("Ownership");
        // Beneficial-owner names and EGNs repeat once per list item; the single-valued
        // ultimate-owner fields below are skipped when null.
        E("IsPartOfGroup", h.IsPartOfGroup);
        foreach (var n in h.BeneficialOwnerNamesCyrillic) E("BeneficialOwnerNameCyrillicBG", n, 70);
        foreach (var e in h.BeneficialOwnerEgns) E("BeneficialOwnerEGN", e, 35);
        E("UltimateOwnerNameCyrillicBG", h.UltimateOwnerNameCyrillicBG, 70);
        E("UltimateOwnerUICBG", h.UltimateOwnerUicBG, 35);
        E("UltimateOwnerNameCyrillicForeign", h.UltimateOwnerNameCyrillicForeign, 70);
        E("UltimateOwnerNameLatinForeign", h.UltimateOwnerNameLatinForeign, 70);
        // Any ultimate-owner country that is not a two-character code is written as "00",
        // including an empty string.
        E("CountryForeign", h.UltimateOwnerCountry.Length == 2 ? h.UltimateOwnerCountry : "00");
        End();

        E("DefaultCurrencyCode", "EUR");

        Start("SelectionCriteria");
        E("TaxReportingJurisdiction", "NRA");
        // Month and Year fill both start and end, so the selection always covers exactly one
        // month.
        E("PeriodStart", h.Month);
        E("PeriodStartYear", h.Year);
        E("PeriodEnd", h.Month);
        E("PeriodEndYear", h.Year);
        End();

        E("HeaderComment", "M");
        E("TaxAccountingBasis", "A");
        End();
    }

    // ---------------- MasterFiles ----------------

    private void WriteMasterFiles(SaftMonthly f)
    {
        // Written in schema order: accounts, customers, suppliers, tax table, units of measure,
        // products. Only accounts, customers and suppliers get placeholders when empty.
        Start("MasterFilesMonthly");

        Start("GeneralLedgerAccounts");
        // A monthly file with no accounts carries a single dummy account.
        foreach (var a in f.Accounts.DefaultIfEmpty(new SaftAccount("998", "Няма", "0", "Bifunctional", 0, 0)))
        {
            Start("Account");
            E("AccountID", a.NraAccount);
            E("AccountDescription", a.Description, 256);
            E("TaxpayerAccountID", a.DeltaNumber, 70);
            E("AccountType", a.AccountType);
            // The placeholder account has zero balances, so it writes OpeningDebitBalance and
            // ClosingDebitBalance of "0.00".
            DebitCredit("OpeningDebitBalance", "OpeningCreditBalance", a.Opening);
            DebitCredit("ClosingDebitBalance", "ClosingCreditBalance", a.Closing);
            End();
        }
        End();

        WritePartners("Customers", "Customer", "CustomerID", f.Customers);
        WritePartners("Suppliers", "Supplier", "SupplierID", f.Suppliers);

        Start("TaxTable");
        // GroupBy keeps groups in order of first appearance, and each TaxTableEntry takes its
        // description from the first row of its type; later rows of the same type contribute only
        // their TaxCodeDetails.
        foreach (var typeGroup in f.TaxTable.GroupBy(t => t.TaxType))
        {
            Start("TaxTableEntry");
            E("TaxType", typeGroup.Key);
            E("Description", typeGroup.First().TypeDescription, 256);
            foreach (var t in typeGroup)
            {
                Start("TaxCodeDetails");
                E("TaxCode", t.TaxCode);
                E("Description", t.CodeDescription, 256);
                if (t.Percentage.HasValue) E("TaxPercentage", t.Percentage.Value.ToString("0.##", Inv));
                if (t.BaseRate.HasValue) E("BaseRate", t.BaseRate.Value.ToString("0.00", Inv));
                E("Country", "BG");
                End();
            }
            End();
        }
        End();

        Start("UOMTable");
        foreach (var (id, desc) in f.Uom)
        {
            Start("UOMTableEntry");
            E("UnitOfMeasure", id);
            E("Description", desc, 256);
            End();
        }
        End();

        Start("Products");
        foreach (var p in f.Products)
        {
            Start("Product");
            E("ProductCode", p.Code, 70);
            E("GoodsServicesID", p.GoodsServices);
            E("Description", p.Description, 256);
            E("ProductCommodityCode", p.CommodityCode, 35);
            E("UOMBase", p.UomBase, 35);
            E("UOMStandard", p.UomStandard);
            // The conversion factor is fixed at "1" for every product, whatever the two units are.
            E("UOMToUOMBaseConversionFactor", "1");
            End();
        }
        End();

        End(); // MasterFiles
    }

    private void WritePartners(string section, string item, string idName,
        List<SaftPartner> list)
    {
        Start(section);
        // When the list is empty the placeholder is written and the foreach below runs zero times,
        // so the section holds exactly one entry.
        if (list.Count == 0)
        {
            // An empty section gets a single dummy entry.
            Start(item);
            Start("CompanyStructure");
            E("RegistrationNumber", "0");
            // " " trims to an empty string in E, so the placeholder writes an empty Name element.
            E("Name", " ");
            Address("Address", new SaftAddress(null, "-", null, "BG"));
            E("RelatedParty", "N");
            End();
            E(idName, "0");
            E("AccountID", "998");
            // The placeholder writes debit balances directly rather than through DebitCredit; the
            // result, "0.00", is the same.
            E("OpeningDebitBalance", 0m);
            E("ClosingDebitBalance", 0m);
            End();
        }
        foreach (var p in list)
        {
            Start(item);
            Start("CompanyStructure");
            E("RegistrationNumber", p.RegistrationNumber, 35);
            E("Name", Req(p.Name), 70);
            Address("Address", p.Address);
            if (!string.IsNullOrWhiteSpace(p.VatNumber))
            {
                Start("TaxRegistration");
                E("TaxRegistrationNumber", p.VatNumber, 35);
                E("TaxType", "100010");
                E("TaxAuthority", "NRA");
                End();
            }
            // The partner ID and AccountID come after the closing CompanyStructure element, as
            // siblings of it inside the Customer or Supplier element.
            E("RelatedParty", p.RelatedParty ? "Y" : "N");
            End();
            E(idName, p.Id, 35);
            E("AccountID", p.NraAccount);
            DebitCredit("OpeningDebitBalance", "OpeningCreditBalance", p.Opening);
            DebitCredit("ClosingDebitBalance", "ClosingCreditBalance", p.Closing);
            End();
        }
        End();
    }

    // ---------------- GeneralLedgerEntries ----------------

    private void WriteGeneralLedger(SaftMonthly f)
    {
        Start("GeneralLedgerEntries");
        E("NumberOfEntries", f.Transactions.Count);
        // Totals add every line of every transaction, split by IsDebit; with no transactions both
        // sums are 0 and print "0.00", and the placeholder transaction does not affect them.
        E("TotalDebit", f.Transactions.SelectMany(t => t.Lines)
            .Where(l => l.IsDebit).Sum(l => l.Amount.Amount));
        E("TotalCredit", f.Transactions.SelectMany(t => t.Lines)
            .Where(l => !l.IsDebit).Sum(l => l.Amount.Amount));

        Start("Journal");
        E("JournalID", "GL");
        E("Description", "Главен дневник");
        E("Type", "GLEntry");

        // An empty journal gets a single dummy transaction.
        if (f.Transactions.Count == 0) WriteNullTransaction();

        foreach (var t in f.Transactions)
        {
            Start("Transaction");
            E("TransactionID", t.Id, 70);
            // Period and PeriodYear come from the file header, not from the transaction, so every
            // transaction is reported in the file's month.
            E("Period", f.Header.Month);
            E("PeriodYear", f.Header.Year);
            E("TransactionDate", t.TransactionDate);
            if (!string.IsNullOrWhiteSpace(t.SourceId)) E("SourceID", t.SourceId, 35);
            E("TransactionType", "Normal");
            E("Description", Req(t.Description), 256);
            E("SystemEntryDate", t.SystemEntryDate);
            E("GLPostingDate", t.GlPostingDate);
            E("CustomerID", t.CustomerId, 35);
            E("SupplierID", t.SupplierId, 35);
            foreach (var line in t.Lines)
            {
                Start("TransactionLine");
                E("RecordID", line.RecordId, 18);
                E("AccountID", line.NraAccount);
                E("TaxpayerAccountID", line.DeltaAccount, 70);
                if (!string.IsNullOrWhiteSpace(line.SourceDocumentId))
                    E("SourceDocumentID", line.SourceDocumentId, 35);
                E("CustomerID", line.CustomerId, 35);
                E("SupplierID", line.SupplierId, 35);
                E("Description", Req(line.Description), 256);
                // The line side picks the amount element name: a debit line writes DebitAmount and
                // a credit line writes CreditAmount. TaxInformation is always written after it.
                Amount(line.IsDebit ? "DebitAmount" : "CreditAmount", line.Amount);
                Tax("TaxInformation", line.Tax);
                End();
            }
            End();
        }
        End(); // Journal
        End(); // GLE
    }

    /// <summary>
    /// Produces the placeholder transaction: dates of 1900-01-01, IDs "0", account "998", and one
    /// zero EUR debit line with zero tax.
    /// </summary>
    private void WriteNullTransaction()
    {
        Start("Transaction");
        E("TransactionID", "0");
        E("Period", 1);
        E("PeriodYear", 1900);
        E("TransactionDate", new DateTime(1900, 1, 1));
        E("Description", "-");
        E("SystemEntryDate", new DateTime(1900, 1, 1));
        E("GLPostingDate", new DateTime(1900, 1, 1));
        E("CustomerID", "0");
        E("SupplierID", "0");
        Start("TransactionLine");
        E("RecordID", "1");
        E("AccountID", "998");
        E("TaxpayerAccountID", "0");
        E("CustomerID", "0");
        E("SupplierID", "0");
        E("Description", "-");
        Amount("DebitAmount", new SaftAmount(0, "EUR"));
        Tax("TaxInformation", new SaftTax("000", "000000", null, null, new SaftAmount(0, "EUR")));
        End();
        End();
    }

    // ---------------- SourceDocuments ----------------

    private void WriteSourceDocuments(SaftMonthly f)
    {
        // Payments are written between sales and purchase invoices, following the sequence this
        // writer uses for the source-document section.
        Start("SourceDocumentsMonthly");
        WriteInvoices("SalesInvoices", f.SalesInvoices);
        WritePayments(f.Payments);
        WriteInvoices("PurchaseInvoices", f.PurchaseInvoices);
        End();
    }

    private void WriteInvoices(string section, List<SaftInvoice> list)
    {
        Start(section);
        E("NumberOfEntries", list.Count);
        // Counts and totals cover only real invoices; an empty list gives 0 entries and "0.00"
        // totals even though a placeholder invoice follows.
        E("TotalDebit", list.SelectMany(i => i.Lines).Where(l => l.IsDebit).Sum(l => l.Amount));
        E("TotalCredit", list.SelectMany(i => i.Lines).Where(l => !l.IsDebit).Sum(l => l.Amount));
        // The placeholder's Customer or Supplier form is chosen from the section name, while real
        // invoices below choose from their own IsSale flag.
        if (list.Count == 0) WriteNullInvoice(section == "SalesInvoices");
        foreach (var inv in list)
        {
            Start("Invoice");
            E("InvoiceNo", inv.InvoiceNo, 70);
            Start(inv.IsSale ? "CustomerInfo" : "SupplierInfo");
            E(inv.IsSale ? "CustomerID" : "SupplierID", inv.PartnerId, 35);
            E("Name", Req(inv.PartnerName), 70);
            Address("BillingAddress", inv.PartnerAddress);
            End();
            E("AccountID", inv.NraAccount);
            E("InvoiceDate", inv.InvoiceDate);
            E("InvoiceType", inv.InvoiceType);
            E("SelfBillingIndicator", "N");
            if (inv.GlPostingDate.HasValue) E("GLPostingDate", inv.GlPostingDate.Value);
            E("TransactionID", inv.TransactionId, 70);
            // Line numbers restart at 1 for each invoice and follow list order: 1, 2, 3.
            int num = 0;
            foreach (var l in inv.Lines)
            {
                Start("InvoiceLine");
                E("LineNumber", (++num).ToString());   // numeric per schema
                E("AccountID", l.NraAccount);
                E("ProductCode", l.ProductCode, 70);
                if (!string.IsNullOrWhiteSpace(l.ProductDescription))
                    E("ProductDescription", l.ProductDescription, 256);
                // Up to six decimals with trailing zeros dropped, e.g. 2.5m gives "2.5" and 3m
                // gives "3".
                E("Quantity", l.Quantity.ToString("0.######", Inv));
                E("UnitPrice", l.UnitPrice);
                E("TaxPointDate", l.TaxPointDate);
                E("Description", Req(l.Description), 256);
                // Line amounts are always written as EUR, and with no currency amount given,
                // CurrencyAmount repeats the line amount.
                Amount("InvoiceLineAmount", new SaftAmount(l.Amount, "EUR"));
                E("DebitCreditIndicator", l.IsDebit ? "D" : "C");
                Tax("TaxInformation", l.Tax);
                End();
            }
            Start("InvoiceDocumentTotals");
            E("NetTotal", inv.NetTotal);
            // GrossTotal is derived rather than stored: NetTotal 100 plus VatTotal 20 writes
            // "120.00".
            E("GrossTotal", inv.NetTotal + inv.VatTotal);
            End();
            End();
        }
        End();
    }

    /// <summary>
    /// Writes the dummy Invoice used when a section has no documents. Members are
    /// sequenced Customer/SupplierInfo → AccountID → InvoiceDate → InvoiceType →
    /// SelfBillingIndicator → TransactionID → Line.
    /// </summary>
    private void WriteNullInvoice(bool sale)
    {
        Start("Invoice");
        E("InvoiceNo", "0");
        Start(sale ? "CustomerInfo" : "SupplierInfo");
        E(sale ? "CustomerID" : "SupplierID", "0");
        // As with partners, " " trims to an empty Name element.
        E("Name", " ");
        Address("BillingAddress", new SaftAddress(null, "-", null, "BG"));
        End();
        E("AccountID", "998");
        E("InvoiceDate", new DateTime(1900, 1, 1));
        E("InvoiceType", "01");
        E("SelfBillingIndicator", "N");
        E("TransactionID", "0");
        Start("InvoiceLine");
        E("AccountID", "998");
        E("ProductCode", "0");
        E("Quantity", "0");
        E("UnitPrice", 0m);
        E("TaxPointDate", new DateTime(1900, 1, 1));
        E("Description", "-");
        Amount("InvoiceLineAmount", new SaftAmount(0, "EUR"));
        E("DebitCreditIndicator", "D");
        Tax("TaxInformation", new SaftTax("000", "000000", null, null, new SaftAmount(0, "EUR")));
        End();
        End();
    }

    private void WritePayments(List<SaftPayment> list)
    {
        Start("Payments");
        // Payments count Payment elements, like the invoice and ledger sections.
        E("NumberOfEntries", list.Count);
        // Debit and credit totals are summed over all payment lines by indicator; the placeholder
        // payment contributes nothing.
        E("TotalDebit", list.SelectMany(p => p.Lines).Where(l => l.IsDebit).Sum(l => l.Amount));
        E("TotalCredit", list.SelectMany(p => p.Lines).Where(l => !l.IsDebit).Sum(l => l.Amount));
        // The placeholder payment writes no PaymentSettlement or PaymentDocumentTotals elements,
        // unlike real payments below.
        if (list.Count == 0)
        {
            Start("Payment");
            E("PaymentRefNo", "0");
            E("TransactionID", "0");
            E("TransactionDate", new DateTime(1900, 1, 1));
            E("PaymentMethod", "01");
            E("Description", "-");
            Start("PaymentLine");
            E("AccountID", "998");
            E("CustomerID", "0");
            E("SupplierID", "0");
            E("DebitCreditIndicator", "D");
            Amount("PaymentLineAmount", new SaftAmount(0, "EUR"));
            End();
            End();
        }
        foreach (var p in list)
        {
            Start("Payment");
            E("PaymentRefNo", p.RefNo, 35);
            E("TransactionID", p.TransactionId, 70);   // optional, right after PaymentRefNo
            E("TransactionDate", p.Date);
            E("PaymentMethod", p.Method);
            E("Description", Req(p.Description), 256);
            // Payment line numbers also restart at 1 for each payment.
            int num = 0;
            foreach (var l in p.Lines)
            {
                Start("PaymentLine");
                E("LineNumber", (++num).ToString());
                if (!string.IsNullOrWhiteSpace(l.SourceDocumentId))
                    E("SourceDocumentID", l.SourceDocumentId, 35);
                E("AccountID", l.NraAccount);
                E("CustomerID", l.CustomerId, 35);
                E("SupplierID", l.SupplierId, 35);
                if (!string.IsNullOrWhiteSpace(l.Description)) E("Description", l.Description, 256);
                E("DebitCreditIndicator", l.IsDebit ? "D" : "C");
                Amount("PaymentLineAmount", new SaftAmount(l.Amount, "EUR"));
                End();
            }
            Start("PaymentSettlement");
            E("PaymentMechanism", p.Mechanism);
            End();
            Start("PaymentDocumentTotals");
            // GrossTotal adds every line amount regardless of side, e.g. a debit of 100 and a
            // credit of 100 give "200.00".
            E("GrossTotal", p.Lines.Sum(l => l.Amount));
            End();
            End();
        }
        End();
    }
}
