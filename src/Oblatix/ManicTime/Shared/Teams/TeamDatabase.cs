/*
 * Reads a team from the document store under kind "Teams", its id as invariant text: 42 gives
 * "42".
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Teams
{
    public class TeamDatabase(DocumentStore store)
    {
        public const string Kind = "Teams";

        public Task<Team?> GetTeamAsync(int teamId, CancellationToken cancellationToken) =>
            store.GetAsync<Team>(Kind, teamId.ToString(CultureInfo.InvariantCulture), cancellationToken);
    }
}
