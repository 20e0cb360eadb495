// The tests share process state (environment, console, the program's static fields), so they run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeRia.Tests;

/// <summary>
/// Runs the program as a user would, with a fresh user folder, and keeps what it printed.
/// </summary>
internal static class Cli
{
    internal static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try { return (Program.Main(args).GetAwaiter().GetResult(), output.ToString()); }
        finally { Console.SetOut(previousOut); Console.SetError(previousError); }
    }

    /// <summary>
    /// Storage.UserRoot follows XDG_DATA_HOME on this machine.
    /// </summary>
    internal static void FreshUser() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("almeria-user-").FullName);
}
