using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class EscapeKeyTests
{
    [Fact]
    public void SmokeIgnoresIdle() => Assert.Equal(EscapeAction.Ignore, EscapeKey.Decide(DictationState.Idle, 1000));
}
