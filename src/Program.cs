using System.Globalization;
namespace ZensaVan;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The apply run branches first and returns, so it never runs the update check itself.
        if (Argument(args, "--apply-launcher-update") is { } planPath)
            return await LauncherSelfUpdater.ApplyAsync(planPath);
        string? shown = null;
        // --skip-launcher-update-once bypasses the check; the callback prints a progress text only
        // when it differs from the last one.
        if (!args.Contains("--skip-launcher-update-once") &&
            await LauncherSelfUpdater.TryStartAsync(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                (text, _) => { if (text != shown) Console.WriteLine(shown = text); }))
            return 0;
        Console.WriteLine($"ZensaVan launcher {LauncherSelfUpdater.CurrentVersion}");
        // A health receipt is written only when both path and token are given.
        if (Argument(args, "--launcher-update-health-file") is { } healthPath &&
            Argument(args, "--launcher-update-health-token") is { } token)
            LauncherSelfUpdater.WriteHealthReceipt(healthPath, token);
        Console.ReadLine();
        return 0;
    }

    private static string? Argument(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        // Null when the flag is absent or is the last argument.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
