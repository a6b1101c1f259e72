using System.Text.Json;

namespace Saftifikator.Core.Profile;

/// <summary>
/// What one company's user filled in for НАП and Делта Про does not hold, as one JSON file: the account map,
/// the partners, the contact, the ownership and the rest of the company tab.
/// </summary>
public sealed class ClientProfile
{
    /// <summary>Делта Про account number → НАП account.</summary>
    public Dictionary<string, string> AccountMap { get; set; } = new();
    /// <summary>By Делта Про CompanyID.</summary>
    public Dictionary<string, PartnerOverride> Partners { get; set; } = new();
    public ContactData Contact { get; set; } = new();
    public OwnershipData Ownership { get; set; } = new();
    /// <summary>BG-01 … BG-28; null when not chosen.</summary>
    public string? Region { get; set; }
    /// <summary>IBANs beside the ones in Делта Про.</summary>
    public List<string> ExtraIbans { get; set; } = [];
    /// <summary>Делта Про account number → a 6-digit НАП tax code.</summary>
    public Dictionary<string, string> TaxCodeByAccount { get; set; } = new();
    public decimal? PartialCreditCoefficient { get; set; }

    public sealed class ContactData
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Telephone { get; set; }
        public string? Email { get; set; }
    }

    public sealed class OwnershipData
    {
        /// <summary>1–5 as the company tab lists them; 5 = not part of a group.</summary>
        public string IsPartOfGroup { get; set; } = "5";
        public List<string> BeneficialOwnerNamesCyrillic { get; set; } = [];
        public List<string> BeneficialOwnerEgns { get; set; } = [];
        public string? UltimateOwnerNameCyrillicBG { get; set; }
        public string? UltimateOwnerUicBG { get; set; }
        public string? UltimateOwnerNameCyrillicForeign { get; set; }
        public string? UltimateOwnerNameLatinForeign { get; set; }
        public string? UltimateOwnerCountry { get; set; }
    }

    /// <summary>A missing file gives an empty profile.</summary>
    public static ClientProfile Load(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<ClientProfile>(File.ReadAllText(path)) ?? new ClientProfile()
        : new ClientProfile();

    /// <summary>Writes the whole profile and returns it as saved.</summary>
    public ClientProfile Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        return this;
    }
}

/// <summary>What the user set for one partner, over what Делта Про has.</summary>
public sealed class PartnerOverride
{
    public string? Id { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public bool RelatedParty { get; set; }
}
