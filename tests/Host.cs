// Runs the example host, the plugin's start, on a script in a process of its own (the plugin's
// state is static), with an optional config file written first, and returns what it printed.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static string Run(string script, string config = null, params string[] peers)
    {
        string dir = Path.Combine(Path.GetTempPath(), "2ndhoe-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        if (config != null) File.WriteAllText(Path.Combine(dir, "prilelin.2ndHoe.cfg"), config);
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" - \"{dir}\" {string.Join(" ", peers)}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process p = Process.Start(start);
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        // The plugin's log comes on standard error, read alongside so that neither pipe fills.
        var errors = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Directory.Delete(dir, true);
        Assert.True(p.ExitCode == 0 && !output.Contains("? "), output + errors.Result);
        return output;
    }

    // The heights printed by "height" and "grid" lines, in order.
    public static float[] Heights(string output) =>
        Regex.Matches(output, @"^height \S+ \S+: (\S+)", RegexOptions.Multiline).Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    // The lines that start with a prefix (such as "height " for the height and paint), in order.
    public static string[] Lines(string output, string prefix) => output.Split('\n').Where(l => l.StartsWith(prefix)).ToArray();

    public static string[] Messages(string output) => output.Split('\n').Where(l => l.StartsWith("[TopLeft]") || l.StartsWith("[Center]")).Select(l => l.Trim()).ToArray();
}
