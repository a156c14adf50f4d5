using System.Diagnostics;

namespace SolteDex.Tests;

/// <summary>Runs the phone stand-in (stubs/PhoneHost) on the app, typing the commands as a user would.</summary>
public sealed class Phone : IDisposable
{
    public const string Url = "http://127.0.0.1:5080/";
    public const string Key = "demo-key";

    readonly string preferences = Path.GetTempFileName();

    /// <summary>A phone whose saved connection is the key for the web service stand-in, or none.</summary>
    public Phone(string? key = null)
    {
        File.WriteAllText(preferences, key == null ? "{}" : $"{{\"Ws\":\"{Url}\u00D0{key}\"}}");
    }

    public string Preferences => File.ReadAllText(preferences);

    /// <summary>Starts the app, types the commands, and returns each screen it printed, the start screen first.</summary>
    public List<string> Run(params string[] commands)
    {
        ProcessStartInfo start = new("dotnet", Path.Combine(AppContext.BaseDirectory, "PhoneHost.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["PHONE_PREFERENCES"] = preferences },
        };
        using Process phone = Process.Start(start)!;
        phone.ErrorDataReceived += (_, _) => { };
        phone.BeginErrorReadLine();
        foreach (string command in commands) phone.StandardInput.WriteLine(command);
        phone.StandardInput.WriteLine("quit");
        string output = phone.StandardOutput.ReadToEnd();
        phone.WaitForExit();
        return output.Split("\n---\n", StringSplitOptions.RemoveEmptyEntries).Select(s => s + "\n").ToList();
    }

    public void Dispose() => File.Delete(preferences);
}
