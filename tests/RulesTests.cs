using MutagenicWilds;
using Xunit;

namespace MutagenicWilds.Tests;

public class RulesTests
{
    [Fact]
    public void BlastArmourScalesAndInverts()
    {
        Assert.Equal(6f, BlastRules.AfterArmour(10f, 4f));
        Assert.Equal(2.5f, BlastRules.AfterArmour(10f, 10f));
        Assert.Equal(10f, BlastRules.BeforeArmour(2.5f, 10f), 3);
        // A blast under the victim's cap passes untouched; one over it is cut to the cap.
        Assert.Equal(10f, BlastRules.ForVictim(10f, 100f, 0f, 0.5f));
        Assert.Equal(50f, BlastRules.ForVictim(80f, 100f, 0f, 0.5f));
    }

    [Fact]
    public void FirstFindBookKeepsTheFirstClaimAndCountsBadLines()
    {
        var book = new FirstFindBook();
        Assert.True(book.Claim("m:vampiric", "Ann\tX", 5));
        Assert.False(book.Claim("m:vampiric", "Bob", 9));
        var back = FirstFindBook.Parse(book.Serialize() + "x:bad\tBob\t1\nm:giant\tCy\tnot-a-number\n", out int bad);
        Assert.Equal("Ann X", back.Get("m:vampiric").name);
        Assert.Equal(2, bad);
        Assert.Null(FirstFindBook.Parse("not the header", out _));
    }
}
