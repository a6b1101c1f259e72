/*
 * Compares one month of a file's figures with the books read from Делта Про and reports the
 * outcome in two ways. Run returns control lines, each holding the file's figure, Делта's figure
 * and a pass flag. These cover trial-balance totals, the sales and purchase journals and the GL
 * debit/credit balance. As a side effect, account and document mismatches are appended to the
 * file's Differences and Issues lists. Individual issue texts are capped at OnScreen, and the
 * remainder is summarised through More.
 */
using Saftifikator.Core.Delta;
using Saftifikator.Core.Model;

namespace Saftifikator.Core.Checks;

/// <summary>
/// The cross checks against Делта Про. Each one compares the file’s totals with
/// Делта Про's own books. Делта Про is only read; the differences found are added to the file's
/// difference and issue lists.
/// </summary>
public static class Controls
{
    /// <summary>
    /// Cap on per-document issue messages; every mismatched document still goes to Differences.
    /// </summary>
    public const int OnScreen = 20;

    /// <summary>
    /// Summary issue for items past the cap, e.g. 27 mismatched documents give count 7.
    /// </summary>
    public static string More(int count, string what)
        => $"Има още {count} {what} — всички са в „Експорт в Excel“, лист „Разлики“.";

    /// <summary>
    /// One control line: <paramref name="Ours"/> is what the file carries,
    /// <paramref name="Delta"/> is what Делта Про (its report or journal) says.
    /// </summary>
    public sealed record Line(string What, decimal Ours, decimal Delta, bool Ok)
    {
        /// <summary>
        /// Positive when the file carries more than Делта, e.g. Ours 100.00 and Delta 99.50 give
        /// 0.50.
        /// </summary>
        public decimal Diff => Ours - Delta;
    }

    /// <summary>
    /// Appends to f.Differences and f.Issues on every call, so running it twice for the same file
    /// repeats those entries.
    /// </summary>
    public static List<Line> Run(SaftMonthly f, DeltaReader delta, int year, int month)
    {
        var from = new DateTime(year, month, 1);
        // to is the first day of the next month (month 12 rolls into January); the turnover report
        // gets the inclusive end to minus one day, while the diaries get to itself.
        var to = from.AddMonths(1);
        var lines = new List<Line>();

        // ── Trial balance: our opening/closing vs Делта's ─────────────────
        var report = delta.ReadDeltaTurnoverReport(from, to.AddDays(-1))
                          .ToDictionary(r => r.Number, r => r);

        // A positive balance counts as debit and a negative one as credit, so the file's totals
        // are split per account by sign; Делта's come from its separate start/end columns. The
        // dictionary above throws if Делта returns one account number twice.
        decimal ourD = 0, ourC = 0, ourEndD = 0, ourEndC = 0;
        decimal deltaD = 0, deltaC = 0, deltaEndD = 0, deltaEndC = 0;
        int mismatched = 0;

        foreach (var a in f.Accounts)
        {
            if (a.Opening >= 0) ourD += a.Opening;
            else                ourC += -a.Opening;

            if (a.Closing >= 0) ourEndD += a.Closing;
            else                ourEndC += -a.Closing;

            // Accounts missing from the report still count in the file's totals but get no
            // per-account comparison here; the ghost loop below catches them if they hold a
            // balance.
            if (!report.TryGetValue(a.DeltaNumber, out var d))
                continue;
            var deltaClosing = d.EndDebit - d.EndCredit;
            // Half-cent threshold, e.g. 100.004 against 100.000 passes, 100.006 is a mismatch.
            if (Math.Abs(deltaClosing - a.Closing) > 0.005m)
            {
                mismatched++;
                f.Differences.Add(new Difference("Оборотна ведомост", "сметка",
                    $"{a.DeltaNumber} {a.Description}", a.Closing, null, deltaClosing, null,
                    "крайно салдо (дебитно +, кредитно −)"));
            }
        }
        // Sums every report row, including accounts the file lacks, so such an account moves both
        // these totals and adds a Difference below.
        foreach (var d in report.Values)
        {
            deltaD += d.StartDebit;
            deltaC += d.StartCredit;
            deltaEndD += d.EndDebit;
            deltaEndC += d.EndCredit;
        }
        // Accounts with a balance in Делта that the file does not carry at all.
        foreach (var extra in report.Values
                                    .Where(r => !f.Accounts.Select(a => a.DeltaNumber).ToHashSet().Contains(r.Number)
                                                && Math.Abs(r.EndDebit - r.EndCredit) > 0.005m))
            f.Differences.Add(new Difference("Оборотна ведомост", "сметка", extra.Number, null, null,
                extra.EndDebit - extra.EndCredit, null,
                "има салдо в Делта Про, но не е във файла (няма съответствие по НАП?)"));
        // Inverse of the previous loop: file accounts with a non-zero closing balance that have no
        // row in Делта's report.
        foreach (var ghost in f.Accounts.Where(a => !report.ContainsKey(a.DeltaNumber) && Math.Abs(a.Closing) > 0.005m))
            f.Differences.Add(new Difference("Оборотна ведомост", "сметка", $"{ghost.DeltaNumber} {ghost.Description}", ghost.Closing, null, null, null,
                "във файла е със салдо, но я няма в оборотната ведомост на Делта Про"));

        lines.Add(new Line("Оборотна ведомост: Σ начални дебитни салда", ourD, deltaD, Tol(ourD, deltaD)));
        lines.Add(new Line("Оборотна ведомост: Σ начални кредитни салда", ourC, deltaC, Tol(ourC, deltaC)));
        lines.Add(new Line("Оборотна ведомост: Σ крайни дебитни салда", ourEndD, deltaEndD, Tol(ourEndD, deltaEndD)));
        lines.Add(new Line("Оборотна ведомост: Σ крайни кредитни салда", ourEndC, deltaEndC, Tol(ourEndC, deltaEndC)));
        // Count control: Ours is the mismatch count and Delta is fixed at 0, so it passes only
        // when no account differs.
        lines.Add(new Line("Оборотна ведомост: сметки с различно крайно салдо", mismatched, 0, mismatched == 0));

        // ── Sales and purchase journals: count, base, VAT ─────────────────
        var sales = delta.ReadSalesDiary(from, to, "453/2");
        // Document counts must match exactly; base and VAT totals use the one-cent tolerance.
        lines.Add(new Line("Дневник продажби: брой документи", f.SalesInvoices.Count, sales.Count, f.SalesInvoices.Count == sales.Count));
        var sBase = f.SalesInvoices.Sum(i => i.NetTotal);
        var sVat = f.SalesInvoices.Sum(i => i.VatTotal);
        lines.Add(new Line("Дневник продажби: данъчна основа", sBase, sales.Sum(s => s.Base), Tol(sBase, sales.Sum(s => s.Base))));
        lines.Add(new Line("Дневник продажби: ДДС", sVat, sales.Sum(s => s.Vat), Tol(sVat, sales.Sum(s => s.Vat))));

        var purchases = delta.ReadPurchaseDiary(from, to, "453/1");
        lines.Add(new Line("Дневник покупки: брой документи", f.PurchaseInvoices.Count, purchases.Count, f.PurchaseInvoices.Count == purchases.Count));
        var pBase = f.PurchaseInvoices.Sum(i => i.NetTotal);
        var pVat = f.PurchaseInvoices.Sum(i => i.VatTotal);
        lines.Add(new Line("Дневник покупки: данъчна основа", pBase, purchases.Sum(s => s.Base), Tol(pBase, purchases.Sum(s => s.Base))));
        lines.Add(new Line("Дневник покупки: ДДС", pVat, purchases.Sum(s => s.Vat), Tol(pVat, purchases.Sum(s => s.Vat))));

        // ── Document by document, not only totals ──
        var byDocument = f.SalesInvoices.Concat(f.PurchaseInvoices)
                          .Where(i => Math.Abs(i.NetTotal - i.DiaryBase) > 0.005m || Math.Abs(i.VatTotal - i.DiaryVat) > 0.005m)
                          .ToList();
        // Compares each document with its own diary figures, catching offsetting errors the sums
        // hide, e.g. +5.00 on one invoice and −5.00 on another.
        lines.Add(new Line("Документи с разлика спрямо дневниците", byDocument.Count, 0, byDocument.Count == 0));
        foreach (var d in byDocument)
            f.Differences.Add(new Difference(d.IsSale ? "Дневник продажби" : "Дневник покупки", "документ", d.InvoiceNo,
                d.NetTotal, d.VatTotal, d.DiaryBase, d.DiaryVat, "контировка " + d.TransactionId));
        foreach (var d in byDocument.Take(OnScreen))
            f.Issues.Add($"Документ {d.InvoiceNo} ({(d.IsSale ? "продажби" : "покупки")}, контировка {d.TransactionId}): във файла основа {d.NetTotal:0.00} и ДДС {d.VatTotal:0.00}, " +
                         $"в дневника на Делта {d.DiaryBase:0.00} и {d.DiaryVat:0.00} — съобщете на поддръжката.");
        if (byDocument.Count > OnScreen)
            f.Issues.Add(More(byDocument.Count - OnScreen, "документа с разлика спрямо дневниците"));

        // ── GL debit/credit balance of the file's transactions ─────
        var gd = f.Transactions.SelectMany(t => t.Lines).Where(l => l.IsDebit).Sum(l => l.Amount.Amount);
        var gc = f.Transactions.SelectMany(t => t.Lines).Where(l => !l.IsDebit).Sum(l => l.Amount.Amount);
        lines.Add(new Line("GL: общ дебит = общ кредит", gd, gc, Tol(gd, gc)));

        return lines;
    }

    /// <summary>
    /// Strictly under one cent: a difference of 0.009 passes, 0.01 fails.
    /// </summary>
    static bool Tol(decimal a, decimal b) => Math.Abs(a - b) < 0.01m;
}
