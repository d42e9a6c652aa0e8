/*
 * Launches the StarMap loader with `dotnet StarMap.dll` as a child process whose `KSA_DOCUMENTS`
 * points at a fresh temporary folder, and talks to it over standard input and output, one command
 * line answered by one line. `Start` must run before `Ask` or `Debris`, while `Write` can seed
 * files before `Start`. `Dispose` ends input, waits, and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DebrisSweep.Tests;

// The StarMap loader with the mod, started as a user starts it, in a documents folder of its own; one answer a command.
internal sealed class Game : IDisposable
{
    /// <summary>
    /// A new uniquely named folder per `Game`, so no two tests share logs or settings.
    /// </summary>
    public readonly string Documents = Directory.CreateTempSubdirectory("debris-").FullName;
    private Process? _process;

    public string Log => File.ReadAllText(Path.Combine(Documents, "logs", "DebrisSweep.log"));
    public string SettingsFile => Path.Combine(Documents, "DebrisSweep", "settings.txt");

    public Game Start(string? world = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "StarMap.dll"));
        if (world != null) { start.ArgumentList.Add("--world"); start.ArgumentList.Add(world); }
        start.Environment["KSA_DOCUMENTS"] = Documents;
        _process = Process.Start(start)!;
        // Reading the banner line here keeps every later `Ask` reading the answer to its own
        // command.
        Assert.StartsWith("documents: ", _process.StandardOutput.ReadLine());
        return this;
    }

    public string Ask(string command)
    {
        _process!.StandardInput.WriteLine(command);
        // Blocks until the loader writes a line; one line per command keeps commands and answers
        // paired.
        return _process.StandardOutput.ReadLine()!;
    }

    /// <summary>
    /// The answer must parse as a JSON object, or `AsObject` throws.
    /// </summary>
    public JsonObject Debris(string request) => JsonNode.Parse(Ask("debris " + request))!.AsObject();

    public void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Documents, file))!);
        File.WriteAllText(Path.Combine(Documents, file), text);
    }

    public void Dispose()
    {
        // Closing input ends the command stream; the wait is capped at 10 seconds before the
        // folder is deleted recursively.
        if (_process is { HasExited: false }) { _process.StandardInput.Close(); _process.WaitForExit(10000); }
        Directory.Delete(Documents, true);
    }
}
