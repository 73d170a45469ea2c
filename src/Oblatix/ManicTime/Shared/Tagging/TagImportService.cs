using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>Imports a timeline's tags and tag combinations into another timeline.</summary>
public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// <see cref="TagMode.MergeAndCreateTags"/>: a source tag whose name (ordinal) the target has merges into it (the target's
    /// color stays); other tags are created with their color. Combinations likewise, identified by their tags' names.
    /// Reads the target afresh from the store, so call it while holding the target's update lock.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false)
                      ?? throw new NotFoundException($"Timeline {target.TimelineKey} not found!");
        var tags = current.Tags.ToList();
        foreach (var tag in source.Tags.Where(s => tags.All(t => t.Name != s.Name)))
            tags.Add(tag with { Id = tags.Select(t => t.Id).DefaultIfEmpty().Max() + 1 });
        current = current with { Tags = [.. tags] };

        var combinations = current.TagCombinations.ToList();
        foreach (var combination in source.TagCombinations)
        {
            var names = source.GetTagNames(combination);
            if (names.Length == 0 || combinations.Any(c => current.GetTagNames(c).SequenceEqual(names)))
                continue;
            var tagIds = names.Select(n => tags.First(t => t.Name == n).Id).ToArray();
            combinations.Add(new TimelineTagCombination(combinations.Select(c => c.Id).DefaultIfEmpty().Max() + 1, tagIds, combination.Color));
        }

        await timelineService.SaveTimelineAsync(current with { TagCombinations = [.. combinations] }, cancellationToken).ConfigureAwait(false);
    }
}
