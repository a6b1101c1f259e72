namespace Saftifikator.Core;

/// <summary>The product's own facts.</summary>
public static class SaftifikatorProduct
{
    /// <summary>The version every project of the solution is built with (Directory.Build.props).</summary>
    public static readonly string Version = typeof(SaftifikatorProduct).Assembly.GetName().Version!.ToString(3);
}
