using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore
{
    /// <summary>The users' lists of tag combinations, in the kind "TagCombinationLists".</summary>
    public class TagCombinationListDatabase(DocumentStore store, IUserDatabase userDatabase)
    {
        public const string Kind = "TagCombinationLists";

        /// <summary>Removes the lists of users that no longer exist (deleted or marked as deleted).</summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            var existingUserIds = await userDatabase.GetAllUserIdsAsync(cancellationToken).ConfigureAwait(false);
            foreach (var list in await store.GetAllAsync<TagCombinationList>(Kind, cancellationToken).ConfigureAwait(false))
            {
                if (!existingUserIds.Contains(list.UserId))
                    await store.DeleteAsync(Kind, list.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>A user's list of tag combinations (stored with its <see cref="Id"/>).</summary>
    public record TagCombinationList(string Id, int UserId, string[] TagCombinations);
}
