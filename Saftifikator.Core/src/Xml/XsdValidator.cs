using System.Xml;
using System.Xml.Schema;

namespace Saftifikator.Core.Xml;

/// <summary>
/// Checks a written SAF-T file against the monthly schema that ships inside this library (SaftMonthly.xsd).
/// </summary>
public static class XsdValidator
{
    static readonly Lazy<XmlSchemaSet> Schemas = new(() =>
    {
        using var stream = typeof(XsdValidator).Assembly.GetManifestResourceStream("Saftifikator.Core.Xml.SaftMonthly.xsd")!;
        var set = new XmlSchemaSet();
        set.Add(XmlSchema.Read(stream, null)!);
        set.Compile();
        return set;
    });

    /// <returns>The schema errors with their line and position; empty when the file is valid; at most <paramref name="maxErrors"/>.</returns>
    public static List<string> Validate(string path, int maxErrors)
    {
        var errors = new List<string>();
        var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = Schemas.Value };
        settings.ValidationEventHandler += (_, e) =>
        {
            if (errors.Count < maxErrors)
                errors.Add($"ред {e.Exception.LineNumber}, позиция {e.Exception.LinePosition}: {e.Message}");
        };
        try
        {
            using var reader = XmlReader.Create(path, settings);
            while (errors.Count < maxErrors && reader.Read()) { }
        }
        catch (XmlException e) when (errors.Count < maxErrors)
        {
            errors.Add($"ред {e.LineNumber}, позиция {e.LinePosition}: {e.Message}");
        }
        return errors;
    }
}
