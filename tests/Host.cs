using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// Runs the example host on typed commands, in a fresh working and save folder, and returns all it printed.
internal static class Host
{
    internal static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "SmartFifth.sln"))) return dir.FullName;
        }
        throw new DirectoryNotFoundException("SmartFifth.sln");
    }

    internal static string Run(params string[] commands) { return RunOn(Path.Combine(Root, "Mods"), commands); }

    // A host and a client (the example's --mp): each command starts with "host", "client" or "both".
    internal static string RunMultiplayer(params string[] commands) { return Run(true, Path.Combine(Root, "Mods"), commands); }

    // The same, saving under the given folder (the example's --save).
    internal static string RunMultiplayerSaved(string save, params string[] commands) { return Run(true, Path.Combine(Root, "Mods"), commands, save); }

    // Runs the host on a copy of the Mods folder with files edited as a modder would: each edit names a file under
    // Mods/ and replaces a text in it; with no text it writes a new file, with no replacement it deletes the file.
    internal static string RunEdited((string File, string Text, string Replacement)[] edits, params string[] commands)
    {
        string mods = Directory.CreateTempSubdirectory("smartfifthmods").FullName, from = Path.Combine(Root, "Mods");
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(mods, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        foreach ((string file, string text, string replacement) in edits)
        {
            string path = Path.Combine(mods, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (replacement == null) File.Delete(path);
            else if (text == null) File.WriteAllText(path, replacement);
            else
            {
                string content = File.ReadAllText(path);
                Assert.Contains(text, content);
                File.WriteAllText(path, content.Replace(text, replacement));
            }
        }
        try { return RunOn(mods, commands); }
        finally { Directory.Delete(mods, true); }
    }

    private static string RunOn(string mods, string[] commands) { return Run(false, mods, commands); }

    private static string Run(bool multiplayer, string mods, string[] commands, string save = null)
    {
        string work = Directory.CreateTempSubdirectory("smartfifth").FullName;
        File.WriteAllLines(Path.Combine(work, "commands.txt"), commands);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--mods", mods, "commands.txt" }) start.ArgumentList.Add(arg);
        if (multiplayer) start.ArgumentList.Add("--mp");
        if (save != null) foreach (string arg in new[] { "--save", save }) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120000), "the host did not finish");
        Directory.Delete(work, true);
        return output + error.Result;
    }

    // The text an entity's state shows after "state <id>", up to the next command.
    internal static string State(string output, int id, int nth = 1, string side = "")
    {
        int at = -1;
        for (int i = 0; i < nth; i++) at = output.IndexOf("> " + side + "state " + id, at + 1, StringComparison.Ordinal);
        Assert.True(at >= 0, "no state " + id);
        int end = output.IndexOf("\n> ", at + 1, StringComparison.Ordinal);
        return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
    }

    // The text a command printed, up to the next command (its nth run).
    internal static string After(string output, string command, int nth = 1)
    {
        int at = -1;
        for (int i = 0; i < nth; i++) at = output.IndexOf("> " + command + "\n", at + 1, StringComparison.Ordinal);
        Assert.True(at >= 0, "no " + command);
        int end = output.IndexOf("\n> ", at + 1, StringComparison.Ordinal);
        return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
    }

    // The position "at (x, y, z)" an entity's state shows.
    internal static float[] Position(string state)
    {
        Match m = Regex.Match(state, @" at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        Assert.True(m.Success, state);
        return new[] { float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value) };
    }
}
