/*
 * Lists the named cell styles that export code can pick between.
 */
namespace Saftifikator.Core.Export;

public enum XlsxStyle
{
    Normal,
    Header,
    ToFill,
    Title,
    Amount,     // #,##0.00
}
