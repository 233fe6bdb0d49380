using Xunit;

namespace ZallaRia.Tests;

public class JobTests
{
    [Fact]
    public void EmptyApiKeyShowsThePromptAndPollsNothing()
    {
        using var api = new Api();
        api.Write("NQ_NDX", new Snap());
        using var nq = Host.Open(new ZallaRiaNQ(), 24000, 26000, 25000, 25010, 25020);

        Thread.Sleep(1000); // a source would have asked at once

        Assert.Contains("GexBot: enter API key", nq.Texts());
        Assert.Empty(api.Requests);
    }
}
