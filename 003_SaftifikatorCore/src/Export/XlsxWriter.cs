namespace Saftifikator.Core.Export;

public static class XlsxWriter
{
    public static void Write(string path, IReadOnlyList<XlsxSheet> sheets) => throw new NotImplementedException();
}
