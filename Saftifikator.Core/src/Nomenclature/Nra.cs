namespace Saftifikator.Core.Nomenclature;

/// <summary>
/// The НАП nomenclatures of SAF-T that the file uses: accounts, VAT tax codes, invoice types and the
/// payment method and mechanism.
/// </summary>
public static class Nra
{
    /// <summary>НАП account code → name, from the embedded NraAccounts.txt ("code;name" lines).</summary>
    public static readonly IReadOnlyDictionary<string, string> AccountNames = LoadAccounts();

    public static readonly HashSet<string> Accounts = new(AccountNames.Keys);

    /// <summary>
    /// Делта Про VatTermID → (НАП tax code, description, percentage). VatTermID 1 is "no VAT" and is not here.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, (string Code, string Description, decimal? Percentage)> VatTermToTaxCode = new Dictionary<int, (string, string, decimal?)>
    {
        [2] = ("100211", "Облагаеми доставки със ставка 20 %", 20m),
        [3] = ("100213", "Облагаеми доставки със ставка 9 %", 9m),
        [4] = ("100214", "Доставки със ставка 0 % по глава трета от ЗДДС", 0m),
        [5] = ("100215", "ВОД на стоки", 0m),
        [6] = ("100219", "Освободени доставки и освободени ВОП", null),
        [7] = ("100331", "Получени доставки с право на пълен данъчен кредит", null),
        [8] = ("100330", "Получени доставки без право на данъчен кредит или без данък", null),
        [9] = ("100332", "Получени доставки с право на частичен данъчен кредит", null),
        [10] = ("100212", "ВОП", 20m),
        [11] = ("100217", "Услуги с място на изпълнение в друга държава членка", null),
    };

    static readonly HashSet<string> InvoiceTypes =
        ["01", "02", "03", "04", "05", "07", "09", "11", "12", "13", "23", "29", "81", "82", "91", "92", "93", "94", "95"];

    static Dictionary<string, string> LoadAccounts()
    {
        using var stream = typeof(Nra).Assembly.GetManifestResourceStream("Saftifikator.Core.Nomenclature.NraAccounts.txt")!;
        using var reader = new StreamReader(stream);
        var names = new Dictionary<string, string>();
        while (reader.ReadLine() is { } line)
        {
            var semi = line.IndexOf(';');
            if (line.StartsWith('#') || semi <= 0) continue;
            names[line[..semi]] = line[(semi + 1)..];
        }
        return names;
    }

    /// <summary>Каса (501, 502) and bank (503, 504) accounts, sub-accounts included.</summary>
    public static bool IsCashAccount(string number)
    {
        var head = PartnerId.Digits(number.Split('/')[0]);
        return head.Length >= 3 && head[..3] is "501" or "502" or "503" or "504";
    }

    /// <summary>The payment method (CA cash, BT bank transfer) and mechanism (NU cash, PR transfer) of a cash or bank account.</summary>
    public static (string Method, string Mechanism) PaymentMethodFor(string accountNumber, string? accountDescription)
    {
        var head = PartnerId.Digits(accountNumber.Split('/')[0]);
        return head.StartsWith("501") || head.StartsWith("502")
               || (accountDescription ?? "").StartsWith("Каса", StringComparison.CurrentCultureIgnoreCase)
            ? ("CA", "NU")
            : ("BT", "PR");
    }

    /// <summary>The НАП invoice type of a Делта Про document type code (the VAT diary codes); anything else is an invoice, 01.</summary>
    public static string InvoiceType(string? docTypeCode)
    {
        var code = PartnerId.Digits(docTypeCode).PadLeft(2, '0');
        return InvoiceTypes.Contains(code) ? code : "01";
    }
}
