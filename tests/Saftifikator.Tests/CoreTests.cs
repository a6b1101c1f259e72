/*
 * xUnit tests for the core library. They cover profile storage, copying a profile to a shared
 * folder, comparing the VAT ledger text files with a month's invoices, matching Delta databases by
 * search words, loading connection settings and filing deadlines. Most tests write under a fresh
 * folder from TempDir. The ProfileFor test also writes into this computer's own profile folder and
 * deletes it in finally. VatLine and Invoice build the fixed-width ledger lines and the one-line
 * invoices that the VAT test compares.
 */
using System.Text;
using Saftifikator.Core;
using Saftifikator.Core.Checks;
using Saftifikator.Core.Delta;
using Saftifikator.Core.Model;
using Saftifikator.Core.Nomenclature;
using Saftifikator.Core.Profile;

namespace Saftifikator.Tests;

public class CoreTests
{
    /// <summary>
    /// Each call makes a new folder named by a fresh GUID, so tests running side by side do not
    /// share files.
    /// </summary>
    internal static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "saft-" + Guid.NewGuid().ToString("N"))).FullName;

    internal static SaftHeader Header(string eik) => new()
    {
        Eik = eik, CompanyName = "Тест ООД", Address = new SaftAddress("ул. 1", "София", "1000", "BG"), Ibans = [],
        IsPartOfGroup = "5", Year = 2026, Month = 11, SoftwareCompany = "x", SoftwareId = "x", SoftwareVersion = "1",
    };

    [Fact]
    public void Profile_round_trip_keeps_map_partners_and_company_data()
    {
        // Only the TempDir root exists at this point, so the test expects Save to create the
        // 123456789 folder itself.
        var path = Path.Combine(TempDir(), "123456789", "profile.json");
        var p = new ClientProfile { Region = "BG-22", PartialCreditCoefficient = 0.45m, ExtraIbans = ["BG80BNBG96611020345678"] };
        p.AccountMap["411/1"] = "411";
        p.Partners["7"] = new PartnerOverride { Id = "15007", City = "Русе", Country = "BG", RelatedParty = true };
        p.Contact.LastName = "Петров";
        p.Ownership.IsPartOfGroup = "3";
        p.Ownership.UltimateOwnerUicBG = "999999999";
        p.Save(path);

        var back = ClientProfile.Load(path);
        Assert.Equal("411", back.AccountMap["411/1"]);
        Assert.Equal(("15007", "Русе", true), (back.Partners["7"].Id, back.Partners["7"].City, back.Partners["7"].RelatedParty));
        Assert.Equal(("Петров", "3", "999999999", "BG-22", 0.45m), (back.Contact.LastName, back.Ownership.IsPartOfGroup,
            back.Ownership.UltimateOwnerUicBG, back.Region, back.PartialCreditCoefficient));
        // A profile file that does not exist is expected to load as defaults, with IsPartOfGroup
        // "5".
        Assert.Equal("5", ClientProfile.Load(Path.Combine(TempDir(), "none.json")).Ownership.IsPartOfGroup);
    }

    [Fact]
    public void ProfileFor_copies_this_computers_profile_to_an_empty_shared_folder_once()
    {
        // The EIK is "9" plus eight random digits, for example 912345678. An empty shared folder
        // makes ProfileFor return this computer's own profile path.
        var eik = "9" + Random.Shared.Next(10_000_000, 99_999_999);
        var local = AppPaths.ProfileFor("", eik, "db");
        try
        {
            new ClientProfile { Region = "BG-01" }.Save(local);
            var shared = TempDir();
            var path = AppPaths.ProfileFor(shared, eik, "db");
            Assert.Equal(Path.Combine(shared, eik, "profile.json"), path);
            Assert.Equal("BG-01", ClientProfile.Load(path).Region);

            // The shared copy stays at BG-01 after BG-02 is saved locally, because the copy is
            // made once, into the empty shared folder.
            new ClientProfile { Region = "BG-02" }.Save(local);
            Assert.Equal("BG-01", ClientProfile.Load(AppPaths.ProfileFor(shared, eik, "db")).Region);
        }
        finally { Directory.Delete(Path.GetDirectoryName(local)!, true); }
    }

    /// <summary>
    /// The line is fixed-width. The taxpayer takes columns 0–14 and the period 15–20, and blanks
    /// run to 42. The document number takes 42–61, and blanks run to 167. Each amount then fills 15
    /// columns, right-aligned with a dot and two decimals, so 100 becomes "         100.00" at
    /// 167–181.
    /// </summary>
    static string VatLine(string taxpayer, string period, string doc, params decimal[] amounts)
    {
        var line = new StringBuilder(taxpayer.PadRight(15) + period.PadRight(6));
        line.Append(' ', 42 - line.Length).Append(doc.PadRight(20));
        line.Append(' ', 167 - line.Length);
        foreach (var a in amounts) line.Append(a.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).PadLeft(15));
        return line.ToString();
    }

    static SaftInvoice Invoice(string no, bool sale, decimal net, decimal vat)
    {
        var inv = new SaftInvoice
        {
            InvoiceNo = no, IsSale = sale, PartnerId = "10", PartnerName = "П", PartnerAddress = new SaftAddress("", "", "", "BG"),
            NraAccount = "411", InvoiceDate = new DateTime(2026, 11, 3), InvoiceType = "01", TransactionId = "1",
        };
        inv.Lines.Add(new SaftInvoiceLine("702", "0", "", 1, net, inv.InvoiceDate, "", net, true,
            new SaftTax("100", "100211", 20, null, new SaftAmount(vat))));
        return inv;
    }

    [Fact]
    public void VatFiles_reads_cp1251_files_reports_differing_documents_and_skips_another_company()
    {
        // .NET has no code page 1251 until this provider is registered, and without it
        // GetEncoding(1251) throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp1251 = Encoding.GetEncoding(1251);
        var root = TempDir();
        var month = Directory.CreateDirectory(Path.Combine(root, "11.2026")).FullName;
        File.WriteAllLines(Path.Combine(month, "PRODAGBI.txt"),
            [VatLine("BG123456789", "202611", "0000000001", 100, 20), VatLine("BG123456789", "202611", "0000000002", 50, 10)], cp1251);
        File.WriteAllLines(Path.Combine(root, "POKUPKI.txt"), [VatLine("987654321", "202611", "Ф-1 покупка", 10, 0, 2, 0, 0)], cp1251);

        var f = new SaftMonthly { Header = Header("123456789") };
        f.SalesInvoices.Add(Invoice("0000000001", true, 100, 20));
        f.SalesInvoices.Add(Invoice("0000000003", true, 70, 14));
        f.PurchaseInvoices.Add(Invoice("Ф-1 покупка", false, 10, 2));

        // The sales file holds documents 1 (100/20) and 2 (50/10), while the invoices are 1
        // (100/20) and 3 (70/14). Only 2 and 3 differ. The purchase file's taxpayer 987654321 is
        // not this company's BG123456789, so it is named in Note rather than compared. Read still
        // returns its Cyrillic document number.
        var outcome = VatFiles.Check(f, root, 2026, 11);

        var line = Assert.Single(outcome.Lines);
        Assert.StartsWith("PRODAGBI.txt", line.What);
        Assert.False(line.Ok);
        Assert.Equal(new[] { "0000000002", "0000000003" }, f.Differences.Select(d => d.Item).OrderBy(x => x));
        Assert.Contains("POKUPKI.txt", outcome.Note);
        Assert.Equal("Ф-1 покупка", VatFiles.Read(Path.Combine(root, "POKUPKI.txt"), false, out _, out _).Single().DocNumber);
    }

    [Fact]
    public void DeltaDatabaseInfo_matches_every_word_in_any_field()
    {
        // Every word must occur, ignoring case, in some field. "ооД" is in the name, "2045" is in
        // the EIK and "demo" is in "DeltaPro_Demo". "ЕАД" and "Демо_x" occur in no field, and a
        // blank query matches.
        var info = new DeltaDatabaseInfo("DeltaPro_Demo", "Демо Търговия ООД", "204567891", "Демо", "D01");
        Assert.True(info.Matches("  "));
        Assert.True(info.Matches("ооД 2045 demo"));
        Assert.False(info.Matches("демо ЕАД"));
        Assert.False(info.Matches("ООД\nДемо_x"));
    }

    [Fact]
    public void DeltaConnectionInfo_loads_from_json_and_builds_the_connection_string()
    {
        var path = Path.Combine(TempDir(), "conn.json");
        File.WriteAllText(path, """{ "server": "127.0.0.1", "port": 5432, "database": "Demo", "user": "saft", "password": "p" }""");
        var info = DeltaConnectionInfo.Load(path);
        Assert.Equal(("127.0.0.1", 5432, "Demo", false), (info.Server, info.Port, info.Database, info.WindowsAuth));
        // The server and port are joined as "server,port". That is the form the SqlConnection
        // constructor splits at the comma.
        Assert.Contains("127.0.0.1,5432", info.ConnectionString);
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidOperationException>(() => DeltaConnectionInfo.Load(path));
    }

    [Fact]
    public void Deadlines_move_a_weekend_deadline_to_monday()
    {
        // 28 February 2026 is a Saturday, so the January deadline moves to Monday 2 March. 31
        // December 2026 is a Thursday and stays.
        Assert.Equal(new DateTime(2026, 3, 2), Deadlines.Monthly(2026, 1));
        Assert.Equal(new DateTime(2026, 12, 31), Deadlines.Monthly(2026, 11));
    }
}
