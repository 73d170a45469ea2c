namespace Oblatix.ManicTime.Shared.Teams
{
    /// <summary>A team, stored in the kind "Teams" (id = <see cref="Id"/>); its members are the users whose PrimaryTeamId is its id.</summary>
    public record Team(int Id, string Name);
}
