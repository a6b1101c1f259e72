using Saftifikator.Core.Build;
using Saftifikator.Core.Checks;
using Saftifikator.Core.Delta;
using Saftifikator.Core.Licensing;
using Saftifikator.Core.Nomenclature;
using Saftifikator.Core.Profile;
using Saftifikator.Core.Xml;

namespace Saftifikator.Core;

/// <summary>
/// Ядрото, което ползват и GUI, и CLI: прочита Делтата, строи месеца, контролира, записва.
/// Лицензът е тук — без него записът се отказва.
/// </summary>
public sealed class SaftService
{
    readonly LicenseService _license;
    public SaftService(LicenseService license) => _license = license;
    public LicenseService License => _license;

    /// <summary>Крайните сметки от Делтата с предложение за съпоставяне — за прозореца за профила.</summary>
    public List<AccountMapper.Suggestion> SuggestAccounts(DeltaConnectionInfo conn, ClientProfile profile)
    {
        using var db = new DeltaDb(conn);
        var mapper = new AccountMapper(profile);
        var all = new DeltaReader(db).ReadAccounts();
        // наименованието по номер — за подчинените субсметки „412/1“ → наименованието на „412“
        var byNumber = all.GroupBy(a => a.Number).ToDictionary(g => g.Key, g => g.First().Description);
        return all.Where(a => a.IsLeaf)
            .Select(a => mapper.Suggest(a,
                a.Number.Contains('/') && byNumber.TryGetValue(a.Number.Split('/')[0], out var parent) ? parent : null))
            .ToList();
    }

    /// <summary>Данните на фирмата от Делтата.</summary>
    public DeltaCompany ReadCompany(DeltaConnectionInfo conn)
    {
        using var db = new DeltaDb(conn);
        return new DeltaReader(db).ReadCompany();
    }

    /// <summary>Построява и контролира един месец (още без запис).
    /// <paramref name="vatFilesRoot"/> = папката с файловете по ДДС за проверка.</summary>
    public MonthResult BuildMonth(DeltaConnectionInfo conn, ClientProfile profile, int year, int month, string? vatFilesRoot = null)
    {
        using var db = new DeltaDb(conn);
        var reader = new DeltaReader(db);
        var file = new MonthlyBuilder(reader, profile, SaftifikatorProduct.Version).Build(year, month);
        var lines = Controls.Run(file, reader, year, month);
        var vat = VatFiles.Check(file, vatFilesRoot, year, month);
        // The VAT-file lines join the control list, so ControlsOk covers them as well.
        lines.AddRange(vat.Lines);
        AppLog.Info($"Проверка {month:00}.{year} на {db.Database}: {file.Transactions.Count} контировки, " +
                    $"{file.SalesInvoices.Count} продажби, {file.PurchaseInvoices.Count} покупки, " +
                    $"{file.Payments.Count} плащания; контроли {(lines.All(c => c.Ok) ? "OK" : "С РАЗЛИКИ")}; " +
                    $"за попълване {file.Issues.Distinct().Count()}.");
        if (vat.Note != null) AppLog.Info(vat.Note);
        return new MonthResult { File = file, Controls = lines, Year = year, Month = month, VatFilesNote = vat.Note };
    }

    /// <summary>Записва XML-а и го валидира. Лицензът пази записа — при отказ се връща Refused.</summary>
    public SaveResult SaveMonthly(MonthResult result, string outputFolder)
    {
        var status = _license.Status;
        // The licence is checked before anything touches the disk, so a refusal creates no folder
        // or file.
        if (!status.CanGenerate)
        {
            AppLog.Info("Записът е отказан от лиценза: " + status.Headline);
            return new SaveResult { Refused = status.Headline + (status.Detail == null ? "" : " " + status.Detail) };
        }
        var folder = AppPaths.OutputFor(outputFolder, result.File.Header.Eik);
        Directory.CreateDirectory(folder);
        // For example, EIK 123456789, month 3 and year 2025 give "123456789_03_2025.xml". Saving
        // the same month again overwrites it.
        var path = Path.Combine(folder, $"{result.File.Header.Eik}_{result.Month:00}_{result.Year}.xml");
        // The temp name is unique and sits in the target folder, so the move is a rename. An
        // existing month file is never left half-written.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            new SaftXmlWriter().Write(result.File, tmp);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // This only matters when writing or moving failed, because a successful move leaves no
            // temp file behind.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
        // Validation runs after the file is saved, so a file that fails the XSD stays on disk and
        // its errors are returned.
        var errors = XsdValidator.Validate(path, 200);
        AppLog.Info($"Записан {path} ({new FileInfo(path).Length / 1024} KB); XSD: {(errors.Count == 0 ? "валиден" : errors.Count + " грешки")}.");
        return new SaveResult { Path = path, XsdErrors = errors };
    }
}
