namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>What a user source tells about the person: name and e-mail.</summary>
    public record UserDetails(string? Name, string? Email);
}
