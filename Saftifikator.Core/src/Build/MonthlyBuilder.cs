/*
 * Builds a monthly SAF-T model for one company straight from the source database read through
 * DeltaReader, combined with the settings in ClientProfile. Build reads the company, chart of
 * accounts and the month's entries, then maps every account to the NRA nomenclature through
 * AccountMapper. It then fills, in order, accounts, partners, transactions, the tax table, sales
 * and purchase invoices from the VAT diaries, and payments. Problems go into the model's Issues
 * list, so the caller still gets a model to show. Build stores the company name in _ownName, which
 * BuildInvoice reads for invoices to the placeholder partner, so BuildInvoice depends on Build
 * having run first.
 */
using Saftifikator.Core.Delta;
using Saftifikator.Core.Model;
using Saftifikator.Core.Nomenclature;
using Saftifikator.Core.Profile;

namespace Saftifikator.Core.Build;

/// <summary>
/// Monthly SAF-T — програмно, без Excel.
/// </summary>
public sealed class MonthlyBuilder
{
    /// <summary>
    /// Source of every read; each Build call queries it again and keeps no cache between calls.
    /// </summary>
    private readonly DeltaReader _delta;
    private readonly ClientProfile _profile;
    /// <summary>
    /// Built once from the same profile, so its suggestions follow the profile's mapping settings
    /// for every month built with this instance.
    /// </summary>
    private readonly AccountMapper _mapper;
    /// <summary>
    /// Copied into the header's SoftwareVersion field and nowhere else.
    /// </summary>
    private readonly string _softwareVersion;

    /// <summary>
    /// Keeps its dependencies and derives the account mapper from the profile, so the mapper and
    /// the builder always see the same client settings.
    /// </summary>
    public MonthlyBuilder(DeltaReader delta, ClientProfile profile, string softwareVersion)
    {
        _delta = delta;
        _profile = profile;
        _mapper = new AccountMapper(profile);
        _softwareVersion = softwareVersion;
    }

    /// <summary>Собствено име на фирмата, прочетено от базата.</summary>
    private string _ownName = "";

    /// <summary>
    /// year and month must form a valid date or the DateTime constructor throws; data gaps do not
    /// throw but are reported through model.Issues.
    /// </summary>
    public SaftMonthly Build(int year, int month)
    {
        // start is the first day of the month, next is the first day of the following month and is
        // used as the exclusive bound for entries and diaries, and end is the month's last day,
        // used as the inclusive bound for turnovers; for month 12, next rolls into January of the
        // following year and end is the 31st.
        var start = new DateTime(year, month, 1);
        var next = start.AddMonths(1);
        var end = next.AddDays(-1);

        var company = _delta.ReadCompany();
        // ownId is the company's own identifier and serves as the fallback party for entries,
        // lines and payments that have no single partner.
        var ownId = PartnerId.Own(company.Bulstat);
        _ownName = company.Name;

        var header = BuildHeader(company, year, month);
        var model = new SaftMonthly { Header = header };

        // The missing city, IBAN and contact checks only add messages; the header is still built
        // with empty or null values.
        if (string.IsNullOrWhiteSpace(company.City)) model.Issues.Add(
            "Фирмата няма град в адреса си в Делта Про (Моята фирма) — задължителен е.");
        if (header.Ibans.Count == 0) model.Issues.Add(
            "Фирмата няма банкова сметка (IBAN) — въведи я в Делта Про или в раздел „Фирма“.");
        if (string.IsNullOrWhiteSpace(header.ContactLastName)
            || string.IsNullOrWhiteSpace(header.Telephone)
            || string.IsNullOrWhiteSpace(header.Email))
            model.Issues.Add(
                "Лице за контакт, телефон и имейл са задължителни — попълни ги в раздел „Фирма“.");

        var accounts = _delta.ReadAccounts();
        // ToDictionary throws if two accounts share an AccountID; byId is used later to read
        // account numbers, categories and descriptions by id.
        var byId = accounts.ToDictionary(a => a.AccountID);

        var accountings = _delta.ReadAccountings(start, next, false);

        // Номер на сметка = съответствие в НАП номенклатурата
        var map = new Dictionary<int, string>();
        // Назначените автоматично — за да излязат като въпрос, не потвърдено `по номер`.
        var suggested = new Dictionary<int, AccountMapper.Suggestion>();

        // Accounts with the same number collapse to the first description, so the parent-name
        // lookup below never fails on duplicate numbers.
        var nameByNumber = accounts.GroupBy(a => a.Number)
            .ToDictionary(g => g.Key, g => g.First().Description);

        foreach (var a in accounts)
        {
            // The parent number is the text before the first slash, so "411/3" gives "411", and
            // that parent's description is passed to Suggest as a hint; numbers without a slash
            // pass null.
            var parentNo = a.Number.Contains('/') ? a.Number.Split('/')[0] : null;
            var suggestion = _mapper.Suggest(a, parentNo != null && nameByNumber.TryGetValue(parentNo, out var p) ? p : null);
            // Accounts with no suggestion stay out of map, so AccOf later returns the fallback
            // "998" for them, and an active leaf among them is reported as an issue.
            if (suggestion.NraAccount == null) continue;
            map[a.AccountID] = suggestion.NraAccount;
            // A suggestion that needs review is still used in the map, but is remembered so the
            // account loop below can ask the user to confirm it.
            if (suggestion.NeedsReview) suggested[a.AccountID] = suggestion;
        }

        // Keyed by AccountID, so duplicate turnover rows for one account would make ToDictionary
        // throw.
        var turnovers = _delta.ReadAccountTurnovers(start, end)
            .ToDictionary(t => t.AccountID);

        // Активни сметки — с движение в обложките на месеца или с ненулево салдо/оборот.
        var used = accountings.SelectMany(a => a.Lines).Select(l => l.AccountID).ToHashSet();

        // Only leaf accounts are reported; a leaf with no turnover row is treated as all zeros, so
        // it counts as active only if it was posted in the month's entries.
        foreach (var a in accounts.Where(a => a.IsLeaf))
        {
            if (!turnovers.TryGetValue(a.AccountID, out var t))
                t = new AccountTurnover(a.AccountID, 0, 0, 0, 0);

            // An account counts as active when it appears on any line of the month's entries or
            // has a non-zero opening balance or turnover.
            var active = used.Contains(a.AccountID)
                || t.Opening != 0 || t.DebitTurnover != 0 || t.CreditTurnover != 0;
            if (!active) continue;

            // An active account without a mapping is reported and left out of the accounts list
            // entirely rather than being written with a fallback code.
            if (!map.TryGetValue(a.AccountID, out var nra))
            {
                model.Issues.Add($"Сметка {a.Number} „{a.Description}“ няма съответствие в номенклатурата на НАП — попълни го в раздел „Сметки“.");
                continue;
            }
            if (suggested.TryGetValue(a.AccountID, out var sug))
                model.Issues.Add($"Сметка {a.Number} „{a.Description}“ е подадена като {nra} по предложение ({sug.Source}) — прегледай и запази картата в раздел „Сметки“.");

            // Opening and closing balances come from the turnover row, or are zero when the
            // synthetic zero row above was used.
            model.Accounts.Add(new SaftAccount(
                nra,
                a.Description,
                a.Number,
                _mapper.AccountType(a),
                t.Opening,
                t.Closing));
        }

        // Партньори от всички обложки
        var companyIds = accountings.SelectMany(a => a.Lines)
            .Where(l => l.CompanyID.HasValue)
            .Select(l => l.CompanyID!.Value)
            .Distinct()
            .ToList();
        // Partners are read only for companies that appear on the month's lines, and each one
        // passes through Normalize so that a non-placeholder with an all-nines EIK gets an empty
        // EIK.
        var partners = _delta.ReadPartners(companyIds)
            .ToDictionary(kv => kv.Key, kv => Normalize(kv.Value));

        // Резултатът за всеки партньор — изчислява се веднъж, ползва се и за партньорите,
        // и за идентификаторите по обложките.
        var pid = new Dictionary<int, PartnerId.Result>();
        // Invoices whose partner is missing or is the placeholder get the company's own address
        // from the header.
        var ownAddress = header.Address; // собственият адрес — за фактури към служебния партньор

        foreach (var (companyId, p) in partners)
        {
            // The placeholder partner takes the company's own identifier, needs no review, and
            // gets neither a city check nor a PartnerReview row.
            if (IsPlaceholder(p)) { pid[companyId] = new PartnerId.Result(ownId, "служебен партньор = фирмата", false); continue; }

            // Profile overrides are keyed by the company id as a string; ov stays null when there
            // is none, and PartnerId.For receives that null.
            _profile.Partners.TryGetValue(companyId.ToString(), out var ov);
            var r = PartnerId.For(p, ov);
            pid[companyId] = r;

            if (r.NeedsReview)
                model.Issues.Add($"Партньор „{p.Name}“: идентификатор {r.Id} ({r.Reason}) — потвърди или поправи в раздел „Партньори“.");

            // A city from the override wins over the database city; an empty result is both
            // reported as an issue and flagged on the review row.
            var city = ov?.City ?? p.City;
            if (string.IsNullOrWhiteSpace(city))
                model.Issues.Add($"Партньор „{p.Name}“ няма град — попълни го в раздел „Партньори“.");

            // One review row per non-placeholder partner of the month, carrying the resolved
            // identifier, reason and the flags the partner section needs.
            model.PartnerReviews.Add(new PartnerReview(
                companyId, p.Name, p.Bulstat, p.VatNumber, r.Id, r.Reason,
                city ?? "", CountryOf(p, ov), ov?.RelatedParty ?? false, r.NeedsReview,
                string.IsNullOrWhiteSpace(city)));
        }

        // Обложки
        foreach (var acc in accountings)
        {
            // Entries without lines produce no transaction, and because they have no cash lines
            // they are also skipped by the payment loop.
            if (acc.Lines.Count == 0) continue;

            // Transaction-level customer and supplier come from RolesFor; the local functions are
            // passed as delegates so the static helper can resolve ids from the pid map filled
            // above.
            var (tCust, tSupp) = RolesFor(acc, ownId, IdOf, IsCustomerLine, IsSupplierLine);

            // The Id from TxId is repeated on invoices and payments, which is how those records
            // point back to this transaction; the transaction date falls back to the posting date
            // when the entry has no document date.
            var tx = new SaftTransaction
            {
                Id = TxId(acc),
                TransactionDate = acc.DocDate ?? acc.AccountingDate,
                SourceId = acc.UserName,
                Description = acc.Term ?? acc.Reference ?? acc.DocTypeShort ?? "Счетоводна операция",
                SystemEntryDate = acc.EntryDate.Date,
                GlPostingDate = acc.AccountingDate.Date,
                CustomerId = tCust,
                SupplierId = tSupp
            };

            var vatByTerm = acc.Lines.Where(l => l.AccountNumber.StartsWith("453"))
                .GroupBy(l => l.VatTermID)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Value));

            // Record ids restart at 1 for every transaction, counting the entry's lines in their
            // stored order.
            int rn = 0;
            foreach (var l in acc.Lines)
            {
                // Lines without a partner inherit the transaction's roles; lines with a partner
                // are decided by LineRoles from their own account first.
                var (cId, sId) = LineRoles(l, acc, ownId, IdOf, IsCustomerLine, IsSupplierLine, tCust, tSupp);

                tx.Lines.Add(new SaftLine
                {
                    RecordId = (++rn).ToString(),
                    NraAccount = AccOf(l.AccountID),
                    DeltaAccount = l.AccountNumber,
                    SourceDocumentId = acc.DocNumber,
                    CustomerId = cId,
                    SupplierId = sId,
                    Description = acc.Term ?? acc.Reference ?? "-",
                    IsDebit = l.IsDebit,
                    Amount = AmountOf(l),
                    Tax = TaxOf(l, vatByTerm)
                });
            }
            model.Transactions.Add(tx);
        }

        // Контрагенти със салдата им по партньорските сметки, движени през месеца.
        var postedPartnerAccounts = accountings.SelectMany(a => a.Lines)
            .Where(l => l.CompanyID.HasValue && IsPartnerAccount(l.AccountNumber))
            .Select(l => (l.CompanyID!.Value, l.AccountID)).ToHashSet();
        // Partner turnovers for the whole month are read once; the loop below only uses pairs of
        // company and account that were posted this month on partner accounts, and Ensure reuses
        // the same list later.
        var partnerTurnovers = _delta.ReadPartnerTurnovers(start, end);
        foreach (var t in partnerTurnovers)
        {
            if (!postedPartnerAccounts.Contains((t.CompanyID, t.AccountID))) continue;
            // Turnovers for partners that were never read, for unknown accounts, or for the
            // placeholder partner are skipped, so the placeholder never appears as a customer or
            // supplier.
            if (!partners.TryGetValue(t.CompanyID, out var p) || !byId.TryGetValue(t.AccountID, out var acc) || IsPlaceholder(p)) continue;

            // Accounts whose number or category starts with 41 are customer accounts and those
            // starting with 40 are supplier accounts; any other partner account falls through to
            // the turnover comparison.
            var customer = acc.Number.StartsWith("41") || (acc.CategoryCode ?? "").StartsWith("41");
            var supplier = acc.Number.StartsWith("40") || (acc.CategoryCode ?? "").StartsWith("40");
            if (!customer && !supplier)
            {
                // Друга партньорска сметка: страната се определя по оборотите.
                customer = t.DebitTurnover >= t.CreditTurnover;
                // Equal debit and credit turnovers count as customer, so a zero-movement row with
                // a non-zero balance on such an account lands in Customers.
                supplier = !customer;
            }

            _profile.Partners.TryGetValue(t.CompanyID.ToString(), out var ovp);
            // One record per company and account pair, so a partner posted on two partner accounts
            // appears twice, each with its own NRA account and balances; the VAT number is given
            // only when the partner is VAT-registered and the number starts with BG.
            var sp = new SaftPartner
            {
                Id = IdOf(t.CompanyID),
                RegistrationNumber = RegNo(p, IdOf(t.CompanyID)),
                Name = p.Name,
                Address = new SaftAddress(p.Street, ovp?.City ?? p.City ?? "", p.PostalCode, CountryOf(p, ovp)),
                VatNumber = p.IsVat && p.VatNumber.StartsWith("BG") ? p.VatNumber : null,
                RelatedParty = ovp?.RelatedParty ?? false,
                NraAccount = AccOf(t.AccountID),
                Opening = t.Opening,
                Closing = t.Closing,
            };
            // A row where both flags are set, such as an account starting with 40 whose category
            // starts with 41, goes to Customers because customer is checked first.
            if (customer) model.Customers.Add(sp); else model.Suppliers.Add(sp);
        }

        // TaxTable — само кодовете, използвани в анекса
        foreach (var v in accountings.SelectMany(a => a.Lines).Select(l => l.VatTermID)
            .Where(v => v != 1).Distinct().OrderBy(v => v))
        {
            // VAT term 1 is excluded above, and a term without an entry in Nra.VatTermToTaxCode
            // gives no tax table row; only code 100332 carries the profile's partial credit
            // coefficient, defaulting to 1.
            if (!Nra.VatTermToTaxCode.TryGetValue(v, out var t)) continue;
            model.TaxTable.Add(new SaftTaxEntry("100", "Данък върху добавената стойност", t.Code, t.Description, t.Percentage,
                t.Code == "100332" ? _profile.PartialCreditCoefficient ?? 1m : null));
        }

        // Tax codes configured per account in the profile are added when they have exactly six
        // characters and are not already present; the first three characters give the tax type,
        // and the code itself serves as its description.
        foreach (var (account, code) in _profile.TaxCodeByAccount)
        {
            if (code.Length != 6) continue;
            if (model.TaxTable.Any(t => t.TaxCode == code)) continue;
            model.TaxTable.Add(new SaftTaxEntry(code[..3], TaxTypeName(code[..3]), code, code, null, null));
        }

        // With no VAT terms and no profile codes, a single not-applicable row keeps the table from
        // being empty.
        if (model.TaxTable.Count == 0)
            model.TaxTable.Add(new SaftTaxEntry("000", "Неприложимо", "000000", "Неприложимо", null, null));

        // A single fixed unit of measure and a single fixed product are always written, whatever
        // the month's data.
        model.Uom.Add(("H87", "брой"));
        model.Products.Add(new SaftProduct("0", "Услуги и директни разходи (Приложение 3, т. IV.6-7)", "0", "бр.", "H87", "02"));

        // Дневници по ДДС: продажби и покупки.
        // Обложките от дневниците, които не са в месеца, и свързаните с тях се дочитат от базата.
        var accById = accountings.ToDictionary(a => a.AccountingID);
        // The diaries are read with the VAT accounts "453/2" for sales and "453/1" for purchases;
        // siblingIds maps an entry id to the ids of the entries that belong with it.
        var salesDiary = _delta.ReadSalesDiary(start, next, "453/2");
        var purchDiary = _delta.ReadPurchaseDiary(start, next, "453/1");
        var siblingIds = _delta.ReadDiarySiblings(start, next);
        // A diary row can point to an entry outside the month, so the entry ids referenced by both
        // diaries are gathered to find which ones must be loaded separately.
        var referenced = salesDiary.Concat(purchDiary).Select(r => r.AccountingID).ToList();

        // Missing ids are the referenced entries plus their siblings that are not among the
        // month's entries, without repeats, so each one is read only once.
        var missing = referenced
            .Concat(referenced.Where(siblingIds.ContainsKey).SelectMany(id => siblingIds[id]))
            .Where(id => !accById.ContainsKey(id))
            .Distinct()
            .ToList();
        if (missing.Count > 0)
        {
            // Loaded entries join accById only; they are not added to accountings, so they produce
            // no transactions or payments of their own.
            var loaded = _delta.ReadAccountingsByIds(missing);
            foreach (var acc in loaded)
                accById[acc.AccountingID] = acc;

            // Entries of other months can carry VAT terms that this month's entries do not; their
            // codes join the tax table, so every invoice line's code is in it.
            foreach (var v in loaded.SelectMany(a => a.Lines).Select(l => l.VatTermID).Where(v => v != 1).Distinct().OrderBy(v => v))
                if (Nra.VatTermToTaxCode.TryGetValue(v, out var t) && !model.TaxTable.Any(e => e.TaxCode == t.Code))
                    model.TaxTable.Add(new SaftTaxEntry("100", "Данък върху добавената стойност", t.Code, t.Description, t.Percentage,
                        t.Code == "100332" ? _profile.PartialCreditCoefficient ?? 1m : null));

            // Партньорите на дочетените обложки, които още не са прочетени
            foreach (var (cid, p) in _delta.ReadPartners(loaded
                .SelectMany(a => a.Lines)
                .Where(l => l.CompanyID.HasValue && !partners.ContainsKey(l.CompanyID!.Value))
                .Select(l => l.CompanyID!.Value)))
            {
                // Partners of the loaded entries are normalized and given identifiers exactly as
                // in the main partner loop, but they get no PartnerReview rows and no review or
                // city issues.
                var cp = Normalize(p);
                partners[cid] = cp;
                pid[cid] = IsPlaceholder(cp) ? new(ownId, "служебен партньор = фирмата", false)
                    : PartnerId.For(cp, _profile.Partners.TryGetValue(cid.ToString(), out var cov) ? cov : null);
            }
        }

        // A diary row whose entry could not be found in the month or by id is dropped without an
        // issue.
        foreach (var row in salesDiary)
        {
            if (!accById.TryGetValue(row.AccountingID, out var a)) continue;
            // DiaryMerge.LinesFor combines the entry's lines with those of its loaded siblings for
            // this diary row; the true flag selects the sales side.
            model.SalesInvoices.Add(BuildInvoice(a, DiaryMerge.LinesFor(a, SiblingsOf(a.AccountingID), row, true), row, true,
                ownId, IdOf, partners, AccOf, ownAddress));
        }
        foreach (var row in purchDiary)
        {
            if (!accById.TryGetValue(row.AccountingID, out var a)) continue;
            model.PurchaseInvoices.Add(BuildInvoice(a, DiaryMerge.LinesFor(a, SiblingsOf(a.AccountingID), row, false), row, false,
                ownId, IdOf, partners, AccOf, ownAddress));
        }

        // Разплащания — обложки с каса/банка и контрагент.
        var paymentLinks = _delta.ReadPaymentLinks(start, next)
            .GroupBy(l => l.PaymentAccountingID)
            .ToDictionary(g => g.Key, g => g.OrderBy(l => l.RefAccountingID).First());

        // Payment links are grouped by the paying entry and the one with the lowest
        // RefAccountingID wins, so when a payment covers several documents its lines carry that
        // one document's number.
        foreach (var acc in accountings)
        {
            // Entries with no cash line, or made up only of cash lines such as a transfer between
            // cash and bank, produce no payment.
            var cashLines = acc.Lines.Where(l => Nra.IsCashAccount(l.AccountNumber)).ToList();
            if (cashLines.Count == 0 || cashLines.Count == acc.Lines.Count) continue;

            var otherLines = acc.Lines.Where(l => !Nra.IsCashAccount(l.AccountNumber)).ToList();
            // The first non-cash line that carries a partner decides the counterparty for every
            // cash line of the entry.
            var other = otherLines.FirstOrDefault(l => l.CompanyID.HasValue);

            // Without a partner, an entry still counts as a payment if a non-cash line is a
            // customer, supplier or 422 settlement; it is then written with the company's own id
            // on both sides.
            if (other == null && !otherLines.Any(l => IsCustomerLine(l) || IsSupplierLine(l) || l.AccountNumber.StartsWith("422")))
                continue; // няма партньор и не е разчет с клиент, доставчик или подотчетно лице

            // The payment method and mechanism depend only on the first cash line's account number
            // and description, even when the entry has several cash lines.
            var (method, mech) = Nra.PaymentMethodFor(cashLines[0].AccountNumber, byId.TryGetValue(cashLines[0].AccountID, out var ca) ? ca.Description : null);

            var pay = new SaftPayment
            {
                RefNo = acc.DocNumber ?? acc.Number,
                TransactionId = TxId(acc),
                Date = acc.AccountingDate.Date,
                Method = method,
                Mechanism = mech,
                Description = acc.Term ?? "Плащане"
            };

            // link stays null when no document link exists, and the payment lines then fall back
            // to the entry's own document number.
            paymentLinks.TryGetValue(acc.AccountingID, out var link);

            // Each cash line becomes a payment line with its own amount and side; with a partner,
            // a supplier-side counter line makes the partner the supplier with "0" as customer,
            // and any other partner line makes it the customer.
            foreach (var l in cashLines)
            {
                var customerId = ownId;
                var supplierId = ownId;
                if (other?.CompanyID is int otherId)
                {
                    var partnerId = IdOf(otherId);
                    if (IsSupplierLine(other))
                    {
                        supplierId = partnerId;
                        customerId = "0";
                    }
                    else
                    {
                        customerId = partnerId;
                        supplierId = "0";
                    }
                }
                pay.Lines.Add(new SaftPaymentLine(
                    AccOf(l.AccountID),
                    link?.DocNumber ?? acc.DocNumber,
                    customerId,
                    supplierId,
                    acc.Term,
                    l.IsDebit,
                    l.Value));
            }
            model.Payments.Add(pay);
        }

        // Всеки идентификатор, посочен в операции, фактури и плащания, трябва да има контрагент в анекса.
        var byPartnerId = pid.Where(kv => kv.Value.Id != ownId)
            .GroupBy(kv => kv.Value.Id).ToDictionary(g => g.Key, g => g.First().Key);

        // Every customer id used on transactions, transaction lines, sales invoices and payment
        // lines must have a customer record, and the next call does the same for suppliers;
        // byPartnerId maps each identifier other than ownId back to the first company that
        // resolved to it.
        Ensure(model.Transactions.SelectMany(t => t.Lines.Select(l => l.CustomerId).Append(t.CustomerId)).Concat(model.SalesInvoices.Select(i => i.PartnerId)).Concat(model.Payments.SelectMany(p => p.Lines).Select(l => l.CustomerId)), model.Customers, true);
        Ensure(model.Transactions.SelectMany(t => t.Lines.Select(l => l.SupplierId).Append(t.SupplierId)).Concat(model.PurchaseInvoices.Select(i => i.PartnerId)).Concat(model.Payments.SelectMany(p => p.Lines).Select(l => l.SupplierId)), model.Suppliers, false);

        return model;

        // Accounts without a mapping come out as "998", which is also what unknown ids return.
        string AccOf(int accountId) => map.TryGetValue(accountId, out var nra) ? nra : "998";

        // A company id that never got an identifier falls back to the company's own id, which
        // Ensure then ignores.
        string IdOf(int companyId) => pid.TryGetValue(companyId, out var r) ? r.Id : ownId;

        // Siblings exclude the entry itself and any sibling id that was not loaded, so DiaryMerge
        // only ever receives entries that exist in accById.
        List<DeltaAccounting> SiblingsOf(int id)
            => siblingIds.TryGetValue(id, out var sib)
                ? sib.Where(x => x != id && accById.ContainsKey(x)).Select(x => accById[x]).ToList()
                : new List<DeltaAccounting>();

        // Adds a partner record for each referenced id not already in the list; "0" and ownId are
        // skipped, and an id whose company or partner data is unknown is skipped without an issue.
        void Ensure(IEnumerable<string> ids, List<SaftPartner> list, bool customers)
        {
            var have = list.Select(x => x.Id).ToHashSet();

            foreach (var id in ids.Where(i => i != "0" && i != ownId).Distinct().ToList())
            {
                // have.Add returning false drops both ids already in the list and repeats within
                // ids, so each partner is added at most once per call.
                if (!have.Add(id) || !byPartnerId.TryGetValue(id, out var companyId)
                    || !partners.TryGetValue(companyId, out var p)) continue;

                _profile.Partners.TryGetValue(companyId.ToString(), out var ov);
                // Balances come from the partner's turnovers on partner accounts starting with 41
                // for customers or 40 for suppliers, giving one record per matching account.
                var turnovers = partnerTurnovers.Where(t => t.CompanyID == companyId && byId.TryGetValue(t.AccountID, out var a) && IsPartnerAccount(a.Number) && a.Number.StartsWith(customers ? "41" : "40")).ToList();
                var acc = accounts.FirstOrDefault(a => a.IsLeaf && a.Number.StartsWith(customers ? "411" : "401"));

                // Without such turnovers, one zero-balance record is made on the first leaf
                // account starting with 411 or 401; if the chart has none, AccountID 0 makes the
                // NRA account the literal "411" or "401".
                if (turnovers.Count == 0) turnovers.Add(new PartnerTurnover(companyId, acc?.AccountID ?? 0, 0, 0, 0, 0));

                foreach (var t in turnovers)
                {
                    list.Add(new SaftPartner
                    {
                        Id = id,
                        RegistrationNumber = RegNo(p, id),
                        Name = p.Name,
                        Address = new SaftAddress(p.Street, ov?.City ?? p.City ?? "", p.PostalCode, CountryOf(p, ov)),
                        VatNumber = p.IsVat && p.VatNumber.StartsWith("BG") ? p.VatNumber : null,
                        RelatedParty = ov?.RelatedParty ?? false,
                        NraAccount = t.AccountID == 0 ? (customers ? "411" : "401") : AccOf(t.AccountID),
                        Opening = t.Opening,
                        Closing = t.Closing
                    });
                }
            }
        }
    }

    /// <summary>
    /// Entry number and id joined by a hyphen, so number "125" with id 4711 gives "125-4711";
    /// invoices and payments use the same value to point at the transaction.
    /// </summary>
    private static string TxId(DeltaAccounting a) => $"{a.Number}-{a.AccountingID}";

    /// <summary>Партньор с ЕИК от деветки, който не е служебният, се подава с празен ЕИК
    /// (и с празен ДДС номер, ако и той е от деветки).</summary>
    private static DeltaPartner Normalize(DeltaPartner p)
        => AllNines(p.Bulstat) && !IsPlaceholder(p) ? p with { Bulstat = "", VatNumber = AllNines(p.VatNumber) ? "" : p.VatNumber } : p;

    /// <summary>Поне девет цифри и всички са деветки.</summary>
    private static bool AllNines(string? s)
    {
        // Only the digits count, so "999 999 999" passes with nine nines while "99999999" fails
        // for having only eight.
        var d = PartnerId.Digits(s ?? "");
        return d.Length >= 9 && d.All(c => c == '9');
    }

    /// <summary>
    /// Builds the header from the company record, letting profile contact fields win over the
    /// company's own, and filling missing ownership fields with "00".
    /// </summary>
    private SaftHeader BuildHeader(DeltaCompany c, int year, int month)
    {
        var ct = _profile.Contact;
        // The contact name is split on spaces: the first token becomes the first name and the last
        // token the last name, so "A B C" gives A and C, while a single token leaves the last name
        // null and Build reports the contact as incomplete.
        var parts = (c.ContactName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Company and profile IBANs are merged, blanks dropped and exact duplicates removed; the
        // comparison is case-sensitive, so the same IBAN in two letter cases stays twice.
        var ibans = c.Ibans.Concat(_profile.ExtraIbans)
            .Where(i => !string.IsNullOrWhiteSpace(i))
            .Distinct()
            .ToList();

        var own = _profile.Ownership;

        // The EIK keeps only digits, the country defaults to BG and is upper-cased, and the VAT
        // number becomes null when blank.
        return new SaftHeader
        {
            Eik = PartnerId.Digits(c.Bulstat),
            CompanyName = c.Name,
            Address = new SaftAddress(
                c.Street,
                c.City ?? "",
                c.PostalCode,
                (c.CountryCode ?? "BG").ToUpperInvariant()),
            ContactFirstName = ct.FirstName ?? (parts.Length > 0 ? parts[0] : null),
            ContactLastName = ct.LastName ?? (parts.Length > 1 ? parts[^1] : null),
            Telephone = ct.Telephone ?? c.Phone,
            Email = ct.Email ?? (string.IsNullOrWhiteSpace(c.Email) ? null : c.Email),
            VatNumber = string.IsNullOrWhiteSpace(c.VatId) ? null : c.VatId,
            Ibans = ibans,
            IsPartOfGroup = own.IsPartOfGroup,
            BeneficialOwnerNamesCyrillic = own.BeneficialOwnerNamesCyrillic,
            BeneficialOwnerEgns = own.BeneficialOwnerEgns,
            UltimateOwnerNameCyrillicBG = own.UltimateOwnerNameCyrillicBG ?? "00",
            UltimateOwnerUicBG = own.UltimateOwnerUicBG ?? "00",
            UltimateOwnerNameCyrillicForeign = own.UltimateOwnerNameCyrillicForeign ?? "00",
            UltimateOwnerNameLatinForeign = own.UltimateOwnerNameLatinForeign ?? "00",
            UltimateOwnerCountry = own.UltimateOwnerCountry ?? "00",
            Region = _profile.Region,
            Year = year,
            Month = month,
            SoftwareCompany = "ОБРАЗЕЦ СОФТ ООД",
            SoftwareId = "Сафтификатор; източник: Microinvest Делта Про " + c.DeltaVersion,
            SoftwareVersion = _softwareVersion,
        };
    }

    /// <summary>
    /// Страни на операцията: при точно един партньор в обложката — клиент или доставчик според
    /// линиите му (41…/40…) и вида на операцията; иначе собственият идентификатор и за двете.
    /// </summary>
    private static (string Customer, string Supplier) RolesFor(DeltaAccounting acc, string ownId,
        Func<int, string> idOf, Func<DeltaLine, bool> isCust, Func<DeltaLine, bool> isSupp)
    {
        // Only lines that name a partner count; several lines of the same partner still mean one
        // partner.
        var withC = acc.Lines.Where(l => l.CompanyID.HasValue).ToList();
        var ids = withC.Select(l => l.CompanyID!.Value).Distinct().ToList();

        // Zero or several distinct partners give the company's own id on both sides.
        if (ids.Count != 1)
            return (ownId, ownId);

        var tr = idOf(ids[0]);
        // Transaction type 3 counts as a customer sign and type 2 as a supplier sign, in addition
        // to lines on 41 or 40 accounts.
        var hasCustomerLine = withC.Any(isCust) || acc.TransactionTypeID == 3;
        var hasSupplierLine = withC.Any(isSupp) || acc.TransactionTypeID == 2;

        if (hasCustomerLine && !hasSupplierLine) return (tr, "0");
        if (hasSupplierLine && !hasCustomerLine) return ("0", tr);

        // When both or neither side is indicated, any customer line makes the partner the
        // customer, otherwise the supplier; so a type 2 entry that also has a 41 line ends up with
        // the partner as customer.
        if (!withC.Any(isCust)) return ("0", tr);
        return (tr, "0");
    }

    /// <summary>
    /// Страни по ред: линия без партньор взима страните на операцията; иначе — по сметката на линията,
    /// после по другите линии на същия партньор, накрая по вида на операцията.
    /// </summary>
    private static (string Customer, string Supplier) LineRoles(DeltaLine l, DeltaAccounting acc,
        string ownId, Func<int, string> idOf, Func<DeltaLine, bool> isCust, Func<DeltaLine, bool> isSupp,
        string trCust, string trSupp)
    {
        // The role order is: the line's own account, then the partner's other lines in the same
        // entry, then the transaction type, where anything but type 2 means customer.
        if (!l.CompanyID.HasValue) return (trCust, trSupp);

        var partner = idOf(l.CompanyID.Value);

        if (isCust(l)) return (partner, "0");
        if (isSupp(l)) return ("0", partner);

        // Compares all lines of the same partner, so a partner line on a non-40/41 account follows
        // the 40 or 41 lines next to it.
        var lines = acc.Lines.Where(x => x.CompanyID == l.CompanyID).ToList();
        if (lines.Any(isSupp) && !lines.Any(isCust)) return ("0", partner);
        if (lines.Any(isCust) && !lines.Any(isSupp)) return (partner, "0");

        if (acc.TransactionTypeID != 2) return (partner, "0");
        return ("0", partner);
    }

    /// <summary>
    /// Сума на реда; при чужда валута — и сумата във валутата с курса.
    /// </summary>
    private static SaftAmount AmountOf(DeltaLine l)
    {
        // A foreign amount is given only for a three-letter currency other than EUR with a known
        // CurrencyAmount; every other line is written as EUR with the same amount and no exchange
        // rate.
        var raw = l.Value;
        if (l.CurrencyCode is { Length: 3 } cc and not "EUR"
            && l.CurrencyAmount is { } ca)
            return new SaftAmount(raw, cc, ca, l.ExchangeRate);

        return new SaftAmount(raw, "EUR", raw, null);
    }

    /// <summary>
    /// Данък по ред: код по сметката от профила, иначе по ставката на ДДС — линиите 453 носят
    /// данъка, останалите — основата.
    /// </summary>
    private SaftTax TaxOf(DeltaLine l, Dictionary<int, decimal> vatByTerm)
    {
        // A six-character profile code for the line's account wins, with the line value as base
        // and zero tax; for any other line a mapped VAT term decides, where 453 lines carry the
        // tax amount with no base and other lines carry the base with zero tax.
        if (_profile.TaxCodeByAccount.TryGetValue(l.AccountNumber, out var code) && code.Length == 6)
            return new SaftTax(code[..3], code, null, l.Value, new SaftAmount(0m, "EUR", null, null));

        if (l.VatTermID != 1 && Nra.VatTermToTaxCode.TryGetValue(l.VatTermID, out var t))
        {
            if (l.AccountNumber.StartsWith("453"))
                return new SaftTax("100", t.Code, t.Percentage, null, new SaftAmount(l.Value, "EUR", null, null));
            return new SaftTax("100", t.Code, t.Percentage, l.Value, new SaftAmount(0m, "EUR", null, null));
        }

        // Lines with VAT term 1 or an unmapped term get the not-applicable code with neither base
        // nor tax.
        return new SaftTax("000", "000000", null, null, new SaftAmount(0m, "EUR", null, null));
    }

    /// <summary>
    /// Builds one invoice from a diary row and the merged lines, splitting the VAT over the base
    /// lines; the partner comes from the first line of the entry itself that has a company, not
    /// from the merged lines.
    /// </summary>
    private SaftInvoice BuildInvoice(DeltaAccounting a, IReadOnlyList<DeltaLine> lines, DiaryRow row, bool isSale,
        string ownId, Func<int, string> idOf, Dictionary<int, DeltaPartner> partners, Func<int, string> nraOf,
        SaftAddress ownAddress)
    {
        var companyId = a.Lines.FirstOrDefault(l => l.CompanyID.HasValue)?.CompanyID;
        var p = companyId.HasValue && partners.TryGetValue(companyId.Value, out var pp) ? pp : null;
        var isPlaceholder = p == null || IsPlaceholder(p);
        // Without a partner the lookup uses an empty key, so ov ends up null unless the profile
        // has an override stored under an empty key.
        _profile.Partners.TryGetValue(p?.CompanyID.ToString() ?? "", out var ov);

        // The invoice account is the first non-base, non-VAT line on 41 for sales or 40 for
        // purchases, then any non-base non-VAT line, then a non-base VAT line; with none found the
        // account is "998".
        var main = lines.FirstOrDefault(l => !DiaryMerge.IsBaseSide(l, isSale) && !l.AccountNumber.StartsWith("453")
                        && l.AccountNumber.StartsWith(isSale ? "41" : "40"))
                ?? lines.FirstOrDefault(l => !DiaryMerge.IsBaseSide(l, isSale) && !l.AccountNumber.StartsWith("453"))
                ?? lines.FirstOrDefault(l => l.AccountNumber.StartsWith("453") && !DiaryMerge.IsBaseSide(l, isSale));

        // Base lines are the base-side lines off the 453 accounts and VAT lines are the base-side
        // 453 lines; the diary row's own base and VAT are kept separately on the invoice.
        var bases = lines.Where(l => DiaryMerge.IsBaseSide(l, isSale) && !l.AccountNumber.StartsWith("453")).ToList();
        var vats = lines.Where(l => l.AccountNumber.StartsWith("453") && DiaryMerge.IsBaseSide(l, isSale)).ToList();

        var inv = new SaftInvoice
        {
            InvoiceNo = row.DocNumber,
            PartnerId = isPlaceholder ? ownId : idOf(p!.CompanyID),
            PartnerName = isPlaceholder ? _ownName : p!.Name,
            PartnerAddress = isPlaceholder ? ownAddress : new SaftAddress(p!.Street,
                ov?.City ?? p.City ?? "", p.PostalCode, CountryOf(p, ov)),
            NraAccount = main == null ? "998" : nraOf(main.AccountID),
            InvoiceDate = row.DocDate.Date,
            InvoiceType = Nra.InvoiceType(a.DocTypeCode),
            GlPostingDate = a.AccountingDate.Date,
            TransactionId = TxId(a),
            DiaryBase = row.Base,
            DiaryVat = row.Vat,
            IsSale = isSale,
        };

        var net = bases.Sum(l => l.Value);
        var vat = vats.Sum(l => l.Value);

        // Without base lines, one line carries the diary totals, using the first VAT line's term
        // and account, or term 1 when there is no VAT line.
        if (bases.Count == 0)
        {
            // Без редове на данъчната основа: един ред със сумите от дневника.
            var vt = vats.FirstOrDefault()?.VatTermID ?? 1; // без ДДС ред → неприложимо (1)
            inv.Lines.Add(new SaftInvoiceLine(nraOf(vats.FirstOrDefault()?.AccountID ?? 0), "0",
                null, 1, row.Base, row.DocDate.Date, a.Term ?? row.DocType,
                row.Base, true, VatTax(vt, row.Vat)));
            return inv;
        }

        var netByTerm = bases.GroupBy(l => l.VatTermID)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Value));
        var shareByTerm = vats.GroupBy(l => l.VatTermID)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Value));

        // ДДС се разпределя по редовете пропорционално на основата; остатъкът отива в последния ред.
        var exact = shareByTerm.Keys.All(netByTerm.ContainsKey);
        // exact is true when every VAT term on the VAT lines also appears on some base line; then
        // VAT is split within each term, otherwise the whole VAT is split over all base lines by
        // their share of the net.
        var lastByTerm = bases.Select((l, i) => (l.VatTermID, i))
            .GroupBy(x => x.VatTermID)
            .ToDictionary(g => g.Key, g => g.Last().i);
        var shareLeft = new Dictionary<int, decimal>(shareByTerm);
        var remaining = vat;
        for (int i = 0; i < bases.Count; i++)
        {
            var l = bases[i];
            decimal s;
            // Each line gets its rounded share and the last line takes what is left: VAT 20 on
            // bases 33.33 and 66.67 gives 6.67 and then 13.33, so the lines add up to 20.
            if (!exact)
                s = i == bases.Count - 1 ? remaining
                    : net == 0 ? 0 : Math.Round(vat * l.Value / net, 2);
            else if (!shareByTerm.TryGetValue(l.VatTermID, out var share))
                s = 0m;
            else
            {
                // Within a term the last base line of that term takes the rest of the term's VAT;
                // a base line whose term has no VAT gets zero.
                s = i == lastByTerm[l.VatTermID] ? shareLeft[l.VatTermID]
                    : netByTerm[l.VatTermID] == 0 ? 0 : Math.Round(share * l.Value / netByTerm[l.VatTermID], 2);
                shareLeft[l.VatTermID] -= s;
            }
            remaining -= s;

            // Every base line is one unit whose price and amount both equal the line value, and it
            // carries the VAT share computed above.
            inv.Lines.Add(new SaftInvoiceLine(nraOf(l.AccountID), "0",
                null, 1, l.Value, row.DocDate.Date, a.Term ?? row.DocType,
                l.Value, true, VatTax(l.VatTermID, s)));
        }

        return inv;
    }

    /// <summary>Служебният партньор на Делта — ЕИК от деветки и име „Служебен…“.</summary>
    private static bool IsPlaceholder(DeltaPartner p)
        => AllNines(p.Bulstat)
            && p.Name.TrimStart().StartsWith("Служебен", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Държава на партньора за адреса в анекса: ръчно зададената, иначе от Делта, после от
    /// префикса на ДДС номера (EL → GR), иначе BG.
    /// </summary>
    private static string CountryOf(DeltaPartner p, PartnerOverride? ov)
    {
        // An override country wins, then the partner's own code, then the first two letters of a
        // VAT number longer than two characters, with EL turned into GR; so "de123" gives DE and a
        // plain numeric VAT number gives BG.
        if (ov?.Country is { Length: 2 } o) return o.ToUpperInvariant();
        if (p.CountryCode is { Length: 2 } c) return c.ToUpperInvariant();
        var v = (p.VatNumber ?? "").Trim().ToUpperInvariant();
        if (v.Length > 2 && char.IsLetter(v[0]) && char.IsLetter(v[1]))
            return v[..2] == "EL" ? "GR" : v[..2];
        return "BG";
    }

    /// <summary>
    /// Регистрационен номер: ЕИК на партньора, ако е с 9, 10 или 13 цифри; иначе идентификаторът
    /// без първите два знака.
    /// </summary>
    private static string RegNo(DeltaPartner p, string id)
    {
        // An EIK of 9, 10 or 13 digits is used as is; otherwise the identifier loses its first two
        // characters, so "XX12345" becomes "12345", and an identifier of two characters or fewer
        // is returned whole.
        var reg = PartnerId.Digits(p.Bulstat);
        if (reg.Length is 9 or 10 or 13) return reg;
        return id.Length > 2 ? id[2..] : id;
    }

    /// <summary>
    /// Names the tax type by its three-character code; any code not listed becomes "Данък" followed
    /// by the code.
    /// </summary>
    private static string TaxTypeName(string type) => type switch
    {
        "100" => "Данък върху добавената стойност",
        "200" => "Корпоративен данък",
        "600" => "Данък върху разходите",
        "700" => "Данък при източника",
        "940" => "Държавно обществено осигуряване",
        "950" => "Фонд ДЗПО",
        "960" => "Здравно осигуряване",
        _ => "Данък " + type,
    };

    /// <summary>
    /// An unmapped term gives the not-applicable code with no rate; a mapped term carries its rate
    /// and the given amount as the tax in EUR.
    /// </summary>
    private static SaftTax VatTax(int vatTerm, decimal amount)
    {
        if (!Nra.VatTermToTaxCode.TryGetValue(vatTerm, out var t))
            return new SaftTax("000", "000000", null, null, new SaftAmount(0m, "EUR", null, null));

        return new SaftTax("100", t.Code, t.Percentage, null,
            new SaftAmount(amount, "EUR", null, null));
    }

    /// <summary>
    /// The account number or the category code starting with 41 is enough; a null category counts
    /// as empty.
    /// </summary>
    internal static bool IsCustomerLine(DeltaLine l)
        => l.AccountNumber.StartsWith("41") || (l.CategoryCode ?? "").StartsWith("41");

    /// <summary>
    /// The account number or the category code starting with 40 is enough; a null category counts
    /// as empty.
    /// </summary>
    internal static bool IsSupplierLine(DeltaLine l)
        => l.AccountNumber.StartsWith("40") || (l.CategoryCode ?? "").StartsWith("40");

    /// <summary>Сметки за разчети с контрагенти: 40…, 41…, 42…, 49….</summary>
    internal static bool IsPartnerAccount(string number)
    {
        // Only the part before the first slash is checked, by its digits, so "411/5" counts as a
        // partner account while "453" does not, and a number with fewer than two digits never
        // counts.
        var d = PartnerId.Digits(number.Split('/')[0]);
        return d.Length >= 2 && d[0] == '4' && d[1] is '0' or '1' or '2' or '9';
    }
}
