/*
 * The stores of extracted people, post interactions and groups, and how every list store treats a
 * file it cannot read.
 */
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;
using Xunit;

namespace FenbeRo.Tests;

public sealed class ExtractedDataStorageTests : LocalDataFolder
{
    [Fact]
    public async Task People_DuplicatesAreKeptOnceAndTheNewestFirst()
    {
        var storage = new FacebookPersonStorageService();

        // SaveManyAsync returns how many entries were new. Into an empty store this one person
        // counts as one.
        Assert.Equal(1, await storage.SaveManyAsync(new List<FacebookPerson> { new() { Name = "A", ProfileUrl = "https://fb/a" } }));
        // "A again" shares A's ProfileUrl and "B again" shares B's FacebookId, so only B is new
        // and added is 1. The names read back, B then A, show that the newest entry goes first and
        // that the first copy stored is kept, not the later duplicate.
        int added = await storage.SaveManyAsync(new List<FacebookPerson>
        {
            new() { Name = "A again", ProfileUrl = "https://fb/a" },
            new() { Name = "B", FacebookId = "2" },
            new() { Name = "B again", FacebookId = "2" }
        });

        Assert.Equal(1, added);
        Assert.Equal(new[] { "B", "A" }, (await new FacebookPersonStorageService().LoadAllAsync()).Select(x => x.Name));
    }

    [Fact]
    public async Task Interactions_DuplicatesAreKeptOnceAndTheNewestFirst()
    {
        var storage = new FacebookInteractionStorageService();
        const string post = "https://fb/post/1";

        await storage.SaveManyAsync(new List<FacebookPostInteraction>
        {
            new() { PostUrl = post, UserId = "1", Type = InteractionType.Like },
            new() { PostUrl = post, UserId = "1", Type = InteractionType.Comment, CommentId = "c1" }
        });
        // The same Like is a duplicate. Comment c1 from user 2 is refused too, so a comment is
        // matched by post and comment id whatever the user. The Love differs from the Like by type
        // and is the one new entry: 2 + 1 = 3 stored, with Love first.
        int added = await storage.SaveManyAsync(new List<FacebookPostInteraction>
        {
            new() { PostUrl = post, UserId = "1", Type = InteractionType.Like },
            new() { PostUrl = post, UserId = "2", Type = InteractionType.Comment, CommentId = "c1" },
            new() { PostUrl = post, UserId = "1", Type = InteractionType.Love }
        });

        Assert.Equal(1, added);
        var stored = await new FacebookInteractionStorageService().LoadAllAsync();
        Assert.Equal(3, stored.Count);
        Assert.Equal(InteractionType.Love, stored[0].Type);
    }

    [Fact]
    public async Task Stores_AFileThatCannotBeRead_IsNotOverwrittenByASave()
    {
        var accounts = new FacebookAccountStorageService();
        var session = new FacebookSessionService(accounts);
        // Each pair names a store's file under the FacebookData folder and a save that writes to
        // it. Both analysis services share one session built over the account store.
        var saves = new (string File, Func<Task> Save)[]
        {
            ("Accounts.json", () => accounts.AddAsync("A")),
            ("Targets/Targets.json", () => new FacebookTargetStorageService().AddOrUpdateAsync(new FacebookTarget { Name = "T", Url = "https://fb/t" })),
            ("People/People.json", () => new FacebookPersonStorageService().SaveManyAsync(new List<FacebookPerson> { new() { Name = "A", FacebookId = "1" } })),
            ("Interactions/Interactions.json", () => new FacebookInteractionStorageService().SaveManyAsync(new List<FacebookPostInteraction> { new() { PostUrl = "p", UserId = "1" } })),
            ("GroupAnalysis/GroupAnalysis.json", () => new FacebookGroupAnalysisService(session).SaveAsync(new FacebookGroupAnalysisResult { Url = "https://fb/groups/1" })),
            ("PageAnalysis/PageAnalysis.json", () => new FacebookPageAnalysisService(session).SaveAsync(new FacebookPageAnalysisResult { Url = "https://fb/p" }))
        };

        foreach (var (file, save) in saves)
        {
            string path = Path.Combine(DataFolder, "FenbeRo", "FacebookData", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // This is an array that is never closed, so loading the list has to fail.
            await File.WriteAllTextAsync(path, "[{\"Name\": \"kept\"");

            // The save must throw instead of reading the broken file as an empty list and writing
            // over it. The unchanged text afterwards shows nothing was written.
            await Assert.ThrowsAnyAsync<Exception>(save);
            Assert.Equal("[{\"Name\": \"kept\"", await File.ReadAllTextAsync(path));
        }
    }

    [Fact]
    public async Task PageAnalyses_OfPagesAddressedByNumber_AreKeptApart()
    {
        var service = new FacebookPageAnalysisService(new FacebookSessionService(new FacebookAccountStorageService()));

        // Both URLs are profile.php with different id values, and they must stay two entries. A
        // lookup with id=1 and another ref still finds One, so id counts when matching and ref
        // does not.
        await service.SaveAsync(new FacebookPageAnalysisResult { PageName = "One", Url = "https://www.facebook.com/profile.php?id=1" });
        await service.SaveAsync(new FacebookPageAnalysisResult { PageName = "Two", Url = "https://www.facebook.com/profile.php?id=2&ref=x" });

        Assert.Equal(2, (await service.LoadAllAsync()).Count);
        Assert.Equal("One", (await service.GetLatestAsync("https://www.facebook.com/profile.php?id=1&ref=y"))!.PageName);
    }

    [Fact]
    public async Task ExtractedGroups_LandInTheCategoryFilesTheirPropertiesSay()
    {
        var storage = new FacebookGroupExtractionStorageService();
        var open = new FacebookGroupInfo
        {
            Name = "Open",
            Privacy = FacebookGroupPrivacy.Open,
            PostingPermission = FacebookGroupPostingPermission.Open,
            ApprovalRequirement = FacebookGroupApprovalRequirement.AdminApprovalRequired
        };
        var closed = new FacebookGroupInfo
        {
            Name = "Closed",
            Privacy = FacebookGroupPrivacy.Closed,
            JoinRequirement = FacebookGroupJoinRequirement.JoinRequired
        };

        // All.json holds both groups in input order. Each other file holds the groups whose
        // property fits it: privacy for Open and Closed, posting permission for OpenPosting,
        // approval for AdminApproval, join rule for JoinRequired. Neither group is set to closed
        // posting, yet ClosedPosting.json still reads back as an empty list.
        await storage.SaveAllCategoriesAsync(new[] { open, closed });

        // A new service instance for each read, so the names come from the files on disk.
        async Task<string[]> Names(string file) =>
            (await new FacebookGroupExtractionStorageService().LoadAsync(file)).Select(x => x.Name).ToArray();

        Assert.Equal(new[] { "Open", "Closed" }, await Names("All.json"));
        Assert.Equal(new[] { "Open" }, await Names("Open.json"));
        Assert.Equal(new[] { "Open" }, await Names("OpenPosting.json"));
        Assert.Equal(new[] { "Open" }, await Names("AdminApproval.json"));
        Assert.Equal(new[] { "Closed" }, await Names("Closed.json"));
        Assert.Equal(new[] { "Closed" }, await Names("JoinRequired.json"));
        Assert.Empty(await Names("ClosedPosting.json"));
    }
}
