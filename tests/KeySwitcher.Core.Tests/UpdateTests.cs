using System.Security.Cryptography;
using System.Text;
using KeySwitcher.Core.Sync;
using KeySwitcher.Core.Updates;
using Xunit;

namespace KeySwitcher.Core.Tests;

[Collection("cloud")]
public sealed class UpdateTests(S3StandIn cloud)
{
    [Fact]
    public async Task PublishedUpdateIsFoundAndDownloadedWithItsHashChecked()
    {
        using var s3 = new S3SyncService(cloud.Options());
        var updates = new UpdateService(s3);
        var installer = Encoding.UTF8.GetBytes("installer " + Guid.NewGuid());
        var sha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        // The installer is uploaded first. Without a manifest, no update is reported.
        using (var body = new MemoryStream(installer))
            await s3.PutStreamAsync(s3.Options.KeyForPrefixRelative("releases/Setup-1.2.0.exe"), body, "application/octet-stream");

        Assert.False((await updates.CheckAsync(new Version(1, 0, 0))).UpdateAvailable);

        await Publish(s3, updates, sha);
        var found = await updates.CheckAsync(new Version(1, 0, 0));
        Assert.True(found.UpdateAvailable);
        Assert.Equal("1.2.0", found.Update!.VersionText);
        // Version 1.2 counts as 1.2.0 here. System.Version alone ranks 1.2 below 1.2.0, yet no
        // update is reported.
        Assert.False((await updates.CheckAsync(new Version(1, 2))).UpdateAvailable);

        var path = await updates.DownloadInstallerAsync(found.Update);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));

        // Republishes the same installer with a digest that differs from its real hash.
        await Publish(s3, updates, new string('0', 64));
        var corrupt = (await updates.CheckAsync(new Version(1, 0, 0))).Update!;
        // The earlier download is removed so the check below shows that a failed download leaves
        // no file at that path.
        File.Delete(path);
        // A hash mismatch throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadInstallerAsync(corrupt));
        Assert.False(File.Exists(path));
    }

    private static async Task Publish(S3SyncService s3, UpdateService updates, string sha)
    {
        var json = UpdateService.ManifestJson("1.2.0", "releases/Setup-1.2.0.exe", sha, null, "Исправления");
        using var body = new MemoryStream(Encoding.UTF8.GetBytes(json));
        await s3.PutStreamAsync(updates.ManifestKey, body, "application/json");
    }

    [Fact]
    public async Task ForwardOnlyStreamCutOffOnceFailsInsteadOfStoringItsTail()
    {
        using var s3 = new S3SyncService(cloud.Options());
        var key = s3.Options.KeyForPrefixRelative("releases/forward.txt");
        var body = new CutOffOnceStream(Encoding.UTF8.GetBytes("установщик " + Guid.NewGuid()));
        // The stream cannot rewind, so the put must fail rather than upload only what comes after
        // the break.
        await Assert.ThrowsAsync<InvalidOperationException>(() => s3.PutStreamAsync(key, body, "text/plain"));
        // Nothing may be stored under the key after the failed put.
        Assert.Null(await s3.GetTextAsync(key));
    }

    /// <summary>A stream that cannot seek and fails once after its first bytes, as a dropped connection does.</summary>
    private sealed class CutOffOnceStream(byte[] data) : Stream
    {
        private int _read;
        private bool _failed;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => data.Length;
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Only the second read fails, after some bytes have gone out. Later reads resume where
            // the data stopped.
            if (_read > 0 && !_failed) { _failed = true; throw new IOException("соединение прервано"); }
            // At most 8 bytes per read, so the failure lands partway through the body.
            var n = Math.Min(Math.Min(count, 8), data.Length - _read);
            Array.Copy(data, _read, buffer, offset, n);
            _read += n;
            return n;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    [Fact]
    public async Task ProbeAndHealthCheckReachTheStandIn()
    {
        using var s3 = new S3SyncService(cloud.Options());
        Assert.True(await s3.ProbeAsync());
        var key = await s3.HealthCheckAsync("ivan");
        // The health-check object sits under the login's prefix and is gone again afterwards.
        Assert.EndsWith("ivan/_healthcheck.txt", key);
        Assert.Null(await s3.GetTextAsync(key));

        using var unreachable = new S3SyncService(cloud.Options(null, "http://127.0.0.1:1"));
        // An unreachable endpoint gives false rather than an exception.
        Assert.False(await unreachable.ProbeAsync());
    }
}
