/*
 * Immutable link from a payment accounting ID to a referenced accounting ID and document number.
 */
namespace Saftifikator.Core.Delta;

public sealed record PaymentLink(int PaymentAccountingID, int RefAccountingID, string DocNumber);
