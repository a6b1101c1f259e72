namespace Saftifikator.Core.Xml;

public static class XsdValidator
{
    public static List<string> Validate(string path, int maxErrors) => throw new NotImplementedException();
}
