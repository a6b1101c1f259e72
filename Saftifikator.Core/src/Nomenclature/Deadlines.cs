namespace Saftifikator.Core.Nomenclature;

/// <summary>When a file has to reach НАП.</summary>
public static class Deadlines
{
    /// <summary>The last day of the month after the period; a Saturday or Sunday moves it to the next Monday.</summary>
    public static DateTime Monthly(int year, int month)
    {
        var last = new DateTime(year, month, 1).AddMonths(2).AddDays(-1);
        return last.DayOfWeek switch
        {
            DayOfWeek.Saturday => last.AddDays(2),
            DayOfWeek.Sunday => last.AddDays(1),
            _ => last,
        };
    }
}
