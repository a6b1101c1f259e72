using Saftifikator.Core.Delta;
using Saftifikator.Core.Profile;

namespace Saftifikator.Core.Nomenclature;

/// <summary>
/// The partner identifier НАП asks for: "10" + ЕИК, "11" + EU VAT number, "13" + ЕГН or "15" + an internal code.
/// </summary>
public static class PartnerId
{
    /// <param name="Id">The identifier for the file.</param>
    /// <param name="Reason">Where it came from, for the user.</param>
    /// <param name="NeedsReview">The program had to guess it.</param>
    public sealed record Result(string Id, string Reason, bool NeedsReview);

    public static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>The company's own identifier.</summary>
    public static string Own(string bulstat) => "10" + Digits(bulstat);

    /// <summary>A saved override first, then what Делта Про holds for the partner.</summary>
    public static Result For(DeltaPartner partner, PartnerOverride? saved)
    {
        if (!string.IsNullOrWhiteSpace(saved?.Id)) return new(saved!.Id!.Trim(), "зададен в профила", false);

        var eik = Digits(partner.Bulstat);
        if (eik.Length is 9 or 13) return new("10" + eik, "ЕИК", false);
        if (eik.Length == 10) return new("13" + eik, "ЕГН", false);

        var vat = (partner.VatNumber ?? "").Replace(" ", "").ToUpperInvariant();
        if (vat.Length > 2 && char.IsLetter(vat[0]) && char.IsLetter(vat[1]))
            return vat.StartsWith("BG")
                ? new("10" + Digits(vat), "ЕИК, взет от ДДС номера", true)
                : new("11" + vat, "ДДС номер от ЕС", false);

        return new("15" + partner.CompanyID, "вътрешен код — няма ЕИК", true);
    }
}
