namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>Which users <see cref="IUserDatabase.GetAsync"/> returns. <see cref="All"/>: every user, archived ones included, those marked as deleted not.</summary>
    public record UserDatabaseQuery
    {
        public static UserDatabaseQuery All { get; } = new();

        public bool IncludeArchived { get; init; } = true;
        public bool IncludeMarkedAsDeleted { get; init; }
        /// <summary>null = any id.</summary>
        public int[]? UserIds { get; init; }
        /// <summary>null = any type and key; the key is compared ignoring case.</summary>
        public string? UserType { get; init; }
        public string? UserKey { get; init; }

        public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

        public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
    }
}
