using System.Globalization;
using System.Text;
using Saftifikator.Core.Model;

namespace Saftifikator.Core.Checks;

/// <summary>
/// Сверява ДДС дневниците, които Делта Про записва като PRODAGBI.txt и POKUPKI.txt,
/// с фактурите в SAF-T файла. Полетата са с фиксирана ширина, сумите са по 15 знака
/// с десетична точка. Файловете се четат в cp1251 от папка root или от подпапката за месеца.
/// </summary>
public static class VatFiles
{
    static readonly Encoding Cp1251 = GetCp1251();

    static Encoding GetCp1251()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // иначе cp1251 не е вграден в .NET
        return Encoding.GetEncoding(1251);
    }

    const int OnScreen = 10, PeriodAt = 15, DocNoAt = 42, DocNoLen = 20, AmountsAt = 167, AmountLen = 15;

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microinvest", "Delta Pro");

    public static Outcome Check(SaftMonthly f, string root, int year, int month)
    {
        var lines = new List<Controls.Line>();
        root = string.IsNullOrWhiteSpace(root) ? DefaultRoot : root;
        var skipped = new List<string>();

        (string Name, bool IsSale, List<SaftInvoice> Ours)[] files =
        [
            ("POKUPKI.txt", false, f.PurchaseInvoices),
            ("PRODAGBI.txt", true, f.SalesInvoices),
        ];
        foreach (var (name, isSale, ours) in files)
        {
            var path = Find(root, name, year, month);
            // A file found in neither folder is skipped without any note.
            if (path == null) continue;

            List<Row> other;
            string taxpayer, period;
            try { other = Read(path, isSale, out taxpayer, out period); }
            catch (Exception ex)
            {
                AppLog.Error("ДДС файлът " + path + " не се чете", ex);
                skipped.Add(name + " не се чете и не е сверен.");
                continue;
            }

            // Файл за друг месец или друга фирма не се сверява, а само се отбелязва.
            if (other.Count > 0 && (period != $"{year:0000}{month:00}" || !SameCompany(taxpayer, f.Header.Eik)))
            {
                skipped.Add(name + " в " + Path.GetDirectoryName(path) + " е за друга фирма или друг месец и не е сверен.");
                continue;
            }

            var written = File.GetLastWriteTime(path);
            var label = $"{name}, записан от Делта Про на {written:dd.MM.yyyy HH:mm}";
            // The numbers are trimmed and the amounts rounded to two places so that they compare
            // exactly with the parsed file rows.
            var mine = ours.Select(i => new Row(i.InvoiceNo.Trim(), Math.Round(i.NetTotal, 2), Math.Round(i.VatTotal, 2))).ToList();
            var (onlyFile, onlyOurs) = Diff(other, mine);
            lines.Add(new Controls.Line(label, mine.Count, other.Count, onlyFile.Count == 0 && onlyOurs.Count == 0));
            var kind = isSale ? "продажби" : "покупки";
            foreach (var o in onlyFile) f.Differences.Add(new Difference(name, "документ", o.DocNumber,
                null, null, o.Base, o.Vat, $"{kind}: има го в {name}, но не и в SAF-T файла"));
            foreach (var o in onlyOurs) f.Differences.Add(new Difference(name, "документ", o.DocNumber,
                o.Base, o.Vat, null, null, $"{kind}: има го в SAF-T файла, но не и в {name}"));
            foreach (var o in onlyFile.Take(OnScreen))
                f.Issues.Add($"Документ {o.DocNumber} ({kind}, основа {o.Base:0.00}, ДДС {o.Vat:0.00}) го има в {name}, но не и в SAF-T файла.");
            foreach (var o in onlyOurs.Take(OnScreen))
                f.Issues.Add($"Документ {o.DocNumber} ({kind}, основа {o.Base:0.00}, ДДС {o.Vat:0.00}) го има в SAF-T файла, но не и в {name}.");
            // Only the first ten of each side are listed, and the rest are counted. For example,
            // 14 file-only and 3 ours-only give 4 hidden.
            var hidden = Math.Max(0, onlyFile.Count - OnScreen) + Math.Max(0, onlyOurs.Count - OnScreen);
            if (hidden > 0) f.Issues.Add(Controls.More(hidden, "документа с разлика спрямо " + name));

            if (onlyFile.Count + onlyOurs.Count > 0)
                f.Issues.Add($"{name} е записан на {written:dd.MM.yyyy HH:mm}. Ако оттогава в Делта Про са въвеждани или местени документи за {month:00}.{year}, " +
                             "запишете дневниците отново от Делта Про и натиснете „Провери“; ако не са — съобщете на поддръжката.");
        }
        // The note is null when every file that could be read was also checked.
        return new Outcome(lines, skipped.Count == 0 ? null : string.Join(" ", skipped));
    }

    /// <summary>Търси файла първо в подпапката за месеца (ММ.ГГГГ), после в root; null, ако го няма.</summary>
    public static string? Find(string root, string name, int year, int month)
    {
        try
        {
            // The month folder wins over root, so root/03.2025 is searched before root itself.
            foreach (var dir in new[] { Path.Combine(root, $"{month:00}.{year:0000}"), root })
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
        }
        catch (Exception ex) { AppLog.Error("Папката с ДДС файловете не се чете", ex); }
        return null;
    }

    public sealed record Row(string DocNumber, decimal Base, decimal Vat);

    /// <summary>
    /// Чете редовете на файла: номер на документа, данъчна основа и ДДС.
    /// Данъкоплатецът и периодът се взимат от първия прочетен ред.
    /// </summary>
    public static List<Row> Read(string path, bool isSale, out string taxpayer, out string period)
    {
        taxpayer = period = "";
        var rows = new List<Row>();
        // Без указано кодиране файлът се чете като UTF-8 и кирилицата в cp1251 се разваля.
        foreach (var line in File.ReadAllLines(path, Cp1251))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var r = ParseLine(line, isSale, out var tp, out var per);
            if (r == null) continue;
            // Only the first accepted row sets taxpayer and period. Later rows are not compared
            // with it.
            if (rows.Count == 0) { taxpayer = tp; period = per; }
            rows.Add(r);
        }
        return rows;
    }

    /// <summary>По един ред от ДДС файла; null, ако редът е твърде къс.</summary>
    public static Row? ParseLine(string line, bool isSale, out string taxpayer, out string period)
    {
        taxpayer = period = "";
        var nAmounts = isSale ? 2 : 5;
        // The minimum length is 167 + 2*15 = 197 characters for sales and 167 + 5*15 = 242 for
        // purchases. Shorter lines are skipped.
        if (line.Length < AmountsAt + nAmounts * AmountLen) return null;
        taxpayer = line[..PeriodAt].Trim();
        period = line.Substring(PeriodAt, 6).Trim();
        var docNo = line.Substring(DocNoAt, DocNoLen).Trim();
        // An amount that does not parse counts as zero, and the row is still kept.
        decimal Amount(int i) => decimal.TryParse(line.Substring(AmountsAt + i * AmountLen, AmountLen).Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        // For purchases the base is amounts 0, 1 and 3, and the VAT is amounts 2 and 4. Sales use
        // only the first two amounts.
        return isSale
            ? new Row(docNo, Amount(0), Amount(1))
            : new Row(docNo, Amount(0) + Amount(1) + Amount(3), Amount(2) + Amount(4));
    }

    /// <summary>
    /// Сравнява по точно съвпадение на номер, основа и ДДС; повтарящите се редове се сдвояват поотделно.
    /// </summary>
    public static (List<Row> OnlyFile, List<Row> OnlyOurs) Diff(IEnumerable<Row> file, IEnumerable<Row> ours)
    {
        // Records compare by value, so each distinct row is counted. A document that appears twice
        // on both sides pairs off twice, and a third copy in the file stays unmatched.
        var left = file.GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count());
        var onlyOurs = new List<Row>();
        foreach (var r in ours)
        {
            // Example: the file has ("1", 100, 20) twice and ours has it once, so one copy is left
            // on the file side.
            if (left.TryGetValue(r, out var c) && c > 0) left[r] = c - 1;
            else onlyOurs.Add(r);
        }
        // Rows with a count still above zero are expanded back, so duplicates are reported as
        // separate entries.
        return (left.SelectMany(kv => Enumerable.Repeat(kv.Key, kv.Value)).ToList(), onlyOurs);
    }

    static bool SameCompany(string taxpayer, string eik)
    {
        var t = new string(taxpayer.Where(char.IsDigit).ToArray());
        var e = new string(eik.Where(char.IsDigit).ToArray());
        // Only the digits are compared. A suffix match also counts, so extra leading digits on
        // either side still match. An empty digit string never matches.
        return t.Length > 0 && e.Length > 0 && (t == e || t.EndsWith(e) || e.EndsWith(t));
    }

    public sealed record Outcome(List<Controls.Line> Lines, string? Note);
}
