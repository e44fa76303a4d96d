/*
 * Runs a built program under Mono from out/ or from a given copy of it. The program gets the text
 * as stdin, which is then closed, and both output streams are collected. The exit code and both
 * streams come back together in one Result.
 */
using System;
using System.Diagnostics;
using System.IO;

/// <summary>Runs the built programs in out/ (or a copy of it) as their users do.</summary>
internal static class Programs
{
    /// <summary>
    /// Two levels above the test assembly's folder, then out/.
    /// </summary>
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));

    public sealed class Result { public int Code; public string Output, Error; }

    /// <summary>
    /// The arguments are appended unquoted, so Mono's command line splits them on spaces.
    /// </summary>
    public static Result Run(string exe, string arguments, string input = "", string folder = null)
    {
        // Only the program path is quoted, since temporary folder names may contain spaces.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder ?? Out, exe) + "\" " + arguments)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info))
        {
            // stderr is read asynchronously while stdout is read to the end. Reading both
            // synchronously could deadlock if the child filled the stderr pipe.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin gives the child end-of-file after the given input.
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            // A child still running 60 s after its stdout closed is killed, and the run fails with
            // TimeoutException naming the program.
            if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe); }
            return new Result { Code = process.ExitCode, Output = output, Error = error.Result };
        }
    }
}
