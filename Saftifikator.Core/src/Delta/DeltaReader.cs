/*
 * Reads a Delta accounting database through DeltaDb and maps its rows into the records a SAF-T
 * export is built from. These cover company data, the euro chart of accounts, opening balances and
 * turnovers, partners, accountings with their lines, VAT diary rows, groups of related diary
 * entries, payment links, and a turnover report from the database's own function used for
 * cross-checking. Every method sends SQL through DeltaDb.Query with a row mapper and named
 * parameters. The reader keeps no state between calls besides the DeltaDb instance, so its methods
 * can be called in any order. Turnover methods treat their end date as inclusive, while the
 * accounting, diary, sibling and payment methods take an exclusive end. Lines booked on non-euro
 * accounts are reported under their mapped euro account when one exists.
 */
using System.Data;

namespace Saftifikator.Core.Delta;

/// <summary>
/// Чете данните, които Delta ползва за SAF-T, през съществуващия <see cref="DeltaDb"/>.
/// </summary>
public sealed class DeltaReader
{
    /// <summary>
    /// The only dependency: every method runs its SQL through this instance, and nothing else is
    /// cached between calls.
    /// </summary>
    private readonly DeltaDb _db;
    public DeltaReader(DeltaDb db) => _db = db;

    /// <summary>
    /// Cut-off used only by ReadAccountingsByIds: lines of accountings whose AccountingDate is
    /// strictly earlier than this value pass through ToEuro, while later ones are returned as
    /// stored.
    /// </summary>
    public static readonly DateTime EuroDate = new(2026, 1, 1);
    public const decimal LevPerEuro = 1.95583m; // само за конверсията в ReadAccountingsByIds (< EuroDate)

    // ---------- Фирма ----------
    public DeltaCompany ReadCompany()
    {
        // A missing MyCompany row stops the read with InvalidOperationException. The address and
        // IBAN lookups below are optional and may come back empty.
        var row = _db.Query("""
            SELECT TOP 1 mc.Name, ISNULL(mc.Name1,'') Name1, mc.Bulstat, ISNULL(mc.VatId,'') VatId,
                   ISNULL(mc.ContactName,'') ContactName, ISNULL(mc.Email,'') Email,
                   (SELECT TOP 1 Version FROM [System]) Version
            FROM MyCompany mc
            """, r => new { Name = r.Str("Name"), Name1 = r.Str("Name1"), Bulstat = r.Str("Bulstat"), VatId = r.Str("VatId"),
                    Contact = r.Str("ContactName"), Email = r.Str("Email"), Version = r.Str("Version") })
            .FirstOrDefault() ?? throw new InvalidOperationException("Няма ред в MyCompany.");

        // Адрес: първо основният, после адрес с град.
        var addr = _db.Query("""
            SELECT TOP 1 a.Address, a.City, a.PostalCode, a.Phone, co.Code CountryCode
            FROM MyCompanyAddresses ma JOIN Addresses a ON a.AddressID = ma.AddressID
            LEFT JOIN Countries co ON co.CountryID = a.CountryID
            ORDER BY CASE WHEN a.IsPrimary = 1 THEN 0 ELSE 1 END, CASE WHEN ISNULL(a.City,'') <> '' THEN 0 ELSE 1 END, ma.MyCompanyAddressID
            """, r => new { Street = r.StrOrNull("Address"), City = r.StrOrNull("City"), Postal = r.StrOrNull("PostalCode"),
                    Phone = r.StrOrNull("Phone"), Country = r.StrOrNull("CountryCode") }).FirstOrDefault();

        // Only accounts linked with IsEuro = 1 and a non-empty number are kept, in link order. The
        // list is empty, not null, when there are none.
        var ibans = _db.Query("""
            SELECT ba.Account FROM MyCompanyBankAccounts mba JOIN BankAccounts ba ON ba.BankAccountID = mba.BankAccountID
            WHERE mba.IsEuro = 1 AND ISNULL(ba.Account,'') <> '' ORDER BY mba.MyCompanyBankAccountID
            """, r => r.Str("Account"));

        // When no address row exists, addr is null and all five address fields reach DeltaCompany
        // as null.
        return new DeltaCompany(row.Name, row.Name1, row.Bulstat, row.VatId, row.Contact, row.Email,
            addr?.City, addr?.Postal, addr?.Street, addr?.Phone, addr?.Country, ibans, row.Version);
    }

    // ---------- План ----------
    public List<DeltaAccount> ReadAccounts() => _db.Query("""
        SELECT a.AccountID, a.Number, a.Description, c.Code CategoryCode, a.Level,
               CASE WHEN a.RightIndex = a.LeftIndex + 1 THEN 1 ELSE 0 END IsLeaf
        FROM Accounts a LEFT JOIN AccountCategories c ON c.AccountCategoryID = a.AccountCategoryID
        WHERE a.IsEuro = 1 AND a.Level > 1
        ORDER BY a.LeftIndex
        """, r => new DeltaAccount(r.Int("AccountID"), r.Str("Number"), r.Str("Description"),
            r.StrOrNull("CategoryCode"), r.Int("Level"), r.Int("IsLeaf") == 1));

    /// <summary>Начални + оборотни за всяка сметка за обхвата [start,endInclusive].</summary>
    public List<AccountTurnover> ReadAccountTurnovers(DateTime start, DateTime endInclusive) => _db.Query("""
        SELECT a.AccountID,
               SUM(CASE WHEN ini = 1 THEN Amount ELSE 0 END) InitialDebit,
               SUM(CASE WHEN ini = 1 THEN RefAmount ELSE 0 END) InitialCredit,
               SUM(CASE WHEN ini = 0 THEN Amount ELSE 0 END) DebitTurnover,
               SUM(CASE WHEN ini = 0 THEN RefAmount ELSE 0 END) CreditTurnover
        FROM (
            SELECT ad.AccountID, ad.Amount, ad.RefAmount,
                   CASE WHEN (acc.IsInitialBalance = 1 AND acc.AccountingDate >= @start) OR acc.AccountingDate < @start THEN 1 ELSE 0 END ini
            FROM AccountingDetails ad JOIN Accountings acc ON acc.AccountingID = ad.AccountingID
            WHERE YEAR(acc.AccountingDate) = YEAR(@start) AND acc.AccountingDate <= @end
        ) t JOIN Accounts a ON a.AccountID = t.AccountID
        WHERE a.IsEuro = 1
        GROUP BY a.AccountID
        """, r => new AccountTurnover(r.Int("AccountID"), r.Dec("InitialDebit"), r.Dec("InitialCredit"),
            r.Dec("DebitTurnover"), r.Dec("CreditTurnover")),
        ("@start", start), ("@end", endInclusive));

    /// <summary>
    /// Works like the per-account turnover query, but also groups by partner and drops detail rows
    /// without a CompanyID. A row counts as initial (ini = 1) when it is dated before start, or
    /// when it is flagged IsInitialBalance on or after start; every other row counts as turnover.
    /// Only rows from the calendar year of start up to the inclusive end are read, so earlier years
    /// never reach the sums. Amount is summed as the debit side and RefAmount as the credit side.
    /// </summary>
    public List<PartnerTurnover> ReadPartnerTurnovers(DateTime start, DateTime endInclusive) => _db.Query("""
        SELECT t.CompanyID, t.AccountID,
               SUM(CASE WHEN ini = 1 THEN Amount ELSE 0 END) InitialDebit,
               SUM(CASE WHEN ini = 1 THEN RefAmount ELSE 0 END) InitialCredit,
               SUM(CASE WHEN ini = 0 THEN Amount ELSE 0 END) DebitTurnover,
               SUM(CASE WHEN ini = 0 THEN RefAmount ELSE 0 END) CreditTurnover
        FROM (
            SELECT ad.CompanyID, ad.AccountID, ad.Amount, ad.RefAmount,
                   CASE WHEN (acc.IsInitialBalance = 1 AND acc.AccountingDate >= @start) OR acc.AccountingDate < @start THEN 1 ELSE 0 END ini
            FROM AccountingDetails ad JOIN Accountings acc ON acc.AccountingID = ad.AccountingID
            WHERE ad.CompanyID IS NOT NULL AND YEAR(acc.AccountingDate) = YEAR(@start) AND acc.AccountingDate <= @end
        ) t JOIN Accounts a ON a.AccountID = t.AccountID
        WHERE a.IsEuro = 1
        GROUP BY t.CompanyID, t.AccountID
        """, r => new PartnerTurnover(r.Int("CompanyID"), r.Int("AccountID"), r.Dec("InitialDebit"), r.Dec("InitialCredit"),
            r.Dec("DebitTurnover"), r.Dec("CreditTurnover")),
        ("@start", start), ("@end", endInclusive));

    // ---------- Партньори ----------
    // IN над параметър-списък, разделен със STRING_SPLIT
    public Dictionary<int, DeltaPartner> ReadPartners(IEnumerable<int> companyIds)
    {
        // Duplicates are removed so the id list sent to SQL stays short.
        var ids = companyIds.Distinct().ToList();
        // An empty input returns an empty dictionary without any database call.
        if (ids.Count == 0) return new();
        // Any SqlException from the STRING_SPLIT query switches to the chunked fallback below, not
        // only one caused by a missing function.
        try
        {
            // OUTER APPLY picks at most one address per company. The primary address comes first,
            // then one with a city, then the lowest link id. Companies with no address are still
            // returned, with null address and country fields.
            return _db.Query("""
                SELECT c.CompanyID, c.Name, ISNULL(c.NameInOtherLanguage,'') NameLatin, ISNULL(c.Bulstat,'') Bulstat,
                       ISNULL(c.VatNumber,'') VatNumber, c.IsVat,
                       a.City, a.PostalCode, a.Address, co.Code CountryCode
                FROM Companies c
                OUTER APPLY (SELECT TOP 1 ad.* FROM CompanyAddresses ca JOIN Addresses ad ON ad.AddressID = ca.AddressID
                             WHERE ca.CompanyID = c.CompanyID
                             ORDER BY CASE WHEN ad.IsPrimary = 1 THEN 0 ELSE 1 END, CASE WHEN ISNULL(ad.City,'') <> '' THEN 0 ELSE 1 END, ca.CompanyAddressID) a
                LEFT JOIN Countries co ON co.CountryID = a.CountryID
                WHERE c.CompanyID IN (SELECT TRY_CAST(value AS int) FROM STRING_SPLIT(@ids, ','))
                """, Map, ("@ids", string.Join(",", ids))).ToDictionary(p => p.CompanyID);
        }
        catch (Microsoft.Data.SqlClient.SqlException) // SQL Server 2012 без STRING_SPLIT: резерв
        {
            // The fallback fills the dictionary chunk by chunk, so the result has the same shape
            // as the STRING_SPLIT path.
            var partners = new Dictionary<int, DeltaPartner>();
            // Each query gets at most 500 ids. For example, 1,200 ids run as three queries of 500,
            // 500 and 200.
            foreach (var chunk in ids.Chunk(500))
            {
                // The ids are ints, so the inline list holds only their decimal text separated by
                // commas.
                var inline = string.Join(",", chunk);
                // Replace must match the subquery text above character for character. If the two
                // texts drift apart, nothing is replaced and the fallback still calls
                // STRING_SPLIT.
                var sql = """
                SELECT c.CompanyID, c.Name, ISNULL(c.NameInOtherLanguage,'') NameLatin, ISNULL(c.Bulstat,'') Bulstat,
                       ISNULL(c.VatNumber,'') VatNumber, c.IsVat,
                       a.City, a.PostalCode, a.Address, co.Code CountryCode
                FROM Companies c
                OUTER APPLY (SELECT TOP 1 ad.* FROM CompanyAddresses ca JOIN Addresses ad ON ad.AddressID = ca.AddressID
                             WHERE ca.CompanyID = c.CompanyID
                             ORDER BY CASE WHEN ad.IsPrimary = 1 THEN 0 ELSE 1 END, CASE WHEN ISNULL(ad.City,'') <> '' THEN 0 ELSE 1 END, ca.CompanyAddressID) a
                LEFT JOIN Countries co ON co.CountryID = a.CountryID
                WHERE c.CompanyID IN (SELECT TRY_CAST(value AS int) FROM STRING_SPLIT(@ids, ','))
                """.Replace("(SELECT TRY_CAST(value AS int) FROM STRING_SPLIT(@ids, ','))", "(" + inline + ")");
                // Assignment through the indexer means a CompanyID seen again simply overwrites
                // the earlier entry instead of throwing.
                foreach (var p in _db.Query(sql, Map)) partners[p.CompanyID] = p;
            }
            return partners;
        }
        // Local mapper shared by both paths, so the two return identical DeltaPartner values for
        // the same row.
        DeltaPartner Map(IDataRecord r) => new(r.Int("CompanyID"), r.Str("Name"), r.Str("NameLatin"), r.Str("Bulstat"),
            r.Str("VatNumber"), r.Bool("IsVat"), r.StrOrNull("City"), r.StrOrNull("PostalCode"), r.StrOrNull("Address"), r.StrOrNull("CountryCode"));
    }

    // ---------- Документи ----------
    /// <summary>
    /// [start,endExclusive): счетоводните записвания за периода (+ документите им),
    /// подредени по (дата, AccountingID). Записванията с начални салда се включват само при includeInitialBalances=true.
    /// </summary>
    public List<DeltaAccounting> ReadAccountings(DateTime start, DateTime endExclusive, bool includeInitialBalances = false)
    {
        // The range is half-open. @ini is passed as 0 or 1, so initial-balance accountings are
        // filtered out in SQL unless the caller asks for them.
        var headers = _db.Query("""
            SELECT a.AccountingID, a.Number, a.AccountingDate, a.Date EntryDate, a.TransactionTypeID, a.IsInitialBalance,
                   t.Description Term, rf.Description Reference, u.Name UserName,
                   d.Number DocNumber, d.Date DocDate, dt.Code DocTypeCode, dt.ShortName DocTypeShort
            FROM Accountings a
            LEFT JOIN Terms t ON t.TermID = a.TermID
            LEFT JOIN [References] rf ON rf.ReferenceID = a.ReferenceID
            LEFT JOIN Users u ON u.UserID = a.UserID
            LEFT JOIN Documents d ON d.DocumentID = a.DocumentID
            LEFT JOIN DocumentTypes dt ON dt.DocumentTypeID = d.DocumentTypeID
            WHERE a.AccountingDate >= @start AND a.AccountingDate < @end AND (@ini = 1 OR a.IsInitialBalance = 0)
            ORDER BY a.AccountingDate, a.AccountingID
            """, r => new DeltaAccounting(r.Int("AccountingID"), r.Str("Number"), r.Date("AccountingDate"), r.Date("EntryDate"),
                r.Int("TransactionTypeID"), r.StrOrNull("Term"), r.StrOrNull("Reference"), r.StrOrNull("UserName"),
                r.Bool("IsInitialBalance"), r.StrOrNull("DocNumber"), r.DateOrNull("DocDate"), r.StrOrNull("DocTypeCode"), r.StrOrNull("DocTypeShort")),
            ("@start", start), ("@end", endExclusive), ("@ini", includeInitialBalances ? 1 : 0));

        // Lines are attached to these same header objects, so the list returned below already
        // carries them.
        var byId = headers.ToDictionary(h => h.AccountingID);
        // Uses the same date and initial-balance filter as the header query, so each line belongs
        // to a header that was read. A non-euro account whose MappedAccountID points to a euro
        // account is replaced by that account's id, number and category; otherwise the original
        // account's values stay. Currency code, amount and rate are null when the line has no
        // currency detail.
        foreach (var l in _db.Query("""
            SELECT ad.AccountingDetailID, ad.AccountingID, ISNULL(eu.AccountID, ad.AccountID) AccountID, ISNULL(eu.Number, acc.Number) AccountNumber,
                   ISNULL(ceu.Code, c.Code) CategoryCode,
                   ad.RefAccountID, ad.Sign, ad.Amount, ad.RefAmount, ad.VatTermID, ad.CompanyID,
                   cu.ISOCode CurrencyCode, cd.CurrencyAmount, cd.ExchangeRate
            FROM AccountingDetails ad
            JOIN Accountings a ON a.AccountingID = ad.AccountingID
            JOIN Accounts acc ON acc.AccountID = ad.AccountID
            LEFT JOIN AccountCategories c ON c.AccountCategoryID = acc.AccountCategoryID
            LEFT JOIN Accounts eu ON eu.AccountID = acc.MappedAccountID AND acc.IsEuro = 0 AND eu.IsEuro = 1
            LEFT JOIN AccountCategories ceu ON ceu.AccountCategoryID = eu.AccountCategoryID
            LEFT JOIN AccountingCurrencyDetails cd ON cd.AccountingCurrencyDetailID = ad.AccountingCurrencyDetailID
            LEFT JOIN Currencies cu ON cu.CurrencyID = cd.CurrencyID
            WHERE a.AccountingDate >= @start AND a.AccountingDate < @end AND (@ini = 1 OR a.IsInitialBalance = 0)
            ORDER BY ad.AccountingID, ad.AccountingDetailID
            """, r => (
                AccountingID: r.Int("AccountingID"),
                Line: new DeltaLine(r.Int("AccountingDetailID"), r.Int("AccountID"), r.Str("AccountNumber"), r.StrOrNull("CategoryCode"),
                    r.IntOrNull("RefAccountID"), r.Int("Sign"), r.Dec("Amount"), r.Dec("RefAmount"), r.Int("VatTermID"), r.IntOrNull("CompanyID"),
                    r.StrOrNull("CurrencyCode"), r["CurrencyAmount"] is DBNull ? null : r.Dec("CurrencyAmount"),
                    r["ExchangeRate"] is DBNull ? null : r.Dec("ExchangeRate")))
            , ("@start", start), ("@end", endExclusive), ("@ini", includeInitialBalances ? 1 : 0)))
        {
            // A line without a matching header is dropped. Because of the ORDER BY, lines inside
            // each header follow AccountingDetailID.
            if (byId.TryGetValue(l.AccountingID, out var h)) h.Lines.Add(l.Line);
        }
        // Headers come back ordered by date and then AccountingID, as the first query sorted them.
        return headers;
    }

    /// <summary>
    /// Записвания по изрични ID-та. Редовете на записвания преди <see cref="EuroDate"/> се превръщат в евро.
    /// </summary>
    public List<DeltaAccounting> ReadAccountingsByIds(IEnumerable<int> ids)
    {
        // Duplicates are removed before the ids are written into the IN lists of both queries.
        var distinct = ids.Distinct().ToList();
        // An empty input returns an empty list without touching the database.
        if (distinct.Count == 0) return [];
        // The ints are joined as text and appended to both SQL statements as literal IN lists.
        var idList = string.Join(",", distinct);
        // This query has no ORDER BY, so unlike ReadAccountings the headers come back in whatever
        // order the server returns them.
        var headers = _db.Query("""
            SELECT a.AccountingID, a.Number, a.AccountingDate, a.Date EntryDate, a.TransactionTypeID, a.IsInitialBalance,
                   t.Description Term, rf.Description Reference, u.Name UserName,
                   d.Number DocNumber, d.Date DocDate, dt.Code DocTypeCode, dt.ShortName DocTypeShort
            FROM Accountings a
            LEFT JOIN Terms t ON t.TermID = a.TermID
            LEFT JOIN [References] rf ON rf.ReferenceID = a.ReferenceID
            LEFT JOIN Users u ON u.UserID = a.UserID
            LEFT JOIN Documents d ON d.DocumentID = a.DocumentID
            LEFT JOIN DocumentTypes dt ON dt.DocumentTypeID = d.DocumentTypeID
            WHERE a.AccountingID IN (
            """ + idList + ")",
            r => new DeltaAccounting(r.Int("AccountingID"), r.Str("Number"), r.Date("AccountingDate"), r.Date("EntryDate"),
                r.Int("TransactionTypeID"), r.StrOrNull("Term"), r.StrOrNull("Reference"), r.StrOrNull("UserName"),
                r.Bool("IsInitialBalance"), r.StrOrNull("DocNumber"), r.DateOrNull("DocDate"), r.StrOrNull("DocTypeCode"), r.StrOrNull("DocTypeShort")));

        // Keyed by AccountingID so each line can find its header in one lookup.
        var byId = headers.ToDictionary(x => x.AccountingID);
        foreach (var l in _db.Query("""
            SELECT ad.AccountingDetailID, ad.AccountingID, ISNULL(eu.AccountID, ad.AccountID) AccountID, ISNULL(eu.Number, acc.Number) AccountNumber,
                   ISNULL(ceu.Code, c.Code) CategoryCode,
                   ad.RefAccountID, ad.Sign, ad.Amount, ad.RefAmount, ad.VatTermID, ad.CompanyID,
                   cu.ISOCode CurrencyCode, cd.CurrencyAmount, cd.ExchangeRate
            FROM AccountingDetails ad
            JOIN Accounts acc ON acc.AccountID = ad.AccountID
            LEFT JOIN AccountCategories c ON c.AccountCategoryID = acc.AccountCategoryID
            LEFT JOIN Accounts eu ON eu.AccountID = acc.MappedAccountID AND acc.IsEuro = 0 AND eu.IsEuro = 1
            LEFT JOIN AccountCategories ceu ON ceu.AccountCategoryID = eu.AccountCategoryID
            LEFT JOIN AccountingCurrencyDetails cd ON cd.AccountingCurrencyDetailID = ad.AccountingCurrencyDetailID
            LEFT JOIN Currencies cu ON cu.CurrencyID = cd.CurrencyID
            WHERE ad.AccountingID IN (
            """ + idList + """
            )
            ORDER BY ad.AccountingID, ad.AccountingDetailID
            """
            , r => (
                AccountingID: r.Int("AccountingID"),
                Line: new DeltaLine(r.Int("AccountingDetailID"), r.Int("AccountID"), r.Str("AccountNumber"), r.StrOrNull("CategoryCode"),
                    r.IntOrNull("RefAccountID"), r.Int("Sign"), r.Dec("Amount"), r.Dec("RefAmount"), r.Int("VatTermID"), r.IntOrNull("CompanyID"),
                    r.StrOrNull("CurrencyCode"), r["CurrencyAmount"] is DBNull ? null : r.Dec("CurrencyAmount"),
                    r["ExchangeRate"] is DBNull ? null : r.Dec("ExchangeRate")))))
        {
            // The conversion is decided by the header's AccountingDate. CurrencyAmount and
            // ExchangeRate are left as stored.
            if (byId.TryGetValue(l.AccountingID, out var header))
                header.Lines.Add(header.AccountingDate < EuroDate ? ToEuro(l.Line) : l.Line);
        }
        // Lines keep AccountingDetailID order within each header.
        return headers;
    }

    /// <summary>
    /// Returns a copy made with a with-expression, in which only Amount and RefAmount are divided
    /// by LevPerEuro and rounded to 2 decimals, away from zero at midpoints. For example, 100.00 /
    /// 1.95583 ≈ 51.1292, which becomes 51.13, and -100.00 becomes -51.13. Each line is rounded on
    /// its own, so the sum of converted lines can differ by cents from the converted total.
    /// </summary>
    private static DeltaLine ToEuro(DeltaLine l) => l with
    {
        Amount = Math.Round(l.Amount / LevPerEuro, 2, MidpointRounding.AwayFromZero),
        RefAmount = Math.Round(l.RefAmount / LevPerEuro, 2, MidpointRounding.AwayFromZero),
    };

    // ---------- Дневници ----------
    public List<DiaryRow> ReadSalesDiary(DateTime start, DateTime endExclusive, string vatSaleAccount = "453/2") =>
        _db.Query("""
            SELECT AccountingID, DocumentType, DocumentNumber, DocumentDate, ISNULL(CompanyVATNumber,'') CompanyVATNumber, CompanyName,
                   SaleCol9 Base, SaleCol10 Vat
            FROM dbo.fnSaleDiaryReport(@start, @end, @vatAcc, 1)
            """, r => new DiaryRow(r.Int("AccountingID"), r.Str("DocumentType"), r.Str("DocumentNumber"),
                r.Date("DocumentDate"), r.Str("CompanyVATNumber"), r.Str("CompanyName"), r.Dec("Base"), r.Dec("Vat")),
            ("@start", start), ("@end", endExclusive.Date.AddDays(-1)), ("@vatAcc", vatSaleAccount)); // функцията на дневника приема включителен край

    /// <summary>
    /// The base is the sum of diary columns 9, 10 and 12, and the VAT is columns 11 and 13. The end
    /// passed in is endExclusive.Date minus one day, which drops any time part, so an exclusive end
    /// on the first day of a month becomes the last day of the previous month. The sales diary
    /// above passes its end the same way.
    /// </summary>
    public List<DiaryRow> ReadPurchaseDiary(DateTime start, DateTime endExclusive, string vatPurchaseAccount = "453/1") =>
        _db.Query("""
            SELECT AccountingID, DocumentType, DocumentNumber, DocumentDate, ISNULL(CompanyVATNumber,'') CompanyVATNumber, CompanyName,
                   PurchaseCol9 + PurchaseCol10 + PurchaseCol12 Base, PurchaseCol11 + PurchaseCol13 Vat
            FROM dbo.fnPurchaseDiaryReport(@start, @end, @vatAcc, 1)
            """, r => new DiaryRow(r.Int("AccountingID"), r.Str("DocumentType"), r.Str("DocumentNumber"),
                r.Date("DocumentDate"), r.Str("CompanyVATNumber"), r.Str("CompanyName"), r.Dec("Base"), r.Dec("Vat")),
            ("@start", start), ("@end", endExclusive.Date.AddDays(-1)), ("@vatAcc", vatPurchaseAccount)); // функцията на дневника приема включителен край

    // Записвания от един VIES период с еднакви вид на операцията, номер и тип на документа и партньор.
    public Dictionary<int, List<int>> ReadDiarySiblings(DateTime start, DateTime endExclusive)
    {
        // Only accountings that have a document and are not initial balances are read, selected by
        // ViesMonth in the half-open range. The partner is the smallest non-null CompanyID among
        // the accounting's details, or 0 when it has none. The signature tuple decides which
        // accountings count as siblings.
        var rows = _db.Query("""
            SELECT a.AccountingID, a.TransactionTypeID, d.Number DocNumber, ISNULL(dt.Code, '') DocTypeCode,
                   ISNULL((SELECT MIN(ad.CompanyID) FROM AccountingDetails ad WHERE ad.AccountingID = a.AccountingID AND ad.CompanyID IS NOT NULL), 0) CompanyID
            FROM Accountings a
            JOIN Documents d ON d.DocumentID = a.DocumentID
            LEFT JOIN DocumentTypes dt ON dt.DocumentTypeID = d.DocumentTypeID
            WHERE a.ViesMonth >= @start AND a.ViesMonth < @end AND a.TransactionTypeID IN (2, 3) AND a.IsInitialBalance = 0
            """, r => (AccountingID: r.Int("AccountingID"), Signature: (r.Int("TransactionTypeID"), r.Str("DocNumber"), r.Str("DocTypeCode"), r.Int("CompanyID"))),
            ("@start", start), ("@end", endExclusive));
        // Accountings whose signature no other accounting shares never get an entry, so a missing
        // key means no siblings.
        var map = new Dictionary<int, List<int>>();
        // Value tuples compare field by field, and strings compare by ordinal equality, so
        // document numbers that differ only in case land in different groups.
        foreach (var g in rows.GroupBy(r => r.Signature).Where(g => g.Count() > 1))
        {
            // The list includes the accounting itself as well as its siblings.
            var ids = g.Select(r => r.AccountingID).ToList();
            // Every member of a group points to the same list instance. For example, if ids 10, 11
            // and 12 share a signature, map[10], map[11] and map[12] all reference [10, 11, 12],
            // so changing one of those lists changes them all.
            foreach (var id in ids) map[id] = ids;
        }
        // The result holds only ids that belong to groups of two or more.
        return map;
    }

    // ---------- Плащания ----------
    // Връзки плащане → платено записване (с номера на документа) за плащанията в периода.
    public List<PaymentLink> ReadPaymentLinks(DateTime start, DateTime endExclusive) =>
        _db.Query("""
            SELECT apd.PaymentAccountingID, apd.RefAccountingID, ISNULL(rd.Number, d.Number) DocNumber
            FROM AccountingPaymentDetails apd
            JOIN Accountings pa ON pa.AccountingID = apd.PaymentAccountingID
            LEFT JOIN Accountings ra ON ra.AccountingID = apd.RefAccountingID
            LEFT JOIN Documents rd ON rd.DocumentID = ra.DocumentID
            LEFT JOIN Documents d ON d.DocumentID = apd.DocumentID
            WHERE pa.AccountingDate >= @start AND pa.AccountingDate < @end AND apd.RefAccountingID IS NOT NULL
            """, r => new PaymentLink(r.Int("PaymentAccountingID"), r.Int("RefAccountingID"), r.StrOrNull("DocNumber")),
            ("@start", start), ("@end", endExclusive));

    // ---------- Delta-отчет: проверочен източник ----------
    // Оборотна ведомост от fAccountTurnovers за всички евро сметки; крайната дата е включителна.
    public List<(string Number, decimal StartDebit, decimal StartCredit, decimal Db, decimal Cr, decimal EndDebit, decimal EndCredit)>
        ReadDeltaTurnoverReport(DateTime start, DateTime endInclusive) =>
        _db.Query("""
            DECLARE @list nvarchar(max) = STUFF((SELECT ',' + CAST(AccountID AS varchar(20)) FROM Accounts WHERE IsEuro = 1 AND Level > 1 FOR XML PATH('')), 1, 1, '');
            SELECT Account, InitialDebitBalance, InitialCreditBalance, DebitTurnover, CreditTurnover, FinalDebitTurnover, FinalCreditTurnover
            FROM dbo.fAccountTurnovers(@list, 0, @start, @end)
            """,
            r => (Number: r.Str("Account"), StartDebit: r.Dec("InitialDebitBalance"), StartCredit: r.Dec("InitialCreditBalance"),
                Db: r.Dec("DebitTurnover"), Cr: r.Dec("CreditTurnover"),
                EndDebit: r.Dec("FinalDebitTurnover"), EndCredit: r.Dec("FinalCreditTurnover")),
            ("@start", start), ("@end", endInclusive));
}
