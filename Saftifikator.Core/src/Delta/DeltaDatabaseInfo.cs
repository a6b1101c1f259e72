namespace Saftifikator.Core.Delta;

/// <summary>
/// Информацията, чрез която една база на Делта се разпознава: име на базата, фирма, ЕИК,
/// наименование (Title) и код.
/// </summary>
public sealed record DeltaDatabaseInfo(string Database, string Company, string Eik, string Title = "", string Code = "")
{
    /// <summary>
    /// Това, с което потребителят разпознава базата: Title, ако го има, иначе фирмата.
    /// </summary>
    public string DisplayName => Title.Length > 0 ? Title : Company;

    /// <summary>
    /// "Title — фирма", когато и двете са налични и се различават; иначе DisplayName.
    /// </summary>
    public string NameWithCompany =>
        Title.Length > 0 && Company.Length > 0
        && !string.Equals(Title, Company, StringComparison.CurrentCultureIgnoreCase)
            ? $"{Title} — {Company}"
            : DisplayName;

    public bool Matches(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }
        // Newlines separate the fields, so a filter word cannot match across the boundary of two
        // fields.
        var haystack = $"{Title}\n{Company}\n{Eik}\n{Code}\n{Database}";
        // Splitting on null breaks on any whitespace; every word must be found somewhere, in any
        // order.
        foreach (var word in filter.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (haystack.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return false;
            }
        }
        return true;
    }

    public override string ToString()
    {
        // With no Title and no company, only the database name is left to identify the entry.
        if (DisplayName.Length == 0)
        {
            return Database;
        }
        return Eik.Length > 0
            ? $"{NameWithCompany} ({Eik}) — {Database}"
            : $"{NameWithCompany} — {Database}";
    }
}
