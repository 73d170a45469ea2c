/*
 * Each edit looks up its common id in the store to get the stored names. It then locks, re-reads
 * and saves, one at a time, only the given user's timelines that hold those names. Only
 * GetTagsAsync creates common ids, so an id must have been listed before it can be edited. An
 * unknown id, or a tag id used for a combination, throws NotFoundException.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Dtos.Reports;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// Lists, recolors and deletes tags and tag combinations in users' timelines. The common id: each distinct tag name, and
/// each distinct set of tag names of a combination (names compared ordinally), gets an id from the store the first time the
/// editor lists it (kind "TagEditorCommonIds", next integer id) and keeps it, so it is the same for every user and listing.
/// </summary>
public class TagEditorService(ITimelineService timelineService, TimelineLockService timelineLockService, DocumentStore store, IUserDatabase userDatabase)
{
    /// <summary>
    /// Store kind of the common ids, keyed by the id as an invariant-culture string; NextIdAsync on
    /// it hands out new ids.
    /// </summary>
    public const string CommonIdKind = "TagEditorCommonIds";

    /// <summary>
    /// Serializes id assignment, so two concurrent listings can't give the same new tag two ids.
    /// </summary>
    private readonly SemaphoreSlim _commonIdLock = new(1, 1);

    /// <summary>The user, else the members of the team (their primary team), else all users.</summary>
    public async Task<int[]> GetSelectedUserIdsAsync(int? userId, int? teamId, CancellationToken cancellationToken)
    {
        if (userId != null)
            return [userId.Value];
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        // Team membership counts only the primary team; a team with no such members gives an empty
        // array.
        return [.. users.Where(u => teamId == null || u.PrimaryTeamId == teamId).Select(u => u.Id)];
    }

    /// <summary>The distinct tags and combinations of the users' timelines; the color is the one most of them have.</summary>
    public async Task<List<TagEditorTagDto>> GetTagsAsync(int[] userIds, CancellationToken cancellationToken)
    {
        // Every tag and every combination of the users' timelines becomes one item, and
        // combinations with no names are dropped. Items are grouped by type and joined names, so
        // the same tag in many timelines becomes one group. Tags come first, then each type is
        // ordered ordinally by key.
        var groups = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => userIds.Contains(t.OwnerId))
            .SelectMany(t => t.Tags.Select(tag => (Type: TagEditorUpdateType.Group, Names: new[] { tag.Name }, tag.Color))
                .Concat(t.TagCombinations.Select(c => (Type: TagEditorUpdateType.GroupList, Names: t.GetTagNames(c), c.Color))))
            .Where(i => i.Names.Length > 0)
            .GroupBy(i => (i.Type, Key: Key(i.Names)))
            .OrderBy(g => g.Key.Type).ThenBy(g => g.Key.Key, StringComparer.Ordinal)
            .ToArray();
        // All items of a group share the key, so the first item's names stand for the group.
        var commonIds = await GetCommonIdsAsync(groups.Select(g => (g.Key.Type, g.First().Names)), cancellationToken).ConfigureAwait(false);
        // The most frequent color wins, with ties going to the ordinally smallest: red, blue,
        // blue, red picks "blue".
        return [.. groups.Select(g => new TagEditorTagDto(
            commonIds[g.Key], g.Key.Type, g.First().Names,
            g.GroupBy(i => i.Color).OrderByDescending(c => c.Count()).ThenBy(c => c.Key, StringComparer.Ordinal).First().Key))];
    }

    public Task ChangeTagColorAsync(int id, string newColor, int userId, CancellationToken cancellationToken) =>
        UpdateTimelinesAsync(id, TagEditorUpdateType.Group, userId, (t, names) =>
            t with { Tags = [.. t.Tags.Select(tag => tag.Name == names[0] ? tag with { Color = newColor } : tag)] }, cancellationToken);

    /// <summary>
    /// Combinations match by exact name sequence, as GetTagNames returns it and as it was stored.
    /// </summary>
    public Task ChangeTagCombinationColorAsync(int id, string newColor, int userId, CancellationToken cancellationToken) =>
        UpdateTimelinesAsync(id, TagEditorUpdateType.GroupList, userId, (t, names) =>
            t with { TagCombinations = [.. t.TagCombinations.Select(c => t.GetTagNames(c).SequenceEqual(names) ? c with { Color = newColor } : c)] }, cancellationToken);

    /// <summary>Deletes the tag and the combinations holding it.</summary>
    public Task DeleteTag(int id, int userId, CancellationToken cancellationToken) =>
        UpdateTimelinesAsync(id, TagEditorUpdateType.Group, userId, (t, names) => t with
        {
            Tags = [.. t.Tags.Where(tag => tag.Name != names[0])],
            TagCombinations = [.. t.TagCombinations.Where(c => !t.GetTagNames(c).Contains(names[0]))]
        }, cancellationToken);

    /// <summary>Deletes the combination; its tags stay.</summary>
    public Task DeleteTagCombination(int id, int userId, CancellationToken cancellationToken) =>
        UpdateTimelinesAsync(id, TagEditorUpdateType.GroupList, userId, (t, names) =>
            t with { TagCombinations = [.. t.TagCombinations.Where(c => !t.GetTagNames(c).SequenceEqual(names))] }, cancellationToken);

    private async Task UpdateTimelinesAsync(int commonId, TagEditorUpdateType type, int userId, Func<Timeline, string[], Timeline> change, CancellationToken cancellationToken)
    {
        var common = await store.GetAsync<TagEditorCommonId>(CommonIdKind, commonId.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        // A combination id passed to a tag edit, or a tag id passed to a combination edit, counts
        // as not found.
        if (common == null || common.Type != type)
            throw new NotFoundException($"{(type == TagEditorUpdateType.Group ? "Tag" : "Tag combination")} {commonId} not found!");

        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // The listing picks the user's timelines holding the names; each one is then changed under
        // its own lock.
        foreach (var key in timelines.Where(t => t.OwnerId == userId && Holds(t, common)).Select(t => t.TimelineKey))
        {
            using (await timelineLockService.LockTimelineForUpdateAsync(key, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                // Re-reading under the lock applies the change to the latest version; a timeline
                // gone since the listing is skipped.
                var timeline = await timelineService.GetTimelineAsync(key, cancellationToken).ConfigureAwait(false);
                if (timeline != null)
                    await timelineService.SaveTimelineAsync(change(timeline, common.Names), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Tags match by name, combinations by the exact sequence of names.
    /// </summary>
    private static bool Holds(Timeline timeline, TagEditorCommonId common) =>
        common.Type == TagEditorUpdateType.Group
            ? timeline.Tags.Any(t => t.Name == common.Names[0])
            : timeline.TagCombinations.Any(c => timeline.GetTagNames(c).SequenceEqual(common.Names));

    private async Task<Dictionary<(TagEditorUpdateType, string), int>> GetCommonIdsAsync(
        IEnumerable<(TagEditorUpdateType Type, string[] Names)> items, CancellationToken cancellationToken)
    {
        // Held across the whole read-and-assign, so a second listing sees the ids the first one
        // saved.
        await _commonIdLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ids = (await store.GetAllAsync<TagEditorCommonId>(CommonIdKind, cancellationToken).ConfigureAwait(false))
                .ToDictionary(c => (c.Type, Key(c.Names)), c => c.Id);
            // Only keys with no stored id get one, and it is saved at once. If a first listing
            // saved ids for tags A and B, a later listing that also finds C keeps those two ids
            // and saves just one new id for C.
            foreach (var (type, names) in items.Where(i => !ids.ContainsKey((i.Type, Key(i.Names)))))
            {
                var id = await store.NextIdAsync(CommonIdKind, cancellationToken).ConfigureAwait(false);
                await store.SaveAsync(CommonIdKind, id.ToString(CultureInfo.InvariantCulture), new TagEditorCommonId(id, type, names), cancellationToken).ConfigureAwait(false);
                ids[(type, Key(names))] = id;
            }
            return ids;
        }
        finally
        {
            // Released in finally, so a failed store call doesn't block every later listing.
            _commonIdLock.Release();
        }
    }

    /// <summary>
    /// Joins the names with a newline, so ["a","b"] becomes "a\nb". The type is kept beside this
    /// key, which keeps tag "a" apart from a one-name combination ["a"].
    /// </summary>
    private static string Key(string[] names) => string.Join('\n', names);

    /// <summary>A stored common id: a tag's name, or a combination's sorted tag names.</summary>
    internal sealed record TagEditorCommonId(int Id, TagEditorUpdateType Type, string[] Names);
}
