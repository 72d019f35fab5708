/*
 * Facebook accounts and publishing targets kept on disk by the program's storage services.
 */
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;
using Xunit;

namespace FenbeRo.Tests;

public sealed class AccountAndTargetStorageTests : LocalDataFolder
{
    [Fact]
    public async Task Accounts_AddRenameAndDeactivate_AreKeptOnDisk()
    {
        var storage = new FacebookAccountStorageService();
        // Every later check reads files from disk, so this first confirms the store put its file
        // inside this test's own data folder.
        Assert.StartsWith(DataFolder, storage.AccountsFile);

        // The padded name reads back as "First" below, so names are trimmed. This first account is
        // also expected to be current, and it stays current after being made inactive.
        var first = await storage.AddAsync(" First ");
        var second = await storage.AddAsync("Second");
        await storage.RenameAsync(second.Id, "Renamed");
        await storage.SetActiveAsync(first.Id, false);

        // A second service instance reads the file again, so these checks see what was written,
        // not what the first instance holds in memory.
        var stored = await new FacebookAccountStorageService().LoadAllAsync();
        Assert.Equal(2, stored.Count);
        Assert.True(stored.Single(x => x.Id == first.Id).IsCurrent);
        Assert.False(stored.Single(x => x.Id == first.Id).IsActive);
        Assert.Equal("First", stored.Single(x => x.Id == first.Id).Name);
        Assert.False(stored.Single(x => x.Id == second.Id).IsCurrent);
        Assert.Equal("Renamed", stored.Single(x => x.Id == second.Id).Name);
        Assert.True(Directory.Exists(storage.GetProfileDirectory(second.Id)));
    }

    [Fact]
    public async Task Accounts_DeletingTheCurrentOne_MovesCurrentToAnother()
    {
        var storage = new FacebookAccountStorageService();
        var first = await storage.AddAsync("First");
        var second = await storage.AddAsync("Second");

        // Removing the current account must pass the current flag to the one left, Second here.
        await storage.DeleteAsync(first.Id);

        var current = await storage.GetCurrentAsync();
        Assert.Equal(second.Id, current!.Id);
        Assert.True(current.IsCurrent);
        Assert.Single(await storage.LoadAllAsync());
    }

    [Fact]
    public async Task Targets_AddReplaceDeleteAndClear()
    {
        var storage = new FacebookTargetStorageService();

        var group = new FacebookTarget { Type = FacebookTargetType.Group, Name = "G", Url = "https://www.facebook.com/groups/1" };
        await storage.AddOrUpdateAsync(group);
        // No Id was given, so the store has to fill one in on the object passed to it. The replace
        // and delete steps below use that Id.
        Assert.False(string.IsNullOrWhiteSpace(group.Id));

        // This has the same Id and type with a new name, so it replaces the entry. The count below
        // is two (G2 and P), not three.
        await storage.AddOrUpdateAsync(new FacebookTarget { Id = group.Id, Type = FacebookTargetType.Group, Name = "G2", Url = group.Url });
        var page = new FacebookTarget { Type = FacebookTargetType.Page, Name = "P", Url = "https://www.facebook.com/p" };
        await storage.SaveAsync(page);

        var stored = await new FacebookTargetStorageService().LoadAllAsync();
        Assert.Equal(2, stored.Count);
        Assert.Equal("G2", stored.Single(x => x.Id == group.Id).Name);

        // A delete must match the type as well as the Id, so asking for a page with the group's Id
        // removes nothing and returns false.
        Assert.False(await storage.DeleteAsync(group.Id, FacebookTargetType.Page));
        Assert.True(await storage.DeleteAsync(group.Id, FacebookTargetType.Group));
        Assert.Equal(page.Id, Assert.Single(await storage.LoadAllAsync()).Id);

        await storage.ClearAllAsync();
        Assert.Empty(await storage.LoadAllAsync());
    }

    [Fact]
    public async Task Targets_TheSameSearchResultFoundTwice_IsKeptOnce()
    {
        var storage = new FacebookTargetStorageService();
        const string url = "https://www.facebook.com/groups/42";

        // Repeat finds are matched by URL and type. The second group with this URL replaces the
        // first (New over Old), while the page with the same URL is kept apart, giving two
        // entries.
        await storage.AddOrUpdateAsync(new FacebookTarget { Type = FacebookTargetType.Group, Name = "Old", Url = url, SourceKeyword = "a" });
        await storage.AddOrUpdateAsync(new FacebookTarget { Type = FacebookTargetType.Group, Name = "New", Url = url, SourceKeyword = "b" });
        await storage.AddOrUpdateAsync(new FacebookTarget { Type = FacebookTargetType.Page, Name = "Page", Url = url });

        var stored = await storage.LoadAllAsync();
        Assert.Equal(2, stored.Count);
        Assert.Equal("New", stored.Single(x => x.Type == FacebookTargetType.Group).Name);
    }
}
