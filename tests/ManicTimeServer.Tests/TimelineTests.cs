/*
 * Runs timeline services through the in-process container. The tests cover merging a device tag
 * timeline into the owner's server tag timeline, per-key update locks, error message text, and the
 * conversion of legacy resources into entity values and back into XML text data. Each test builds
 * its own container on a fresh data directory via TestHost, so no state carries between tests.
 */
using System.Dynamic;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Xunit;

namespace ManicTimeServer.Tests;

public class TimelineTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Saves the timelines in the order given and returns the same service so the caller can read
    /// them back.
    /// </summary>
    internal static async Task<ITimelineService> SaveAsync(IServiceProvider services, params Timeline[] timelines)
    {
        var timelineService = services.GetRequiredService<ITimelineService>();
        foreach (var timeline in timelines)
            await timelineService.SaveTimelineAsync(timeline, None);
        return timelineService;
    }

    /// <summary>
    /// Builds a tag-schema timeline; in the merge tests a null device marks the owner's server tag
    /// timeline, and a named device marks the timeline to merge.
    /// </summary>
    internal static Timeline Tags(string key, int ownerId, string? device, TimelineTag[] tags, params TimelineTagCombination[] combinations) =>
        new() { TimelineKey = key, OwnerId = ownerId, Schema = ChangeLogSchemas.Tag, DeviceName = device, Tags = tags, TagCombinations = combinations };

    [Fact]
    public async Task MergeImportsTagsIntoTheServerTagTimelineAndDeletesTheSource()
    {
        var services = TestHost.CreateServices(out _, TestHost.Admin);
        // Server timeline has tag 1 Work/red. The laptop has 1 Home/green, 2 Work/blue and a pink
        // combination of 1 and 2. After the merge, Work keeps the server's id 1 and red, while
        // Home gets the next id, 2, and keeps green. The combination is remapped by name to Home
        // and Work and stays pink, and the laptop timeline is gone.
        var timelines = await SaveAsync(services,
            Tags("server-1", 1, null, [new(1, "Work", "red")]),
            Tags("laptop-1", 1, "Laptop", [new(1, "Home", "green"), new(2, "Work", "blue")], new TimelineTagCombination(1, [1, 2], "pink")));

        await services.GetRequiredService<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("laptop-1", None);

        var merged = (await timelines.GetTimelineAsync("server-1", None))!;
        Assert.Equal([new(1, "Work", "red"), new(2, "Home", "green")], merged.Tags);
        var combination = Assert.Single(merged.TagCombinations);
        Assert.Equal(["Home", "Work"], merged.GetTagNames(combination));
        Assert.Equal("pink", combination.Color);
        Assert.Null(await timelines.GetTimelineAsync("laptop-1", None));
    }

    [Fact]
    public async Task MergeRefusesUnknownMissingServerTimelineSameTimelineAndUnauthorizedUser()
    {
        var services = TestHost.CreateServices(out var dataDir, TestHost.Admin);
        await SaveAsync(services, Tags("server-1", 1, null, []), Tags("laptop-2", 2, "Laptop", []));
        var service = services.GetRequiredService<MyTimelinesControllerService>();

        // Calls follow the test name's order. An unknown key is NotFound. laptop-2 belongs to
        // owner 2, who has no server tag timeline. server-1 would be merged into itself.
        await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("nope", None));
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("laptop-2", None));
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("server-1", None));
        // A second container over the same data directory sees the saved timelines but uses a
        // non-admin token for user 2, and even the owner of laptop-2 is refused.
        var userService = TestHost.CreateServices(dataDir, TestHost.User(2)).GetRequiredService<MyTimelinesControllerService>();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => userService.MergeTimelineIntoServerTagTimelineAsync("laptop-2", None));
    }

    [Fact]
    public async Task LockTimesOutWhileTheTimelineIsLocked()
    {
        var locks = TestHost.CreateServices(out _).GetRequiredService<TimelineLockService>();
        // The TimeSpan is how long to wait for the lock. While "a" is held, a second request for
        // "a" gives up after 50 ms with TimeoutException, but "b" is independent. Disposing the
        // holder releases "a" again.
        using (await locks.LockTimelineForUpdateAsync("a", TimeSpan.FromSeconds(1), None))
        {
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("a", TimeSpan.FromMilliseconds(50), None));
            (await locks.LockTimelineForUpdateAsync("b", TimeSpan.FromMilliseconds(50), None)).Dispose();
        }
        (await locks.LockTimelineForUpdateAsync("a", TimeSpan.FromMilliseconds(50), None)).Dispose();
    }

    [Fact]
    public async Task ErrorMessageNamesTimelineUserDeviceAndSchema()
    {
        var services = TestHost.CreateServices(out _);
        // The user must exist so the message can show the owner's name, here "alice".
        var userId = await TagEditorTests.CreateUserAsync(services, "alice", null);
        await SaveAsync(services, Tags("laptop-1", userId, "Laptop", []));
        var ex = new InvalidOperationException("boom");
        var helper = services.GetRequiredService<ErrorHelper>();

        // For an existing timeline the message lists key, owner name, device and schema name, then
        // the exception text. For an unknown key only the key is named.
        Assert.Equal($"Error on timeline laptop-1, alice, Laptop, ManicTime/Tags. {ex}", await helper.CreateTimelineErrorMessageAsync(ex, "laptop-1", None));
        Assert.Equal($"Error on timeline nope. {ex}", await helper.CreateTimelineErrorMessageAsync(ex, "nope", None));
    }

    /// <summary>
    /// Keys are sorted ordinally so the string is deterministic; int arrays are joined with commas,
    /// e.g. groupIds=21,22.
    /// </summary>
    private static string Show(EntityValues? values) => string.Join("; ", values!.Values.OrderBy(p => p.Key, StringComparer.Ordinal)
        .Select(p => $"{p.Key}={(p.Value is int[] ids ? string.Join(",", ids) : p.Value)}"));

    [Fact]
    public void LegacyResourcesBecomeEntityValuesAndTextData()
    {
        // Maps legacy string ids to changes carrying numeric ids; lookups below turn "f" into 10,
        // "g1"/"g2" into 21/22 and "l" into 30.
        var changes = new Dictionary<string, Change> { ["f"] = new(10), ["g1"] = new(21), ["g2"] = new(22), ["l"] = new(30) };
        // The XML name overrides DisplayName, so "ignored" never appears. Billable is read from
        // the XML and the empty element yields nothing. The color is copied, FolderId "f" resolves
        // to 10 and skipColor=False is always added.
        var group = LegacyEntityValueFactory.CreateGroup(new GroupResource
        {
            TextData = "\uFEFF<TagGroupTextData><Name>Work</Name><Billable>true</Billable><Empty /></TagGroupTextData>",
            DisplayName = "ignored", Color = "red", FolderId = "f"
        }, changes);
        Assert.Equal("billable=true; color=red; folderId=10; name=Work; skipColor=False", Show(group));
        // Without text data the name comes from DisplayName and no color or folderId key appears.
        Assert.Equal("name=Other; skipColor=False", Show(LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Other" }, changes)));
        Assert.Equal("name=Home", Show(LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Home" })));
        Assert.Equal("color=blue; groupIds=21,22",
            Show(LegacyEntityValueFactory.CreateGroupList(new GroupListResource { Color = "blue", GroupIds = ["g1", "g2"] }, changes)));

        var start = new DateTime(2025, 1, 2, 8, 0, 0, DateTimeKind.Utc);
        var activity = new ActivityResource
        {
            StartTime = start, EndTime = start.AddHours(1), DisplayName = "Coding", GroupListId = "l", IsActive = true,
            TextData = "<TagActivityTextData><Notes>n</Notes><RelatedActivityId>5</RelatedActivityId><IsOvernightActivity>true</IsOvernightActivity></TagActivityTextData>"
        };
        // GroupListId "l" becomes 30; Notes and RelatedActivityId come from the XML, while
        // IsOvernightActivity produces no key. The one-hour span becomes timeInterval.
        var values = LegacyEntityValueFactory.CreateActivity(activity, true, changes, changes)!;
        Assert.Equal($"groupListId=30; isActive=True; name=Coding; notes=n; relatedActivityId=5; timeInterval={new ActivityTimeInterval(start, start.AddHours(1))}", Show(values));
        // The related id is stored as the int 5, not the string from the XML.
        Assert.Equal(5, values.Values["relatedActivityId"]);
        // With the flag false the activity name is left out of the values.
        Assert.DoesNotContain("name", LegacyEntityValueFactory.CreateActivity(activity, false, changes, changes)!.Values.Keys);
        // An end time before the start time yields no values at all.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity with { EndTime = start.AddSeconds(-1) }, true, changes, changes));

        // The reverse direction: the two cases show the root element combining the schema's kind
        // with the entity name. Extra properties come first with a capitalized name (billable to
        // Billable), followed by RelatedActivityId and Notes.
        IDictionary<string, object?> other = new ExpandoObject();
        other["billable"] = "true";
        Assert.Equal("<TagActivityTextData><Billable>true</Billable><RelatedActivityId>5</RelatedActivityId><Notes>n</Notes></TagActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 5, "n", (ExpandoObject)other));
        Assert.Equal("<ApplicationGroupTextData><Billable>true</Billable></ApplicationGroupTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Application.Type.Name, "Group", (ExpandoObject)other));
        // An unrecognized schema yields null, and so does a null set of extra properties.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Custom/Schema", "Group", (ExpandoObject)other));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Tag.Type.Name, "Group", null));
    }
}
