using System;
using System.Diagnostics;
using System.Linq;

// Runs the built start as a user would: arguments and input lines in, printed lines out.
internal static class Start
{
    public static string Run(string arguments, params string[] input)
    {
        // "Example.dll" is relative, so it resolves against the working directory below.
        var startInfo = new ProcessStartInfo("dotnet", "Example.dll " + arguments)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using Process process = Process.Start(startInfo);
        foreach (string line in input) process.StandardInput.WriteLine(line);
        // Closing input marks its end, so a start reading until no more lines arrive can exit
        // instead of waiting.
        process.StandardInput.Close();
        // Read everything before waiting; waiting first could hang once the output pipe fills.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // A dedicated server on 8888 whose local client connects first; the frames after that.
    public static string Connected(params string[] input) =>
        Run("-batchmode -port=8888", new[] { "ip 127.0.0.1", "port 8888", "play" }.Concat(input).ToArray());

    // The line printed after each command's frame: "message | lobby shown|hidden[ | hole (x, y, z)]".
    public static string[] Frames(string output, int skip = 3) =>
        output.Split('\n').Where(line => line.StartsWith("> ")).Skip(skip).Select(line => line.Substring(2)).ToArray();
}
