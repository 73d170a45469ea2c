namespace Oblatix.ManicTime.Shared.Users
{
    public record UnlockUserDto
    {
        public string? Username { get; init; }
        public ApplicationAccess ApplicationAccess { get; init; }
    }
}
