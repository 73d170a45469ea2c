namespace Oblatix.ManicTime.Shared.Users
{
    public record LockUserDto
    {
        public string? Username { get; init; }
    }
}
