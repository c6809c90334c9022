/*
 * Runs the built bootstrapper end to end against a local HTTP server and checks its console output
 * and the files it leaves behind. Each test builds its own folders under a fresh temporary root,
 * which Dispose deletes recursively. RunBootstrapper does the work for both tests: it picks a free
 * loopback port and starts the server script on it. It waits until that port accepts connections,
 * then launches the bootstrapper with BOOTSTRAPPER_URL pointing at the requested file, sends one
 * key at its prompt and returns the exit code with the captured output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class BootstrapperTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("bootstrapper-test-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ReplacesOldFilesWithTheDownloadedPackage()
    {
        // Creating package/docs also creates package, and Parent gives back the package folder to
        // zip.
        var package = Directory.CreateDirectory(Path.Combine(root, "package", "docs")).Parent!.FullName;
        File.WriteAllText(Path.Combine(package, "readme.txt"), "top-level file");
        File.WriteAllText(Path.Combine(package, "docs", "notes.txt"), "file in a subfolder");
        var served = Directory.CreateDirectory(Path.Combine(root, "served")).FullName;
        ZipFile.CreateFromDirectory(package, Path.Combine(served, "package.zip"));
        var work = Directory.CreateDirectory(Path.Combine(root, "work", "ExtractedFiles")).Parent!.FullName;
        // These leftovers stand for an earlier run; old.txt must be gone after the bootstrapper
        // clears ExtractedFiles.
        File.WriteAllText(Path.Combine(work, "ExtractedFiles", "old.txt"), "left by an earlier run");
        File.WriteAllText(Path.Combine(work, "NewID Executor.zip"), "old package");

        var (exitCode, output) = RunBootstrapper(served, "package.zip", work);

        Assert.Equal(0, exitCode);
        Assert.Contains("Old extracted files deleted.", output);
        Assert.Contains("Download and Extraction Complete!", output);
        Assert.Equal("top-level file", File.ReadAllText(Path.Combine(work, "ExtractedFiles", "readme.txt")));
        Assert.Equal("file in a subfolder", File.ReadAllText(Path.Combine(work, "ExtractedFiles", "docs", "notes.txt")));
        Assert.False(File.Exists(Path.Combine(work, "ExtractedFiles", "old.txt")));
    }

    [Fact]
    public void ReportsAFailedDownloadAndStillWaitsForAKey()
    {
        var served = Directory.CreateDirectory(Path.Combine(root, "served")).FullName;
        var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;

        // Nothing named missing.zip is in the served folder, so the download fails. The helper's
        // own assertion still requires the key prompt to appear.
        var (exitCode, output) = RunBootstrapper(served, "missing.zip", work);

        Assert.Equal(0, exitCode);
        Assert.Contains("An error occurred while downloading the file", output);
        Assert.DoesNotContain("100%", output);
        Assert.DoesNotContain("Could not find file", output);
        Assert.DoesNotContain("Download and Extraction Complete!", output);
    }

    // Serves `served` with the stand-in download host, runs the built bootstrapper in a terminal
    // (util-linux's script) from `work`, and presses a key once it asks for one.
    private static (int ExitCode, string Output) RunBootstrapper(string served, string fileName, string work)
    {
        // Binding to port 0 lets the OS choose a free port; the listener is stopped so the server
        // script can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(Path.Combine(RepositoryRoot(), "stubs", "download-server"), [served, port.ToString()]);
        Process? run = null;
        try
        {
            // The server starts asynchronously, so the bootstrapper must not run before the port
            // accepts connections.
            WaitUntilListening(port);
            var dll = Path.Combine(AppContext.BaseDirectory, "Bootstrapper.dll");
            // script -q runs quietly, -e returns the child's exit code and -c runs the command;
            // the typescript file goes to /dev/null.
            var start = new ProcessStartInfo("script", ["-qec", $"dotnet \"{dll}\"", "/dev/null"])
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["BOOTSTRAPPER_URL"] = $"http://127.0.0.1:{port}/{fileName}";
            run = Process.Start(start)!;
            var output = new StringBuilder();
            var asked = new TaskCompletionSource();
            run.OutputDataReceived += (_, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                // TrySetResult tolerates the prompt line arriving more than once.
                if (e.Data?.Contains("Press any key to close...") == true) asked.TrySetResult();
            };
            string Output() { lock (output) return output.ToString(); }
            run.BeginOutputReadLine();
            Assert.True(asked.Task.Wait(TimeSpan.FromSeconds(60)), "no key was asked for:\n" + Output());
            run.StandardInput.Write('x');
            run.StandardInput.Flush();
            Assert.True(run.WaitForExit(TimeSpan.FromSeconds(30)), "still running after the key:\n" + Output());
            // The parameterless wait also lets the asynchronous output handlers finish, so
            // Output() holds every line.
            run.WaitForExit();
            return (run.ExitCode, Output());
        }
        finally
        {
            // Kill(true) ends the whole tree, including dotnet under script.
            if (run is { HasExited: false }) run.Kill(true);
            server.Kill(true);
            server.WaitForExit();
        }
    }

    private static void WaitUntilListening(int port)
    {
        // Retries run 100 ms apart for about 10 seconds; after 100 failed tries the filter is
        // false and the SocketException propagates.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static string RepositoryRoot()
    {
        // Walks up from the test output directory to the first ancestor containing
        // stubs/download-server.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "download-server"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
