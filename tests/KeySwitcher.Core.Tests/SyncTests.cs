using KeySwitcher.Core.Models;
using KeySwitcher.Core.Services;
using KeySwitcher.Core.Storage;
using KeySwitcher.Core.Sync;
using Xunit;

namespace KeySwitcher.Core.Tests;

[Collection("cloud")]
public sealed class SyncTests(S3StandIn cloud)
{
    /// <summary>What AppServices.SaveRules hands over: the current list plus a rule, at the current version.</summary>
    private static void Add(SyncCoordinator sync, string trigger)
    {
        var current = sync.Current;
        // Clones keep the edit from altering the rules Current still holds.
        var rules = current.Replacements.Select(r => r.Clone()).ToList();
        rules.Add(new Replacement { Trigger = trigger, Phrase = "фраза " + trigger });
        // Passing current.Version marks the edit as made against that version, which is what lets
        // a newer cloud copy be detected.
        sync.ApplyLocalEdit(new ReplacementsFile
        {
            Profile = "ivan", Version = current.Version, UpdatedAt = DateTimeOffset.UtcNow, Replacements = rules,
        }, "правка списка");
    }

    private static string[] Triggers(ReplacementsFile file) => file.Replacements.Select(r => r.Trigger).Order().ToArray();

    [Fact]
    public async Task EditsTravelBetweenTwoInstallationsAndConflictsMerge()
    {
        // A shared prefix lets both installations see the same cloud objects while staying apart
        // from other tests.
        var prefix = "t-" + Guid.NewGuid().ToString("N");
        using var dirA = new TempDir();
        using var dirB = new TempDir();
        using var s3A = new S3SyncService(cloud.Options(prefix));
        using var s3B = new S3SyncService(cloud.Options(prefix));
        using var a = new SyncCoordinator(new LocalStore(dirA.Path), s3A);
        using var b = new SyncCoordinator(new LocalStore(dirB.Path), s3B);
        a.AttachLogin("ivan", AppSettings.CreateDefault());
        b.AttachLogin("ivan", AppSettings.CreateDefault());

        // The edit raises PendingChanges itself; the sync it starts may already show Syncing.
        var states = new List<SyncState>();
        a.StatusChanged += status => { lock (states) states.Add(status.State); };
        Add(a, "addr");
        // States are read under the lock because the sync the edit starts may append from another
        // thread.
        lock (states) Assert.Equal(SyncState.PendingChanges, states[0]);
        Assert.True((await a.SyncNowAsync()).Success);
        Assert.Equal(new[] { "addr" }, Triggers((await s3A.GetReplacementsAsync("ivan"))!));

        string? reloaded = null;
        b.ReplacementsReloaded += (file, _) => reloaded = string.Join(",", Triggers(file));
        var pulled = await b.SyncNowAsync();
        // B had nothing locally, so its first sync pulls A's list and raises ReplacementsReloaded.
        Assert.True(pulled.RemoteWasNewer);
        Assert.Equal("addr", reloaded);

        // Both edit against version 1; B's sync (its own or the one its edit started) finds the
        // cloud past that version and merges.
        Add(a, "brb");
        await a.SyncNowAsync();
        // B is still at version 1 while the cloud holds A's "brb" at a later version.
        Add(b, "ty");
        await b.SyncNowAsync();
        // The merge keeps rules from both sides rather than one side winning.
        Assert.Equal("addr,brb,ty", reloaded);
        // A takes up the merged list on its next sync.
        await a.SyncNowAsync();
        Assert.Equal(new[] { "addr", "brb", "ty" }, Triggers(a.Current));
        Assert.Equal(new[] { "addr", "brb", "ty" }, Triggers(b.Current));
        // The merged list is written to B's local store, not only held in memory.
        Assert.Equal(new[] { "addr", "brb", "ty" }, Triggers(new LocalStore(dirB.Path).LoadReplacements("ivan")!));
    }

    [Fact]
    public async Task EditMadeOfflineIsPushedOnceTheCloudIsBack()
    {
        var prefix = "t-" + Guid.NewGuid().ToString("N");
        using var dir = new TempDir();
        var store = new LocalStore(dir.Path);
        // Nothing answers on this endpoint, so the sync fails as Offline.
        using var s3 = new S3SyncService(cloud.Options(prefix, "http://127.0.0.1:1"));
        using var sync = new SyncCoordinator(store, s3);
        sync.AttachLogin("ivan", AppSettings.CreateDefault());

        Add(sync, "addr");
        var failed = await sync.SyncNowAsync();
        Assert.False(failed.Success);
        Assert.Equal(SyncState.Offline, failed.State);
        // The unsent edit is remembered on disk as Dirty.
        Assert.True(store.LoadSyncState("ivan").Dirty);

        // The same service is pointed at the live server, and the next sync pushes the kept edit
        // and clears Dirty.
        s3.Reconfigure(cloud.Options(prefix));
        Assert.True((await sync.SyncNowAsync()).Success);
        Assert.False(store.LoadSyncState("ivan").Dirty);
        Assert.Equal(new[] { "addr" }, Triggers((await s3.GetReplacementsAsync("ivan"))!));
    }

    [Fact]
    public async Task GuestNeverWritesToTheCloudAndSignOutEmptiesTheList()
    {
        using var dir = new TempDir();
        using var s3 = new S3SyncService(cloud.Options());
        using var sync = new SyncCoordinator(new LocalStore(dir.Path), s3);
        sync.AttachLocalOnly("guest");

        // The status event is how open windows learn of an edit made in another window.
        SyncStatusInfo? raised = null;
        sync.StatusChanged += status => raised = status;
        Add(sync, "addr");
        // A guest edit still raises StatusChanged, but the state stays Guest instead of
        // PendingChanges.
        Assert.Equal(SyncState.Guest, raised?.State);
        Assert.Equal(SyncState.Guest, sync.Status.State);
        var outcome = await sync.SyncNowAsync();
        Assert.Equal(SyncState.Guest, outcome.State);
        // Guest edits stay in the local store only.
        Assert.Null(await s3.GetReplacementsAsync("guest"));
        Assert.Equal(new[] { "addr" }, Triggers(new LocalStore(dir.Path).LoadReplacements("guest")!));

        sync.DetachLogin();
        // DetachLogin empties Current and returns the status to NotSignedIn.
        Assert.True(sync.Current.IsEmpty);
        Assert.Equal(SyncState.NotSignedIn, sync.Status.State);
    }
}
