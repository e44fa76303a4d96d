using Xunit;

public class GoalRelayPipeTests
{
    [Theory]
    [InlineData("{\"pipeName\":\"\\\\\\\\.\\\\pipe\\\\CodexPocket-goal-relay-0123456789abcdef0123456789abcdef\",\"extra\":1}")]
    [InlineData("{\"pipeName\":42}")]
    [InlineData("{\"pipeName\":\"\\\\\\\\.\\\\pipe\\\\other-0123456789abcdef0123456789abcdef\"}")]
    [InlineData("{\"pipeName\":\"\\\\\\\\.\\\\pipe\\\\CodexPocket-goal-relay-0123456789abcdef0123456789abcdef\\n\"}")]
    [InlineData("[1]")]
    public void FirstLineThatIsNotOnlyAValidPipeNameIsRefused(string first)
    {
        var result = Programs.Run("GoalRelayPipe.exe", "", first + "\n");
        Assert.Equal(1, result.Code);
        Assert.Equal("{\"type\":\"error\",\"detail\":\"InvalidDataException\"}", result.Output.Trim());
    }
}
