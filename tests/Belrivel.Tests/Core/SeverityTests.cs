using Belrivel.Core;

namespace Belrivel.Tests.Core;

public class SeverityTests
{
    [Fact]
    public void Good_names_count_as_ok_and_info_is_not_scored()
    {
        foreach (var s in new[] { Severity.None, Severity.Good, Severity.Safe, Severity.Protected })
            Assert.True(new ProtectionItem("x", "x", "", s).IsOk);
        Assert.Equal(Severity.Ok, default(Severity));
        Assert.Equal(100, ProtectionScore.Compute([new("a", "a", "", Severity.None), new("b", "b", "", Severity.Info)]));
    }
}
