/*
 * Tests the tag editor handlers on in-process services as an admin. Two users get their own
 * timeline tags and combinations, and the handlers list the distinct tags under common ids and
 * change or delete them for everyone, a team or one user. Because the change requests finish their
 * work on TagEditorLongUpdateTaskRunner, ListAsync polls the runner before listing. Failures show
 * up as error keys in the returned state.
 */
using System.Reactive;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;
using static ManicTimeServer.Tests.TimelineTests;

namespace ManicTimeServer.Tests;

public class TagEditorTests
{
    /// <summary>
    /// Saves a new ManicTime user with the name in every name field and the given primary team, and
    /// returns the id the database assigned.
    /// </summary>
    internal static async Task<int> CreateUserAsync(IServiceProvider services, string name, int? teamId) =>
        (await services.GetRequiredService<IUserDatabase>().SaveAsync(
            ServerUser.CreateNew("ManicTime", name, name, name) with { PrimaryTeamId = teamId }, CancellationToken.None)).Id;

    /// <summary>
    /// Resolves the handler for the exact request type and runs it; these handlers return Unit.
    /// </summary>
    private static Task<Unit> SendAsync<TRequest>(IServiceProvider services, TRequest request) where TRequest : IRequest<Unit> =>
        services.GetRequiredService<IRequestHandler<TRequest, Unit>>().Handle(request, CancellationToken.None);

    /// <summary>Waits for the runner to finish, then lists: "names color" per tag / combination.</summary>
    private static async Task<GetTagEditorTagsResponse> ListAsync(IServiceProvider services, int? userId = null, int? teamId = null)
    {
        var runner = services.GetRequiredService<TagEditorLongUpdateTaskRunner>();
        // Polls up to 200 times at 25 ms, about five seconds, and then lists anyway even if work
        // is still in progress.
        for (var i = 0; i < 200 && runner.GetState().InProgressMessageKeys.Length > 0; i++)
            await Task.Delay(25);
        return await services.GetRequiredService<IRequestHandler<GetTagEditorTagsRequest, GetTagEditorTagsResponse>>()
            .Handle(new GetTagEditorTagsRequest(userId, teamId), CancellationToken.None);
    }

    /// <summary>
    /// Gives "Home green" for a tag and joins a combination's names with '+', e.g. "Home+Work
    /// pink"; entries are separated by "; ".
    /// </summary>
    private static string Show(GetTagEditorTagsResponse response) =>
        string.Join("; ", response.Tags.Select(t => $"{string.Join("+", t.Names)} {t.Color}"));

    /// <summary>
    /// Alice is in team 7 and bob is in none. Both have Home and Work with the same colors but
    /// different ids, and a pink Work/Home combination whose ids are listed in opposite orders, so
    /// these merge into shared entries. Bob's Work-only gray combination stays separate. The ids
    /// returned are the common ids in list order.
    /// </summary>
    private static async Task<(IServiceProvider Services, int A, int B, int[] Ids)> SetUpAsync()
    {
        var services = TestHost.CreateServices(out _, TestHost.Admin);
        var a = await CreateUserAsync(services, "alice", 7);
        var b = await CreateUserAsync(services, "bob", null);
        await SaveAsync(services,
            Tags("a", a, null, [new(1, "Work", "red"), new(2, "Home", "green")], new TimelineTagCombination(1, [1, 2], "pink")),
            Tags("b", b, "Laptop", [new(5, "Home", "green"), new(6, "Work", "red")], new TimelineTagCombination(3, [6, 5], "pink"), new TimelineTagCombination(4, [6], "gray")));
        return (services, a, b, [.. (await ListAsync(services)).Tags.Select(t => t.CommonId)]);
    }

    [Fact]
    public async Task ListsDistinctTagsAndCombinationsOfTheSelectedUsersWithCommonIds()
    {
        var (services, a, _, ids) = await SetUpAsync();
        var all = await ListAsync(services);
        // Tags come first (Group), then combinations (GroupList). Filtering by user or team keeps
        // the same common ids, and team 8 has no users, so nothing is listed.
        Assert.Equal("Home green; Work red; Home+Work pink; Work gray", Show(all));
        Assert.Equal([TagEditorUpdateType.Group, TagEditorUpdateType.Group, TagEditorUpdateType.GroupList, TagEditorUpdateType.GroupList], all.Tags.Select(t => t.Type));
        Assert.Equal(4, ids.Distinct().Count());
        Assert.Equal(ids, all.Tags.Select(t => t.CommonId));
        Assert.Equal("Home green; Work red; Home+Work pink", Show(await ListAsync(services, userId: a)));
        Assert.Equal(ids[..3], (await ListAsync(services, teamId: 7)).Tags.Select(t => t.CommonId));
        Assert.Empty((await ListAsync(services, teamId: 8)).Tags);
        Assert.Empty(all.State.InProgressMessageKeys);
    }

    [Fact]
    public async Task ChangesAndDeletesForAllUsersATeamOrOneUser()
    {
        var (services, a, b, ids) = await SetUpAsync();
        // A null user and team change the color for everyone. Team 7 limits the change to alice,
        // so alice shows Home white while bob's Home stays green.
        await SendAsync(services, new ChangeTagColorRequest(ids[1], "blue", null, null));
        Assert.Equal("Home green; Work blue; Home+Work pink; Work gray", Show(await ListAsync(services)));
        await SendAsync(services, new ChangeTagCombinationColorRequest(ids[2], "black", null, null));
        Assert.Equal("Home green; Work blue; Home+Work black; Work gray", Show(await ListAsync(services)));
        await SendAsync(services, new ChangeTagColorRequest(ids[0], "white", null, 7));
        Assert.Equal("Home white; Work blue; Home+Work black", Show(await ListAsync(services, a)));

        // Deleting Home for alice alone also removes her Home+Work combination, leaving only Work,
        // while bob keeps all his entries. Deleting the combination for everyone then removes it
        // from bob too.
        await SendAsync(services, new DeleteTagRequest(ids[0], a, null));
        Assert.Equal("Work blue", Show(await ListAsync(services, a)));
        Assert.Equal("Home green; Work blue; Home+Work black; Work gray", Show(await ListAsync(services, b)));
        await SendAsync(services, new DeleteTagCombinationRequest(ids[2], null, null));
        Assert.Equal("Home green; Work blue; Work gray", Show(await ListAsync(services, b)));
    }

    [Fact]
    public async Task AFailedChangeLeavesItsErrorKeyUntilTheOperationRunsAgain()
    {
        var (services, _, _, ids) = await SetUpAsync();
        // An unknown id, and a combination's id used as a tag id, each leave the tagDeleteError
        // key. A later successful delete clears it, and deleting Home for all users also removes
        // the Home+Work combination.
        await SendAsync(services, new DeleteTagRequest(999, null, null));
        Assert.Equal(["tagEditor.tagDeleteError"], (await ListAsync(services)).State.ErrorMessageKeys);
        await SendAsync(services, new DeleteTagRequest(ids[2], null, null)); // a combination's id is no tag's id
        Assert.Equal(["tagEditor.tagDeleteError"], (await ListAsync(services)).State.ErrorMessageKeys);
        await SendAsync(services, new DeleteTagRequest(ids[0], null, null));
        var response = await ListAsync(services);
        Assert.Empty(response.State.ErrorMessageKeys);
        Assert.Equal("Work red; Work gray", Show(response));
    }
}
