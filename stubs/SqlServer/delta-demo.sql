-- STAND-IN (part of the SQL Server stand-in): a Делта Про company database on PostgreSQL, with only the tables
-- and columns the program reads, Делта Про's three table functions computed plainly from the postings, and one
-- demo company with the month 11.2026. Amount is the debit and RefAmount the credit amount of a line; Sign > 0
-- is debit. TransactionTypeID: 1 other, 2 purchase, 3 sale. VatTermID as Nra.VatTermToTaxCode maps it.
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
SET search_path = dbo, public;

CREATE TABLE MyCompany (Name text, Name1 text, Bulstat text, VatId text, ContactName text, Email text);
CREATE TABLE "system" (Version text, CompanyName text, Code text);
CREATE TABLE Countries (CountryID int PRIMARY KEY, Code text);
CREATE TABLE Addresses (AddressID int PRIMARY KEY, Address text, City text, PostalCode text, Phone text, CountryID int, IsPrimary int);
CREATE TABLE MyCompanyAddresses (MyCompanyAddressID int PRIMARY KEY, AddressID int);
CREATE TABLE BankAccounts (BankAccountID int PRIMARY KEY, Account text);
CREATE TABLE MyCompanyBankAccounts (MyCompanyBankAccountID int PRIMARY KEY, BankAccountID int, IsEuro int);
CREATE TABLE AccountCategories (AccountCategoryID int PRIMARY KEY, Code text);
CREATE TABLE Accounts (AccountID int PRIMARY KEY, Number text, Description text, AccountCategoryID int, Level int,
    LeftIndex int, RightIndex int, IsEuro int, MappedAccountID int);
CREATE TABLE Terms (TermID int PRIMARY KEY, Description text);
CREATE TABLE "references" (ReferenceID int PRIMARY KEY, Description text);
CREATE TABLE Users (UserID int PRIMARY KEY, Name text);
CREATE TABLE DocumentTypes (DocumentTypeID int PRIMARY KEY, Code text, ShortName text);
CREATE TABLE Documents (DocumentID int PRIMARY KEY, Number text, Date date, DocumentTypeID int);
CREATE TABLE Accountings (AccountingID int PRIMARY KEY, Number text, AccountingDate date, Date timestamp, TransactionTypeID int,
    IsInitialBalance int, TermID int, ReferenceID int, UserID int, DocumentID int, ViesMonth date);
CREATE TABLE Currencies (CurrencyID int PRIMARY KEY, ISOCode text);
CREATE TABLE AccountingCurrencyDetails (AccountingCurrencyDetailID int PRIMARY KEY, CurrencyID int, CurrencyAmount numeric(18,2), ExchangeRate numeric(18,6));
CREATE TABLE VatTerms (VatTermID int PRIMARY KEY, Description text);
CREATE TABLE AccountingDetails (AccountingDetailID int PRIMARY KEY, AccountingID int, AccountID int, RefAccountID int, Sign int,
    Amount numeric(18,2), RefAmount numeric(18,2), VatTermID int, CompanyID int, AccountingCurrencyDetailID int);
CREATE TABLE Companies (CompanyID int PRIMARY KEY, Name text, NameInOtherLanguage text, Bulstat text, VatNumber text, IsVat int);
CREATE TABLE CompanyAddresses (CompanyAddressID int PRIMARY KEY, CompanyID int, AddressID int);
CREATE TABLE AccountingPaymentDetails (PaymentAccountingID int, RefAccountingID int, DocumentID int);

-- Sales diary: one row per document of the VIES months [start, end] that posts to the VAT account; the row
-- carries the document's first accounting and the totals of all its accountings.
CREATE FUNCTION fnSaleDiaryReport(p_start timestamp, p_end timestamp, p_vat text, p_mode int)
RETURNS TABLE (AccountingID int, DocumentType text, DocumentNumber text, DocumentDate timestamp,
               CompanyVATNumber text, CompanyName text, SaleCol9 numeric, SaleCol10 numeric)
LANGUAGE sql STABLE AS $$
    WITH docs AS (
        SELECT a.DocumentID, MIN(a.AccountingID) AS first_id, MIN(ad.CompanyID) AS company_id,
               SUM(CASE WHEN ad.Sign <= 0 AND ac.Number NOT LIKE '453%' THEN ad.RefAmount ELSE 0 END) AS base,
               SUM(CASE WHEN ad.Sign <= 0 AND ac.Number = p_vat THEN ad.RefAmount ELSE 0 END) AS vat
        FROM dbo.Accountings a
        JOIN dbo.AccountingDetails ad ON ad.AccountingID = a.AccountingID
        JOIN dbo.Accounts ac ON ac.AccountID = ad.AccountID
        WHERE a.ViesMonth >= p_start AND a.ViesMonth <= p_end AND a.IsInitialBalance = 0 AND a.DocumentID IS NOT NULL
        GROUP BY a.DocumentID
        HAVING bool_or(ac.Number = p_vat))
    SELECT d.first_id, dt.Code, doc.Number, doc.Date::timestamp, COALESCE(NULLIF(c.VatNumber, ''), c.Bulstat), c.Name, d.base, d.vat
    FROM docs d JOIN dbo.Documents doc ON doc.DocumentID = d.DocumentID
    LEFT JOIN dbo.DocumentTypes dt ON dt.DocumentTypeID = doc.DocumentTypeID
    LEFT JOIN dbo.Companies c ON c.CompanyID = d.company_id
    ORDER BY doc.Date, d.first_id
$$;

-- Purchase diary: the same for the VIES months [start, end] and the debit side. Col9 base without credit
-- (VatTermID 8), Col10/Col11 full credit, Col12/Col13 partial credit (VatTermID 9).
CREATE FUNCTION fnPurchaseDiaryReport(p_start timestamp, p_end timestamp, p_vat text, p_mode int)
RETURNS TABLE (AccountingID int, DocumentType text, DocumentNumber text, DocumentDate timestamp, CompanyVATNumber text,
               CompanyName text, PurchaseCol9 numeric, PurchaseCol10 numeric, PurchaseCol11 numeric, PurchaseCol12 numeric, PurchaseCol13 numeric)
LANGUAGE sql STABLE AS $$
    WITH lines AS (
        SELECT a.DocumentID, a.AccountingID, ad.CompanyID, ad.VatTermID, ac.Number,
               CASE WHEN ad.Sign > 0 AND ac.Number NOT LIKE '453%' THEN ad.Amount ELSE 0 END AS base,
               CASE WHEN ad.Sign > 0 AND ac.Number = p_vat THEN ad.Amount ELSE 0 END AS vat
        FROM dbo.Accountings a
        JOIN dbo.AccountingDetails ad ON ad.AccountingID = a.AccountingID
        JOIN dbo.Accounts ac ON ac.AccountID = ad.AccountID
        WHERE a.ViesMonth >= p_start AND a.ViesMonth <= p_end AND a.IsInitialBalance = 0 AND a.DocumentID IS NOT NULL),
    docs AS (
        SELECT DocumentID, MIN(AccountingID) AS first_id, MIN(CompanyID) AS company_id,
               SUM(CASE WHEN VatTermID = 8 THEN base ELSE 0 END) AS c9,
               SUM(CASE WHEN VatTermID NOT IN (8, 9) THEN base ELSE 0 END) AS c10,
               SUM(CASE WHEN VatTermID <> 9 THEN vat ELSE 0 END) AS c11,
               SUM(CASE WHEN VatTermID = 9 THEN base ELSE 0 END) AS c12,
               SUM(CASE WHEN VatTermID = 9 THEN vat ELSE 0 END) AS c13
        FROM lines GROUP BY DocumentID HAVING bool_or(Number = p_vat))
    SELECT d.first_id, dt.Code, doc.Number, doc.Date::timestamp, COALESCE(NULLIF(c.VatNumber, ''), c.Bulstat), c.Name,
           d.c9, d.c10, d.c11, d.c12, d.c13
    FROM docs d JOIN dbo.Documents doc ON doc.DocumentID = d.DocumentID
    LEFT JOIN dbo.DocumentTypes dt ON dt.DocumentTypeID = doc.DocumentTypeID
    LEFT JOIN dbo.Companies c ON c.CompanyID = d.company_id
    ORDER BY doc.Date, d.first_id
$$;

-- Trial balance of the listed accounts with postings in the year of start up to end (inclusive): opening
-- (initial balances and everything before start), turnovers, closing; balances split into debit and credit.
CREATE FUNCTION fAccountTurnovers(p_list text, p_mode int, p_start timestamp, p_end timestamp)
RETURNS TABLE (Account text, InitialDebitBalance numeric, InitialCreditBalance numeric, DebitTurnover numeric,
               CreditTurnover numeric, FinalDebitTurnover numeric, FinalCreditTurnover numeric)
LANGUAGE sql STABLE AS $$
    WITH t AS (
        SELECT ad.AccountID,
               SUM(CASE WHEN a.IsInitialBalance = 1 OR a.AccountingDate < p_start THEN ad.Amount - ad.RefAmount ELSE 0 END) AS opening,
               SUM(CASE WHEN a.IsInitialBalance = 1 OR a.AccountingDate < p_start THEN 0 ELSE ad.Amount END) AS dt,
               SUM(CASE WHEN a.IsInitialBalance = 1 OR a.AccountingDate < p_start THEN 0 ELSE ad.RefAmount END) AS ct
        FROM dbo.AccountingDetails ad JOIN dbo.Accountings a ON a.AccountingID = ad.AccountingID
        WHERE extract(year from a.AccountingDate) = extract(year from p_start) AND a.AccountingDate <= p_end
          AND ad.AccountID = ANY (string_to_array(p_list, ',')::int[])
        GROUP BY ad.AccountID)
    SELECT ac.Number, GREATEST(t.opening, 0), GREATEST(-t.opening, 0), t.dt, t.ct,
           GREATEST(t.opening + t.dt - t.ct, 0), GREATEST(-(t.opening + t.dt - t.ct), 0)
    FROM t JOIN dbo.Accounts ac ON ac.AccountID = t.AccountID
    ORDER BY ac.Number
$$;

-- ── The demo company ───────────────────────────────────────────────────────────────
INSERT INTO MyCompany VALUES ('Демо Търговия ООД', 'Demo Targovia OOD', '204567891', 'BG204567891', 'Иван Петров Иванов', 'office@demo-targovia.example');
INSERT INTO "system" VALUES ('10.0.5', 'Демо Търговия', 'DEMO');
INSERT INTO Countries VALUES (1, 'BG'), (2, 'DE');
INSERT INTO Addresses VALUES
    (1, 'бул. Витоша 10', 'София', '1000', '+359 2 123 4567', 1, 1),
    (2, 'ул. Марица 5', 'Пловдив', '4000', NULL, 1, 1),
    (3, 'ул. Морска 1', 'Варна', '9000', NULL, 1, 1),
    (4, 'Hauptstraße 1', 'Berlin', '10115', NULL, 2, 1),
    (5, 'ул. Индустриална 3', NULL, NULL, NULL, 1, 1),
    (6, 'ул. Борисова 12', 'Русе', '7000', NULL, 1, 1),
    (7, 'ул. Цар Симеон 4', 'Стара Загора', '6000', NULL, 1, 1);
INSERT INTO MyCompanyAddresses VALUES (1, 1);
INSERT INTO BankAccounts VALUES (1, 'BG18 RZBB 9155 0123 4567 89'), (2, 'BG27RZBB91550198765432');
INSERT INTO MyCompanyBankAccounts VALUES (1, 1, 1), (2, 2, 0);
INSERT INTO AccountCategories VALUES (1, '401'), (2, '411');
INSERT INTO Accounts VALUES
    (1, '0', 'Сметкоплан', NULL, 1, 1, 36, 1, NULL),
    (10, '101', 'Основен капитал', NULL, 2, 2, 3, 1, NULL),
    (11, '122', 'Неразпределена печалба от минали години', NULL, 2, 4, 5, 1, NULL),
    (12, '304', 'Стоки', NULL, 2, 6, 7, 1, NULL),
    (13, '401', 'Доставчици', 1, 2, 8, 9, 1, NULL),
    (14, '411', 'Клиенти', NULL, 2, 10, 13, 1, NULL),
    (15, '411/1', 'Клиенти — вземания', 2, 3, 11, 12, 1, NULL),
    (16, '453', 'Разчети за ДДС', NULL, 2, 14, 19, 1, NULL),
    (17, '453/1', 'ДДС покупки', NULL, 3, 15, 16, 1, NULL),
    (18, '453/2', 'ДДС продажби', NULL, 3, 17, 18, 1, NULL),
    (19, '501', 'Каса в евро', NULL, 2, 20, 21, 1, NULL),
    (20, '503', 'Разплащателни сметки', NULL, 2, 22, 25, 1, NULL),
    (21, '503/1', 'Разплащателна сметка в евро', NULL, 3, 23, 24, 1, NULL),
    (22, '614', 'Административни разходи', NULL, 2, 26, 27, 1, NULL),
    (23, '629', 'Банкови такси', NULL, 2, 28, 29, 1, NULL),
    (24, '702', 'Приходи от продажби на стоки', NULL, 2, 30, 31, 1, NULL),
    (25, '703', 'Приходи от услуги', NULL, 2, 32, 33, 1, NULL),
    (26, '704', 'Приходи от наеми', NULL, 2, 34, 35, 1, NULL),
    (30, '503/2', 'Разплащателна сметка в лева', NULL, 3, 100, 101, 0, 21);
INSERT INTO Terms VALUES (1, 'Продажба на стоки'), (2, 'Покупка на стоки'), (3, 'Плащане'), (4, 'Начални салда'),
    (5, 'Услуги'), (6, 'Банкова такса'), (7, 'Кредитно известие');
INSERT INTO "references" VALUES (1, 'Основна дейност');
INSERT INTO Users VALUES (1, 'Администратор');
INSERT INTO DocumentTypes VALUES (1, '01', 'Фактура'), (2, '03', 'Кредитно известие'), (3, 'BD', 'Банков документ'), (4, 'KO', 'Касов ордер');
INSERT INTO Documents VALUES
    (1, '0000000101', '2026-11-05', 1), (2, '0000000102', '2026-11-10', 1), (3, '0000000103', '2026-11-12', 2),
    (4, '0000000104', '2026-11-15', 1), (5, '0000000105', '2026-11-16', 1), (6, 'ПКО-17', '2026-11-18', 4),
    (7, '2000000501', '2026-11-07', 1), (8, 'ПН-301', '2026-11-20', 3), (9, '3000000077', '2026-11-09', 1),
    (10, '0000000106', '2026-11-22', 1), (11, 'БД-88', '2026-11-25', 3), (12, 'ПКО-2025', '2025-12-15', 4),
    (13, '0000000099', '2026-10-28', 1), (14, '0000000107', '2026-12-01', 1);
INSERT INTO VatTerms VALUES (1, 'Без ДДС'), (2, '20 %'), (3, '9 %'), (4, '0 %'), (5, 'ВОД'), (6, 'Освободена доставка'),
    (7, 'Покупка с пълен кредит'), (8, 'Покупка без кредит'), (9, 'Покупка с частичен кредит'), (10, 'ВОП'), (11, 'Услуги в ЕС');
INSERT INTO Currencies VALUES (1, 'EUR'), (2, 'USD');
INSERT INTO AccountingCurrencyDetails VALUES (1, 2, 3480.00, 1.160000);
INSERT INTO Companies VALUES
    (1, 'Алфа Клиент ЕООД', 'Alfa Klient EOOD', '131234567', 'BG131234567', 1),
    (2, 'Бета Доставки АД', 'Beta Dostavki AD', '175123456', 'BG175123456', 1),
    (3, 'Gamma GmbH', 'Gamma GmbH', NULL, 'DE123456789', 1),
    (4, 'Делта Сервиз ООД', NULL, '200111222', 'BG200111222', 1),
    (5, 'Иван Георгиев', NULL, NULL, NULL, 0),
    (6, 'Служебен партньор', NULL, '999999999', NULL, 0),
    (7, 'Петър Стоянов', NULL, '999999999', '', 0);
INSERT INTO CompanyAddresses VALUES (1, 1, 2), (2, 2, 3), (3, 3, 4), (4, 4, 5), (5, 5, 6), (6, 7, 7);
INSERT INTO Accountings VALUES
    (1, 'НС-1', '2026-01-01', '2026-01-02 09:00', 1, 1, 4, 1, 1, NULL, '2026-01-01'),
    (2, '101', '2026-11-05', '2026-11-05 10:00', 3, 0, 1, 1, 1, 1, '2026-11-01'),
    (3, '102', '2026-11-10', '2026-11-10 10:00', 3, 0, 1, 1, 1, 2, '2026-11-01'),
    (4, '103', '2026-11-12', '2026-11-12 10:00', 3, 0, 7, 1, 1, 3, '2026-11-01'),
    (5, '104', '2026-11-15', '2026-11-15 10:00', 3, 0, 1, 1, 1, 4, '2026-11-01'),
    (6, '105', '2026-11-16', '2026-11-16 10:00', 3, 0, 5, 1, 1, 5, '2026-11-01'),
    (7, '106', '2026-11-18', '2026-11-18 10:00', 1, 0, 3, 1, 1, 6, '2026-11-01'),
    (8, '107', '2026-11-07', '2026-11-07 10:00', 2, 0, 2, 1, 1, 7, '2026-11-01'),
    (9, '108', '2026-11-20', '2026-11-20 10:00', 1, 0, 3, 1, 1, 8, '2026-11-01'),
    (10, '109', '2026-11-09', '2026-11-09 10:00', 2, 0, 5, 1, 1, 9, '2026-11-01'),
    (11, '110', '2026-11-09', '2026-11-09 10:05', 2, 0, 5, 1, 1, 9, '2026-11-01'),
    (12, '111', '2026-11-22', '2026-11-22 10:00', 3, 0, 1, 1, 1, 10, '2026-11-01'),
    (13, '112', '2026-11-25', '2026-11-25 10:00', 1, 0, 6, 1, 1, 11, '2026-11-01'),
    (14, '2025-77', '2025-12-15', '2025-12-15 10:00', 1, 0, 3, 1, 1, 12, '2025-12-01'),
    (15, '099', '2026-10-28', '2026-10-28 10:00', 3, 0, 5, 1, 1, 13, '2026-11-01'),
    (16, '113', '2026-12-01', '2026-12-01 10:00', 3, 0, 1, 1, 1, 14, '2026-12-01');
INSERT INTO AccountingDetails VALUES
    -- opening balances 01.01.2026
    (1, 1, 21, NULL, 1, 10000, 0, 1, NULL, NULL), (2, 1, 12, NULL, 1, 5000, 0, 1, NULL, NULL),
    (3, 1, 19, NULL, 1, 500, 0, 1, NULL, NULL), (4, 1, 15, NULL, 1, 1200, 0, 1, 1, NULL),
    (5, 1, 10, NULL, -1, 0, 5000, 1, NULL, NULL), (6, 1, 13, NULL, -1, 0, 2400, 1, 2, NULL),
    (7, 1, 11, NULL, -1, 0, 9300, 1, NULL, NULL),
    -- sale, 20 %
    (8, 2, 15, 24, 1, 1200, 0, 1, 1, NULL), (9, 2, 24, 15, -1, 0, 1000, 2, NULL, NULL), (10, 2, 18, 15, -1, 0, 200, 2, NULL, NULL),
    -- intra-EU supply, invoiced in USD
    (11, 3, 15, 24, 1, 3000, 0, 1, 3, 1), (12, 3, 24, 15, -1, 0, 3000, 5, NULL, NULL), (13, 3, 18, 15, -1, 0, 0, 5, NULL, NULL),
    -- credit note (red reversal)
    (14, 4, 15, 24, 1, -120, 0, 1, 1, NULL), (15, 4, 24, 15, -1, 0, -100, 2, NULL, NULL), (16, 4, 18, 15, -1, 0, -20, 2, NULL, NULL),
    -- retail sale to the placeholder partner, paid in cash
    (17, 5, 19, 24, 1, 600, 0, 1, 6, NULL), (18, 5, 24, 19, -1, 0, 500, 2, NULL, NULL), (19, 5, 18, 19, -1, 0, 100, 2, NULL, NULL),
    -- services, 9 %, to a person without EIK, and his cash payment
    (20, 6, 15, 25, 1, 109, 0, 1, 5, NULL), (21, 6, 25, 15, -1, 0, 100, 3, NULL, NULL), (22, 6, 18, 15, -1, 0, 9, 3, NULL, NULL),
    (23, 7, 19, 15, 1, 109, 0, 1, NULL, NULL), (24, 7, 15, 19, -1, 0, 109, 1, 5, NULL),
    -- purchase of goods and its bank payment
    (25, 8, 12, 13, 1, 2000, 0, 7, NULL, NULL), (26, 8, 17, 13, 1, 400, 0, 7, NULL, NULL), (27, 8, 13, 12, -1, 0, 2400, 1, 2, NULL),
    (28, 9, 13, 21, 1, 2400, 0, 1, 2, NULL), (29, 9, 21, 13, -1, 0, 2400, 1, NULL, NULL),
    -- one purchase document split across two accountings (base, then VAT)
    (30, 10, 22, 13, 1, 500, 0, 7, NULL, NULL), (31, 10, 13, 22, -1, 0, 500, 1, 4, NULL),
    (32, 11, 17, 13, 1, 100, 0, 7, NULL, NULL), (33, 11, 13, 17, -1, 0, 100, 1, 4, NULL),
    -- sale to a partner whose EIK is all nines
    (34, 12, 15, 24, 1, 240, 0, 1, 7, NULL), (35, 12, 24, 15, -1, 0, 200, 2, NULL, NULL), (36, 12, 18, 15, -1, 0, 40, 2, NULL, NULL),
    -- bank fee
    (37, 13, 23, 21, 1, 5, 0, 1, NULL, NULL), (38, 13, 21, 23, -1, 0, 5, 1, NULL, NULL),
    -- 2025, in lev: a customer paid into the lev account, which is mapped to the euro account
    (39, 14, 30, 15, 1, 195.58, 0, 1, NULL, NULL), (40, 14, 15, 30, -1, 0, 195.58, 1, 1, NULL),
    -- exempt services posted in October and declared in the November diary
    (41, 15, 15, 25, 1, 300, 0, 1, 4, NULL), (42, 15, 25, 15, -1, 0, 300, 6, NULL, NULL), (43, 15, 18, 15, -1, 0, 0, 6, NULL, NULL),
    -- a sale of the next month, dated on its first day
    (44, 16, 15, 24, 1, 120, 0, 1, 1, NULL), (45, 16, 24, 15, -1, 0, 100, 2, NULL, NULL), (46, 16, 18, 15, -1, 0, 20, 2, NULL, NULL);
INSERT INTO AccountingPaymentDetails VALUES (7, 6, 6), (9, 8, 8);
