using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Views;
using Xunit;
using Phase = OsmanlicaKlavye.Views.TypingTestModel.Phase;

/// Only what runs before the test's timer (a WinUI DispatcherTimer) starts.
public class PracticeTests
{
    static readonly List<TrainingData.Word> Shipped = TrainingData.Shared!.Words;

    [Theory]
    [InlineData(TypingTestModel.Level.Basic)]
    [InlineData(TypingTestModel.Level.Medium)]
    [InlineData(TypingTestModel.Level.Advanced)]
    public void EachLevelDrawsFromItsShareOfTheShippedWords(TypingTestModel.Level level)
    {
        var test = new TypingTestModel { CurrentLevel = level };
        // Basic uses the first 300 shipped words, Medium the first 1200, and Advanced words from
        // index 600 on with at least four runes.
        var pool = (level switch
        {
            TypingTestModel.Level.Basic => Shipped.Take(300),
            TypingTestModel.Level.Medium => Shipped.Take(1200),
            _ => Shipped.Skip(600).Where(w => w.O.EnumerateRunes().Count() >= 4),
        }).ToHashSet();
        Assert.NotEmpty(test.Words);
        Assert.All(test.Words, w => Assert.Contains(w, pool));
    }

    [Fact]
    public void APoolOfOneTypeableWordStillFillsTheTest()
    {
        var only = Shipped[0];
        // The draw runs under a 10 s limit so that a pool of one word fails the test instead of
        // hanging it.
        var draw = Task.Run(() => new TypingTestModel
            { IsTypeable = w => w == only, CurrentLevel = TypingTestModel.Level.Basic });
        Assert.True(draw.Wait(TimeSpan.FromSeconds(10)));
        Assert.NotEmpty(draw.Result.Words);
        Assert.All(draw.Result.Words, w => Assert.Equal(only, w));
    }

    [Fact]
    public void BlankOrWrongFirstInputDoesNotStart()
    {
        var test = new TypingTestModel { CurrentLevel = TypingTestModel.Level.Basic };
        // Whitespace-only input is dropped and does not start the test.
        test.InputChanged(" \n");
        Assert.Equal("", test.Input);
        Assert.Equal(Phase.Ready, test.CurrentPhase);

        var first = test.Current!.O.EnumerateRunes().First();
        // Any shipped rune other than the expected first one.
        var wrong = Shipped.SelectMany(w => w.O.EnumerateRunes()).First(r => r != first).ToString();
        test.InputChanged(wrong);
        Assert.Equal(Phase.Ready, test.CurrentPhase);
        // A wrong first key leaves the test Ready and records no result.
        Assert.True(test.WaitingForCorrectStart);
        Assert.Empty(test.Results);
    }
}
