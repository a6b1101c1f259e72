/*
 * Exercises the Delta readers against the demo database named in
 * stubs/SqlServer/demo-connection.json and pins the figures that the month build in the other test
 * files relies on. Every test goes through Read, which opens one DeltaDb, hands a DeltaReader to
 * the delegate and disposes the connection afterwards. Turnover readers and the trial-balance
 * report get 30 November as their end date. Accounting, diary and payment readers get the first of
 * December, and the sales-diary check shows that day is excluded. The November figures here must
 * agree with each other: seven sales documents, two purchases, and account 503/1 closing at a 7595
 * debit.
 */
using Saftifikator.Core.Delta;

namespace Saftifikator.Tests;

/// <summary>DeltaDb and DeltaReader against the SQL Server stand-in (stubs/SqlServer/setup.sh).</summary>
public class DeltaTests
{
    /// <summary>
    /// Climbs five directories from the test binaries' folder and expects to land on the repository
    /// root that holds stubs/. A different build output layout would break every path built from
    /// Root.
    /// </summary>
    internal static string Root => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    internal static DeltaConnectionInfo Demo => DeltaConnectionInfo.Load(Path.Combine(Root, "stubs/SqlServer/demo-connection.json"));

    /// <summary>
    /// The DeltaDb is disposed as soon as the delegate returns, so the delegate's result must
    /// already hold its data and must not read from the connection afterwards.
    /// </summary>
    static T Read<T>(Func<DeltaReader, T> read)
    {
        using var db = new DeltaDb(Demo);
        return read(new DeltaReader(db));
    }

    /// <summary>
    /// Nov and Dec bound the reporting month. Tests pass Dec.AddDays(-1) to readers that take the
    /// month's last day.
    /// </summary>
    static readonly DateTime Nov = new(2026, 11, 1), Dec = new(2026, 12, 1);

    [Fact]
    public void ListDeltaDatabases_finds_the_demo_company_and_skips_a_database_without_the_delta_tables()
    {
        var list = DeltaDb.ListDeltaDatabases(Demo);
        var demo = Assert.Single(list);
        Assert.Equal(new DeltaDatabaseInfo("DeltaDemo", "Демо Търговия ООД", "204567891", "Демо Търговия", "DEMO"), demo);
        // Listing with Windows authentication against the named database must give the same single
        // entry, so the authentication mode does not change which databases qualify.
        var windows = Demo.WithDatabase("DeltaDemo");
        windows.WindowsAuth = true;
        Assert.Equal(list, DeltaDb.ListDeltaDatabases(windows));
    }

    [Fact]
    public void ReadCompany_reads_the_company_its_primary_address_and_euro_ibans()
    {
        var c = Read(r => r.ReadCompany());
        Assert.Equal(("Демо Търговия ООД", "204567891", "BG204567891", "София", "BG", "10.0.5"), (c.Name, c.Bulstat, c.VatId, c.City, c.CountryCode, c.DeltaVersion));
        Assert.Equal(["BG18 RZBB 9155 0123 4567 89"], c.Ibans);
    }

    [Fact]
    public void ReadAccounts_lists_euro_accounts_with_the_leaf_flag()
    {
        var accounts = Read(r => r.ReadAccounts());
        Assert.False(accounts.Single(a => a.Number == "411").IsLeaf);
        Assert.True(accounts.Single(a => a.Number == "411/1").IsLeaf);
        Assert.Equal("411", accounts.Single(a => a.Number == "411/1").CategoryCode);
        // Both 503/2 and "0" are left out of the accounts; 503/2 is also absent from the turnover
        // report checked below.
        Assert.DoesNotContain(accounts, a => a.Number is "503/2" or "0");
    }

    [Fact]
    public void Turnovers_split_opening_from_the_month_per_account_and_partner()
    {
        // Account 21 is 503/1, as the lev test below shows. Its opening debit of 10000 less the
        // credit turnover of 2405 gives the 7595 end debit that the trial-balance test expects.
        var t = Read(r => r.ReadAccountTurnovers(Nov, Dec.AddDays(-1))).ToDictionary(x => x.AccountID);
        Assert.Equal((10000m, 0m, 0m, 2405m), (t[21].InitialDebit, t[21].InitialCredit, t[21].DebitTurnover, t[21].CreditTurnover));
        // Opening and Closing are single signed figures rather than debit/credit pairs; here they
        // are 0 and -4600.
        Assert.Equal((0m, -4600m), (t[24].Opening, t[24].Closing));
        var p = Read(r => r.ReadPartnerTurnovers(Nov, Dec.AddDays(-1)));
        var alfa = p.Single(x => x.CompanyID == 1 && x.AccountID == 15);
        // The partner's closing is its opening plus its debit turnover: 1200 + 1080 = 2280.
        Assert.Equal((1200m, 1080m, 2280m), (alfa.Opening, alfa.DebitTurnover, alfa.Closing));
    }

    [Fact]
    public void ReadPartners_takes_the_primary_address_and_keeps_partners_without_one()
    {
        // The duplicate 6 collapses, so five ids give four entries keyed by partner id. Partners 4
        // and 6 lack address fields yet are still returned.
        var p = Read(r => r.ReadPartners([1, 3, 4, 6, 6]));
        Assert.Equal(4, p.Count);
        Assert.Equal(("Пловдив", "BG", true), (p[1].City, p[1].CountryCode, p[1].IsVat));
        Assert.Equal(("DE123456789", "DE", ""), (p[3].VatNumber, p[3].CountryCode, p[3].Bulstat));
        Assert.Null(p[4].City);
        Assert.Null(p[6].Street);
        Assert.Empty(Read(r => r.ReadPartners([])));
    }

    [Fact]
    public void ReadAccountings_reads_the_month_with_currency_and_the_lev_account_mapped_to_euro()
    {
        var month = Read(r => r.ReadAccountings(Nov, Dec));
        // Range(2, 12) yields ids 2 through 13. The ids are sorted first because the reader's
        // order is not asserted.
        Assert.Equal(Enumerable.Range(2, 12), month.Select(a => a.AccountingID).OrderBy(x => x));
        var intraEu = month.Single(a => a.AccountingID == 3);
        Assert.Equal(("0000000102", "01", "Продажба на стоки"), (intraEu.DocNumber, intraEu.DocTypeCode, intraEu.Term));
        var usd = intraEu.Lines[0];
        // Value is the euro amount: 3480 USD at a rate of 1.16 gives 3480 / 1.16 = 3000.
        Assert.Equal(("USD", 3480m, 1.16m, 3000m, true), (usd.CurrencyCode, usd.CurrencyAmount, usd.ExchangeRate, usd.Value, usd.IsDebit));
        // The month before 2026 holds one accounting. Its lev line is reported on euro account 21
        // (503/1) with value 195.58.
        var lev = Read(r => r.ReadAccountings(new DateTime(2025, 12, 1), new DateTime(2026, 1, 1))).Single().Lines[0];
        Assert.Equal((21, "503/1", 195.58m), (lev.AccountID, lev.AccountNumber, lev.Value));
        // Passing true as the third argument must bring in at least one initial-balance accounting
        // between January and November.
        Assert.Contains(Read(r => r.ReadAccountings(new DateTime(2026, 1, 1), Nov, true)), a => a.IsInitialBalance);
    }

    [Fact]
    public void ReadAccountingsByIds_converts_lev_lines_before_2026()
    {
        // The duplicate 14 yields a single accounting, so three ids give two entries.
        var byIds = Read(r => r.ReadAccountingsByIds([14, 2, 14])).ToDictionary(a => a.AccountingID);
        Assert.Equal(2, byIds.Count);
        Assert.Equal([100m, 100m], byIds[14].Lines.Select(l => l.Value));
        Assert.Equal("503/1", byIds[14].Lines[0].AccountNumber);
        // Accounting 2's lines come back in this order, and 1000 + 200 balances the 1200.
        Assert.Equal([1200m, 1000m, 200m], byIds[2].Lines.Select(l => l.Value));
    }

    [Fact]
    public void Diaries_give_one_row_a_document_and_siblings_join_a_split_document()
    {
        var sales = Read(r => r.ReadSalesDiary(Nov, Dec));
        // The October posting declared in November counts; the first day of December does not.
        Assert.Equal(7, sales.Count);
        Assert.Equal((5000m, 329m), (sales.Sum(s => s.Base), sales.Sum(s => s.Vat)));
        // Document 0000000103 carries a negative base and VAT with document type "03".
        Assert.Equal((-100m, -20m, "03"), (sales.Single(s => s.DocNumber == "0000000103").Base, sales.Single(s => s.DocNumber == "0000000103").Vat,
            sales.Single(s => s.DocNumber == "0000000103").DocType));
        var purchases = Read(r => r.ReadPurchaseDiary(Nov, Dec));
        var split = purchases.Single(p => p.DocNumber == "3000000077");
        // The split purchase document appears once, under accounting 10, the lower of its two
        // siblings. Its 500 base plus 100 VAT gives the 600 that the month build checks again.
        Assert.Equal((10, 500m, 100m, "BG200111222"), (split.AccountingID, split.Base, split.Vat, split.CompanyVat));
        Assert.Equal(2, purchases.Count);
        var siblings = Read(r => r.ReadDiarySiblings(Nov, Dec));
        Assert.Equal([10, 11], siblings[10]);
        // Both sibling ids map to one shared list, so a document split across accountings 10 and
        // 11 can be found from either id. Only split documents appear, which gives two keys.
        Assert.Same(siblings[10], siblings[11]);
        Assert.Equal(2, siblings.Count);
    }

    [Fact]
    public void ReadPaymentLinks_ties_each_payment_to_the_paid_document()
    {
        var links = Read(r => r.ReadPaymentLinks(Nov, Dec)).OrderBy(l => l.PaymentAccountingID);
        // Payment accounting 7 is tied to accounting 6 and document 0000000105, which the month
        // build emits as a cash payment.
        Assert.Equal([new PaymentLink(7, 6, "0000000105"), new PaymentLink(9, 8, "2000000501")], links);
    }

    [Fact]
    public void ReadDeltaTurnoverReport_gives_the_trial_balance_by_account_number()
    {
        var report = Read(r => r.ReadDeltaTurnoverReport(Nov, Dec.AddDays(-1))).ToDictionary(r => r.Number);
        // The start debit of 10000 and end debit of 7595 match account 21's turnovers above.
        Assert.Equal((10000m, 0m, 7595m, 0m), (report["503/1"].StartDebit, report["503/1"].StartCredit, report["503/1"].EndDebit, report["503/1"].EndCredit));
        Assert.Equal((0m, 4600m), (report["702"].EndDebit, report["702"].EndCredit));
        Assert.DoesNotContain("503/2", report.Keys);
        // The trial balance must balance: total end debit equals total end credit.
        Assert.Equal(report.Values.Sum(r => r.EndDebit), report.Values.Sum(r => r.EndCredit));
    }
}
