using Saftifikator.Core.Model;
using Line = Saftifikator.Core.Checks.Controls.Line;

namespace Saftifikator.Core;

/// <summary>Резултат от месеца — за екрана: файл + контроли.</summary>
public sealed class MonthResult
{
    public required SaftMonthly File { get; init; }
    public required List<Line> Controls { get; init; }
    public required int Year { get; init; }
    public required int Month { get; init; }
    /// <summary>Недостатъците без дубликати.</summary>
    public List<string> Issues => File.Issues.Distinct().ToList();
    /// <summary>
    /// An empty control list counts as OK.
    /// </summary>
    public bool ControlsOk => Controls.All(c => c.Ok);
    /// <summary>Бележка от проверката на файловете по ДДС (ако има).</summary>
    public string? VatFilesNote { get; init; }
}

/// <summary>Резултат от записа.</summary>
public sealed class SaveResult
{
    public string? Path { get; init; }
    public List<string> XsdErrors { get; init; } = new();
    /// <summary>Записът е отказан (лицензът не го позволява).</summary>
    public string? Refused { get; init; }
    /// <summary>Записан е и мине XSD-валидация.</summary>
    public bool Ok => Path is not null && XsdErrors.Count == 0 && Refused is null;
}
