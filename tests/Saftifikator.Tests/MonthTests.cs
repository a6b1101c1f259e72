/*
 * Builds the November month from the demo database end to end and checks its controls, issues and
 * SAF-T content against the figures pinned in DeltaTests. It then saves the account suggestions as
 * a map and rebuilds, showing the account issues disappear. The other tests check, in isolation,
 * the parts that feed the build: AccountMapper's order of preference, PartnerId's identifier kinds
 * and overrides, and the Nra code tables.
 */
using Saftifikator.Core;
using Saftifikator.Core.Delta;
using Saftifikator.Core.Licensing;
using Saftifikator.Core.Nomenclature;
using Saftifikator.Core.Profile;

namespace Saftifikator.Tests;

public class MonthTests
{
    [Fact]
    public void BuildMonth_on_the_demo_database_agrees_with_delta_and_a_saved_map_clears_the_account_issues()
    {
        var service = new SaftService(new LicenseService());
        var result = service.BuildMonth(DeltaTests.Demo, new ClientProfile(), 2026, 11, null);

        // Every control must pass, and a failing control's What text is shown as the assertion
        // message.
        Assert.All(result.Controls, c => Assert.True(c.Ok, c.What));
        Assert.Equal(13, result.Controls.Count);
        Assert.Contains("Партньор „Делта Сервиз ООД“ няма град — попълни го в раздел „Партньори“.", result.Issues);
        Assert.Contains(result.Issues, i => i.StartsWith("Партньор „Иван Георгиев“: идентификатор 155 (вътрешен код"));
        Assert.Contains(result.Issues, i => i.StartsWith("Сметка 453/1 „ДДС покупки“ е подадена като 4531 по предложение (по номера)"));
        var f = result.File;
        // Seven sales invoices, two purchases and two payments match the diary and payment-link
        // counts read in DeltaTests.
        Assert.Equal(("204567891", 7, 2, 2), (f.Header.Eik, f.SalesInvoices.Count, f.PurchaseInvoices.Count, f.Payments.Count));
        // A partner whose EIK is all nines goes the no-EIK way; Делта Про's placeholder partner is the company itself.
        Assert.Contains(result.Issues, i => i.StartsWith("Партньор „Петър Стоянов“: идентификатор 157 (вътрешен код"));
        // The expected partner id is "10" followed by the company's own EIK, 204567891.
        Assert.Equal("10204567891", f.SalesInvoices.Single(i => i.InvoiceNo == "0000000104").PartnerId);
        Assert.Equal("03", f.SalesInvoices.Single(i => i.InvoiceNo == "0000000103").InvoiceType);
        // The split purchase document's 500 base plus 100 VAT must total 600.
        Assert.Equal(600m, f.PurchaseInvoices.Single(i => i.InvoiceNo == "3000000077").NetTotal + f.PurchaseInvoices.Single(i => i.InvoiceNo == "3000000077").VatTotal);
        // The EU VAT partner keeps the "11DE…" id that PartnerId produces for a "de" VAT number.
        Assert.Contains(f.Customers, c => c.Id == "11DE123456789" && c.Address.Country == "DE");
        // The payment of document 0000000105 must be a cash payment (CA) with a single line
        // pointing at that document.
        Assert.Contains(f.Payments, p => p.Method == "CA" && p.Lines.Single().SourceDocumentId == "0000000105");
        // The invoice built from the October posting carries its exempt code, and the tax table has every code the invoices use.
        Assert.Equal("100219", f.SalesInvoices.Single(i => i.InvoiceNo == "0000000099").Lines.Single().Tax.TaxCode);
        Assert.All(f.SalesInvoices.Concat(f.PurchaseInvoices).SelectMany(i => i.Lines), l => Assert.Contains(f.TaxTable, t => t.TaxCode == l.Tax.TaxCode));

        var profile = new ClientProfile();
        // Saving each non-null suggestion under its Delta number turns it into a saved entry.
        // AccountMapper prefers saved entries and does not flag them for review, so the rebuild
        // has no "Сметка" issues.
        foreach (var s in service.SuggestAccounts(DeltaTests.Demo, profile).Where(s => s.NraAccount != null))
            profile.AccountMap[s.DeltaNumber] = s.NraAccount!;
        var again = service.BuildMonth(DeltaTests.Demo, profile, 2026, 11, null);
        Assert.DoesNotContain(again.Issues, i => i.StartsWith("Сметка"));
        Assert.True(again.ControlsOk);
    }

    /// <summary>
    /// Builds a test account in which only the number and description vary.
    /// </summary>
    static DeltaAccount Account(string number, string description = "") => new(1, number, description, null, 2, true);

    [Fact]
    public void AccountMapper_prefers_the_saved_map_then_the_number_then_the_name()
    {
        var profile = new ClientProfile();
        profile.AccountMap["411/1"] = "412";
        var mapper = new AccountMapper(profile);

        // A saved map entry wins even over a matching number, and it is the only case here not
        // flagged for review.
        Assert.Equal(("412", "запазено", false), Pick(mapper.Suggest(Account("411/1"), "Клиенти")));
        Assert.Equal(("411", "по номера", true), Pick(mapper.Suggest(Account("411/2"), null)));
        // 411/2 maps to 411 but 453/1 maps to 4531, so the number rule does more than drop the
        // suffix.
        Assert.Equal(("4531", "по номера", true), Pick(mapper.Suggest(Account("453/1"), null)));
        // The number 6/9 gives no match, so the parent's name picks 629.
        Assert.Equal(("629", "по наименованието на сметката-родител", true), Pick(mapper.Suggest(Account("6/9", "Такси"), "Други финансови разходи")));
        // When nothing matches, the result is a null account that is still flagged for review.
        Assert.Equal((null, "няма съответствие", true), Pick(mapper.Suggest(Account("602", "Външни услуги"), null)));
        Assert.Equal(("Passive", "Active", "Bifunctional"), (mapper.AccountType(Account("702")), mapper.AccountType(Account("503/1")), mapper.AccountType(Account("411/1"))));

        static (string?, string, bool) Pick(AccountMapper.Suggestion s) => (s.NraAccount, s.Source, s.NeedsReview);
    }

    /// <summary>
    /// Builds partner 42, marked VAT-registered whenever a VAT number is given.
    /// </summary>
    static DeltaPartner Partner(string? bulstat, string? vat, int id = 42) => new(id, "П", null, bulstat, vat, vat != null, "София", null, null, null);

    [Fact]
    public void PartnerId_gives_each_identifier_kind_and_a_saved_override_wins()
    {
        // Spaces are removed from the bulstat before "10" is prefixed, giving kind ЕИК with no
        // review.
        Assert.Equal(new PartnerId.Result("10131234567", "ЕИК", false), PartnerId.For(Partner("131 234 567", "BG131234567"), null));
        Assert.Equal("137501010000", PartnerId.For(Partner("7501010000", null), null).Id);
        // The lower-case country prefix becomes upper case, giving "11DE123456789" as an EU VAT
        // number.
        Assert.Equal(new PartnerId.Result("11DE123456789", "ДДС номер от ЕС", false), PartnerId.For(Partner(null, "de 123456789"), null));
        // An empty bulstat with a BG VAT number takes its digits from the VAT number, but the
        // result needs review.
        Assert.Equal(("10175123456", true), (PartnerId.For(Partner("", "BG175123456"), null) is var r ? (r.Id, r.NeedsReview) : default));
        // With neither identifier, the expected id "1542" ends in the partner id 42 and needs
        // review.
        Assert.Equal(("1542", true), (PartnerId.For(Partner(null, null), null) is var q ? (q.Id, q.NeedsReview) : default));
        // The override's id is trimmed and wins over a valid bulstat without needing review.
        Assert.Equal(("13123", false), (PartnerId.For(Partner("131234567", null), new PartnerOverride { Id = " 13123 " }) is var o ? (o.Id, o.NeedsReview) : default));
    }

    [Fact]
    public void Nra_codes_for_the_demo_documents_and_accounts()
    {
        // "3" is padded to "03", while "KO" and null both give "01".
        Assert.Equal(("01", "03", "01", "01"), (Nra.InvoiceType("01"), Nra.InvoiceType("3"), Nra.InvoiceType("KO"), Nra.InvoiceType(null)));
        Assert.Equal(("CA", "NU"), Nra.PaymentMethodFor("501", "Каса в евро"));
        Assert.Equal(("BT", "PR"), Nra.PaymentMethodFor("503/1", "Разплащателна сметка в евро"));
        Assert.True(Nra.IsCashAccount("503/1") && Nra.IsCashAccount("501"));
        Assert.False(Nra.IsCashAccount("411/1"));
        Assert.Equal("Стоки", Nra.AccountNames["304"]);
        // VAT term 1 has no tax code entry.
        Assert.DoesNotContain(1, Nra.VatTermToTaxCode.Keys);
        Assert.Equal("100332", Nra.VatTermToTaxCode[9].Code);
    }
}
