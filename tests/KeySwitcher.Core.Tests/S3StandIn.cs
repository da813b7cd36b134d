using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using KeySwitcher.Core.Config;
using Xunit;

namespace KeySwitcher.Core.Tests;

/// <summary>Starts stubs/s3_server.py (the MinIO stand-in) once for the tests that need the cloud.</summary>
public sealed class S3StandIn : IDisposable
{
    private readonly Process _process;

    public S3StandIn()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped so the Python server can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Walks up from the test output folder, so the stub is found at any build output depth.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "s3_server.py"))) dir = dir.Parent;
        if (dir == null) throw new InvalidOperationException("stubs/s3_server.py not found");

        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(dir.FullName, "stubs", "s3_server.py"));
        start.ArgumentList.Add(Port.ToString());
        _process = Process.Start(start) ?? throw new InvalidOperationException("python3 did not start");
        var errors = new System.Text.StringBuilder();
        // Stderr is collected so a failed start can report why. The lock covers the event thread
        // appending while the constructor reads.
        _process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        // The server prints its own lines first; "ready" follows once the bucket exists.
        var ready = Task.Run(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
                if (line == "ready") return true;
            return false;
        });
        // The read runs on a task because ReadLine blocks, and the 60-second wait bounds it. A
        // false result means stdout closed before "ready".
        if (!ready.Wait(TimeSpan.FromSeconds(60)) || !ready.Result)
        {
            // A throwing constructor yields no fixture for xunit to dispose, so the process is
            // killed here.
            Dispose();
            throw new InvalidOperationException("The S3 stand-in did not start: " + errors);
        }
    }

    public int Port { get; }

    /// <summary>Options for the stand-in; a prefix of its own keeps each test's objects apart.</summary>
    public S3Options Options(string? prefix = null, string? endpoint = null) => new()
    {
        Endpoint = endpoint ?? $"http://127.0.0.1:{Port}",
        Bucket = "keyswitcher",
        Prefix = prefix ?? "t-" + Guid.NewGuid().ToString("N"),
        AccessKey = "test",
        SecretKey = "test",
        TimeoutSeconds = 10,
    };

    public void Dispose()
    {
        // Kill throws if the process has already exited, and teardown ignores that.
        try { _process.Kill(entireProcessTree: true); } catch { }
        _process.Dispose();
    }
}

/// <summary>
/// Tests in the "cloud" collection share one server and do not run in parallel with each other.
/// </summary>
[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<S3StandIn>
{
}

/// <summary>A LocalStore folder of its own, removed after the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ks-test-").FullName;

    public void Dispose()
    {
        // A leftover locked file must not fail a test that otherwise passed.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
