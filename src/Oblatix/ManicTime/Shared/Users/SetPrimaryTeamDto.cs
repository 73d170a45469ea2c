/*
 * Carries a user id and the team to set as its primary team.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record SetPrimaryTeamDto
    {
        public int UserId { get; init; }
        /// <summary>null = no team.</summary>
        public int? PrimaryTeamId { get; init; }
    }
}
