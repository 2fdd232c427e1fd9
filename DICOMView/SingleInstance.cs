using System.IO.Pipes;

namespace DICOMView;

/// <summary>
/// Keeps one running copy of the program: a second launch hands its paths to the first over a
/// named pipe, one path a line, and exits.
/// </summary>
internal static class SingleInstance
{
    private static string PipeName => "DICOMView-" + Environment.UserName;

    /// <summary>Sends the paths to a running copy; false when none answers.</summary>
    public static bool Send(IReadOnlyList<string> paths)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(300);
            using var writer = new StreamWriter(pipe);
            foreach (var path in paths)
                writer.WriteLine(Path.GetFullPath(path));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Receives the paths of later launches in the background, one call a launch.</summary>
    public static void Listen(Action<string[]> received)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe);
                    var paths = new List<string>();
                    while (reader.ReadLine() is { } line)
                        if (line.Length > 0) paths.Add(line);
                    received(paths.ToArray());
                }
                catch (IOException)
                {
                    // A launch that hung up halfway is dropped; the next one gets a fresh pipe.
                }
            }
        }) { IsBackground = true, Name = "SingleInstance" };
        thread.Start();
    }
}
