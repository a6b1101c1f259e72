using Saftifikator.Core.Delta;
using Saftifikator.Core.Profile;

namespace Saftifikator.Core.Nomenclature;

/// <summary>
/// Suggests the НАП account of a Делта Про account: the company's saved map first, then the account number,
/// then the name of the account or of its parent.
/// </summary>
public sealed class AccountMapper(ClientProfile profile)
{
    /// <param name="NraAccount">Null when nothing was found.</param>
    /// <param name="NeedsReview">Every suggestion that is not from the saved map.</param>
    public sealed record Suggestion(string DeltaNumber, string DeltaDescription, string? NraAccount, string Source, bool NeedsReview);

    public Suggestion Suggest(DeltaAccount account, string? parentDescription)
    {
        if (profile.AccountMap.TryGetValue(account.Number, out var saved))
            return new(account.Number, account.Description, saved, "запазено", false);

        // 453/1 → 4531 before 453; 411/1 → 411; 6021 → 602.
        var head = PartnerId.Digits(account.Number.Split('/')[0]);
        foreach (var candidate in new[] { PartnerId.Digits(account.Number) }
                     .Concat(Enumerable.Range(3, Math.Max(0, head.Length - 2)).Reverse().Select(n => head[..n])))
            if (Nra.Accounts.Contains(candidate))
                return new(account.Number, account.Description, candidate, "по номера", true);

        foreach (var (name, source) in new[] { (account.Description, "по наименованието"), (parentDescription, "по наименованието на сметката-родител") })
        {
            var found = Nra.AccountNames.FirstOrDefault(n => string.Equals(n.Value, name?.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (found.Key is not null) return new(account.Number, account.Description, found.Key, source, true);
        }
        return new(account.Number, account.Description, null, "няма съответствие", true);
    }

    /// <summary>The SAF-T account type by the НАП account class: capital and revenue accounts are passive, settlements both.</summary>
    public string AccountType(DeltaAccount account)
    {
        var nra = Suggest(account, null).NraAccount ?? PartnerId.Digits(account.Number);
        return nra.Length == 0 ? "Bifunctional" : nra[0] switch
        {
            '1' or '7' => "Passive",
            '2' or '3' or '5' or '6' => "Active",
            _ => "Bifunctional",
        };
    }
}
