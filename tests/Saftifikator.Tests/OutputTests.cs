/*
 * Writes the demo month to its two outputs and reads them back. The issues workbook goes through
 * XlsxReader and PartnersImport, and the SAF-T XML goes through XsdValidator. Each output is
 * written to a file under CoreTests.TempDir(). The XML test changes the built file before writing
 * it, to cover a payment with more than one line.
 */
using System.Xml.Linq;
using Saftifikator.Core;
using Saftifikator.Core.Export;
using Saftifikator.Core.Licensing;
using Saftifikator.Core.Profile;
using Saftifikator.Core.Xml;

namespace Saftifikator.Tests;

public class OutputTests
{
    static MonthResult Month() => new SaftService(new LicenseService()).BuildMonth(DeltaTests.Demo, new ClientProfile(), 2026, 11, null);

    static string TempFile(string name) => Path.Combine(CoreTests.TempDir(), name);

    [Fact]
    public void Issues_workbook_reads_back_and_its_filled_partner_sheet_imports()
    {
        var result = Month();
        var path = TempFile(IssuesExport.FileName(result));
        // An existing file at the path must be replaced by Write.
        File.WriteAllText(path, "an older file");
        var accounts = new List<AccountRow> { new("411/1", "Клиенти", "411", "Вземания от клиенти", "по номера", "за преглед: по номера") };
        IssuesExport.Write("Демо Търговия ООД", "204567891", result, accounts, ["ред 3, позиция 4: грешка"], path);

        var sheets = XlsxReader.Read(path);
        Assert.Equal(["За попълване", "Партньори", "Сметки", "Проверки", "Схема на НАП"], sheets.Select(s => s.Name));
        // The third row of the accounts sheet carries the six cells of the given account row, in
        // order.
        Assert.Equal(["411/1", "Клиенти", "411", "Вземания от клиенти", "по номера", "за преглед: по номера"], sheets[2].Rows[2]);
        // The checks sheet repeats the seven sales documents read from the diary.
        Assert.Equal("7", sheets[3].Rows.Single(r => r.Length > 0 && r[0] == "Дневник продажби: брой документи")[1]);

        var data = PartnersImport.Read(path);
        Assert.Equal("204567891", data.Eik);
        var ivan = data.Rows.Single(r => r.Name == "Иван Георгиев");
        Assert.Equal((5, "155", "Русе"), (ivan.Code, ivan.Id, ivan.City));
        var review = result.File.PartnerReviews.Single(p => p.CompanyID == 4);
        // Partner 4 has no city in the database. Matching its review against the imported rows
        // gives an empty city rather than null.
        Assert.Equal("", PartnersImport.Match(data.Rows, review)!.City);
    }

    [Fact]
    public void The_month_file_of_the_demo_database_is_valid_and_a_damaged_copy_is_not()
    {
        var path = TempFile("204567891_11_2026.xml");
        var file = Month().File;
        file.Payments[0].Lines.Add(file.Payments[0].Lines[0]);   // a payment with two lines
        new SaftXmlWriter().Write(file, path);
        Assert.Empty(XsdValidator.Validate(path, 200));
        var payments = XDocument.Load(path).Descendants().Single(e => e.Name.LocalName == "Payments");
        // The first child of Payments must equal the number of Payment elements after the extra
        // line was added.
        Assert.Equal(payments.Elements().Count(e => e.Name.LocalName == "Payment").ToString(), payments.Elements().First().Value);

        var damaged = File.ReadAllText(path).Replace("<nsSAFT:AccountID>411</nsSAFT:AccountID>", "<nsSAFT:AccountID>41A</nsSAFT:AccountID>")
            .Replace("<nsSAFT:DefaultCurrencyCode>EUR</nsSAFT:DefaultCurrencyCode>", "<nsSAFT:DefaultCurrencyCode>BGN</nsSAFT:DefaultCurrencyCode>");
        File.WriteAllText(path, damaged);
        var errors = XsdValidator.Validate(path, 200);
        // A non-numeric AccountID and the BGN currency produce more than two errors, each starting
        // with a line and position.
        Assert.True(errors.Count > 2);
        Assert.Matches(@"^ред \d+, позиция \d+: ", errors[0]);
        // The second argument caps how many errors are returned.
        Assert.Equal(2, XsdValidator.Validate(path, 2).Count);
    }
}
