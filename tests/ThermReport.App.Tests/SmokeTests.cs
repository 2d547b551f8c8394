using Avalonia.Controls;
using Xunit;

namespace ThermReport.App.Tests;

public class SmokeTests
{
    [Fact]
    public Task DrawingWindowOpens() => Headless.Run(async () =>
    {
        var w = new DrawingWindow((string?)null);
        w.Show();
        await Task.Delay(50);
        Assert.NotNull(w.View);
        w.Close();
    });
}
