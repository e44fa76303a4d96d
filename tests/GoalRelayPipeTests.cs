/*
 * Checks the relay that connects to a pipe named on its first stdin line. Each malformed first
 * line must end the program with exit code 1 and one JSON error event. A separate test drives the
 * relay's private event writer by reflection against a deliberately slow Console.Out. It checks
 * that a burst of events waits for the writer rather than marking the output as failed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class GoalRelayPipeTests
{
    /// <summary>
    /// In C#, each "\\\\\\\\" becomes "\\\\" in the JSON, which decodes to the two leading
    /// backslashes of a Windows pipe path. The cases are an extra key, a number instead of a
    /// string, another prefix, a trailing newline escape inside the name, and an array instead of
    /// an object.
    /// </summary>
    [Theory]
    [InlineData("{\"pipeName\":\"\\\\\\\\.\\\\pipe\\\\CodexPocket-goal-relay-0123456789abcdef0123456789abcdef\",\"extra\":1}")]
    [InlineData("{\"pipeName\":42}")]
    [InlineData("{\"pipeName\":\"\\\\\\\\.\\\\pipe\\\\other-0123456789abcdef0123456789abcdef\"}")]
    [InlineData("{\"pipeName\":\"\\\\\\\\.\\\\pipe\\\\CodexPocket-goal-relay-0123456789abcdef0123456789abcdef\\n\"}")]
    [InlineData("[1]")]
    public void FirstLineThatIsNotOnlyAValidPipeNameIsRefused(string first)
    {
        // The case is followed by a newline so that it arrives as one complete first line.
        var result = Programs.Run("GoalRelayPipe.exe", "", first + "\n");
        Assert.Equal(1, result.Code);
        // The error detail names only the exception type, so every case here must fail the same
        // way.
        Assert.Equal("{\"type\":\"error\",\"detail\":\"InvalidDataException\"}", result.Output.Trim());
    }

    /// <summary>
    /// The text is discarded and only calls are counted. Each WriteLine(string) takes 5 ms, so 100
    /// events need at least half a second.
    /// </summary>
    sealed class SlowOut : StringWriter { public int Lines; public override void WriteLine(string value) { Thread.Sleep(5); Lines++; } }

    [Fact]
    public void ABurstOfEventsWaitsForASlowStdoutInsteadOfFailing()
    {
        // The pipe itself is Windows only, so the relay's event output is driven directly: 100
        // events in one burst, faster than stdout takes them.
        var type = typeof(GoalRelayPipe).GetNestedType("Output", BindingFlags.NonPublic);
        // Console.Out is process-wide, so it is saved and restored in finally even if an assertion
        // throws.
        var console = Console.Out;
        var slow = new SlowOut();
        Console.SetOut(slow);
        try
        {
            // The nonPublic argument true lets Activator use the nested type's non-public
            // constructor.
            var events = Activator.CreateInstance(type, true);
            // Each event is an anonymous object passed through reflection. The burst is queued far
            // faster than SlowOut can take it.
            for (int i = 0; i < 100; i++) type.GetMethod("Emit").Invoke(events, new object[] { new { type = "data", id = 1, data = "line " + i } });
            type.GetMethod("Finish").Invoke(events, null);
            // Failed must still be uncompleted after Finish, so a slow stdout has to be waited on
            // rather than reported as a failure.
            Assert.False(((TaskCompletionSource<bool>)type.GetField("Failed").GetValue(events)).Task.IsCompleted);
            // The count is read right after Finish, so Finish must return only once all 100 lines
            // have reached Console.Out.
            Assert.Equal(100, slow.Lines);
        }
        finally { Console.SetOut(console); }
    }
}
