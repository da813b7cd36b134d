using KeySwitcher.Core.Services;
using KeySwitcher.Core.Storage;
using KeySwitcher.Core.Sync;
using Xunit;

namespace KeySwitcher.Core.Tests;

/// <summary>
/// The collection shares one S3StandIn. xUnit does not run tests of one collection in parallel.
/// </summary>
[Collection("cloud")]
public sealed class AuthTests(S3StandIn cloud)
{
    [Fact]
    public async Task RegisterThenSignInOnlineAndFromCache()
    {
        using var dir = new TempDir();
        var options = cloud.Options();
        var store = new LocalStore(dir.Path);
        using var s3 = new S3SyncService(options);
        var auth = new AuthService(store, s3);

        // The login comes back normalized, and that form is the key used in the cloud.
        var registered = await auth.RegisterAsync(" Ivan ", "secret1");
        Assert.True(registered.Success, registered.Error);
        Assert.Equal("ivan", registered.Login);
        Assert.NotNull(await s3.GetProfileAsync("ivan"));
        // A second registration of the same login is refused.
        Assert.False((await auth.RegisterAsync("ivan", "secret1")).Success);

        var signedIn = await auth.SignInAsync("ivan", "secret1");
        Assert.True(signedIn.Success && signedIn.Online);
        var wrong = await auth.SignInAsync("ivan", "wrong-password");
        Assert.False(wrong.Success);
        Assert.Equal("Неверный логин или пароль.", wrong.Error);

        // The cloud refuses: the cached profile still signs in, a login never seen does not.
        using var down = new S3SyncService(cloud.Options(options.Prefix, "http://127.0.0.1:1"));
        var offlineAuth = new AuthService(store, down);
        var offline = await offlineAuth.SignInAsync("ivan", "secret1");
        Assert.True(offline.Success && !offline.Online);
        Assert.False((await offlineAuth.SignInAsync("nobody", "secret1")).Success);
    }

    [Fact]
    public async Task BlankLoginAndShortPasswordAreRefused()
    {
        using var dir = new TempDir();
        using var s3 = new S3SyncService(cloud.Options());
        var auth = new AuthService(new LocalStore(dir.Path), s3);

        // The normalizer's message reaches the result's Error unchanged.
        Assert.Equal("Логин не может быть пустым.", (await auth.SignInAsync("  ", "secret1")).Error);
        Assert.False((await auth.RegisterAsync("a/b", "secret1")).Success);
        // A three-character password is refused, while "secret1" is accepted.
        Assert.False((await auth.RegisterAsync("petr", "123")).Success);
    }

    [Fact]
    public async Task ChangePasswordReachesTheCloud()
    {
        using var dir = new TempDir();
        var options = cloud.Options();
        using var s3 = new S3SyncService(options);
        var auth = new AuthService(new LocalStore(dir.Path), s3);
        Assert.True((await auth.RegisterAsync("olga", "secret1")).Success);

        Assert.False(await auth.ChangePasswordAsync("olga", "wrong-password", "secret2"));
        Assert.True(await auth.ChangePasswordAsync("olga", "secret1", "secret2"));

        // Another installation signs in against the cloud copy with the new password only.
        using var other = new TempDir();
        // This uses the same cloud client but an empty local store, so sign-in can only use the
        // cloud profile.
        var auth2 = new AuthService(new LocalStore(other.Path), s3);
        Assert.False((await auth2.SignInAsync("olga", "secret1")).Success);
        Assert.True((await auth2.SignInAsync("olga", "secret2")).Success);
    }
}
