namespace DaltaNia;

/// <summary>
/// Runs the self-check once and prints one line a check; --on-demand adds the card terminal check.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var checks = await new SelfCheck(new AgentConfig(), Console.Error.WriteLine).RunAsync(args.Contains("--on-demand"));

        foreach (var check in checks)
        {
            Console.WriteLine((check.Ok ? "OK " : "FAILED ") + check.Name + ": " + check.Detail);
        }

        return checks.All(check => check.Ok) ? 0 : 1;
    }
}
