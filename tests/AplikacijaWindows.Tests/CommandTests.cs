/*
 * Checks that an exception thrown by a RelayCommand's action comes out of Execute instead of being
 * swallowed.
 */
using AplikacijaWindows.ViewModels;

namespace AplikacijaWindows.Tests;

public class CommandTests
{
    [Fact]
    public void FailingActionReachesTheCaller()
    {
        var command = new RelayCommand<string>(_ => throw new InvalidOperationException("save failed"));
        Assert.Throws<InvalidOperationException>(() => command.Execute("x"));
    }
}
