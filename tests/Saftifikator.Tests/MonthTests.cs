using Saftifikator.Core;
using Saftifikator.Core.Licensing;
using Saftifikator.Core.Profile;

namespace Saftifikator.Tests;

public class MonthTests
{
    [Fact]
    public void BuildMonth_on_the_demo_database_agrees_with_delta_and_lists_what_to_fill_in()
    {
        var service = new SaftService(new LicenseService());
        var result = service.BuildMonth(DeltaTests.Demo, new ClientProfile(), 2026, 11, null);
        foreach (var c in result.Controls) Console.WriteLine($"{c.Ok} {c.What} {c.Ours} {c.Delta}");
        foreach (var i in result.Issues) Console.WriteLine(i);
        Assert.All(result.Controls, c => Assert.True(c.Ok, c.What));
    }
}
