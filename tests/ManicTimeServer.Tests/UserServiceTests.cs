/*
 * Runs UserService against a real container on a fresh temporary data directory for each test
 * instance, so each test starts with an empty user database. The tests cover local password users,
 * lockable email users built by Source, password reset and its expiry, and deletion spreading into
 * timelines, stored documents and server settings. They also cover username de-duplication,
 * Windows accounts, rules on what an admin may change, and the licence seat limit. Results are
 * checked through the service and directly through IUserDatabase and DocumentStore.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.OnPremises;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests;

public class UserServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly IServiceProvider _services;
    private readonly string _dataDir;
    private readonly UserService _users;
    private readonly IUserDatabase _db;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own container and data
    /// directory.
    /// </summary>
    public UserServiceTests()
    {
        _services = TestHost.CreateServices(out _dataDir);
        _users = _services.GetRequiredService<UserService>();
        _db = _services.GetRequiredService<IUserDatabase>();
    }

    /// <summary>
    /// Used as a sign-in probe: returns the matching user, or null when the password does not
    /// match.
    /// </summary>
    private Task<ServerUser> SignInAsync(string username, string password) => _users.GetAsync(new LocalUser(username, password), None);

    /// <summary>
    /// Display name is always "Name". Without a password the token and cookie are also null. With
    /// one they are "token" and "cookie", which the unlock test decrypts back.
    /// </summary>
    private ManicTimeUser Source(string username, string? password = null, string? lockSecret = null, string? resetSecret = null) =>
        (ManicTimeUser)_users.CreateUserSource(username, "Name", password, password == null ? null : "token", password == null ? null : "cookie", lockSecret, resetSecret);

    [Fact]
    public async Task LocalUserIsFoundByItsPasswordOnly()
    {
        // Username "Ann" is stored with key "ann", sign-in with "ann" succeeds, and creating "ANN"
        // is rejected as a duplicate differing only by case.
        var ann = await _users.CreateUserAsync(new LocalUser("Ann", "secret", "Ann A", "ann@example.com"), None);

        Assert.Equal(("ManicTime", "ann", "Ann A"), (ann.UserType, ann.UserKey, ann.DisplayName));
        // IUserService resolves to the very same UserService instance.
        Assert.Same(_users, _services.GetRequiredService<IUserService>());
        Assert.Equal(ann.Id, (await SignInAsync("ann", "secret")).Id);
        Assert.Null(await SignInAsync("ann", "wrong"));
        await Assert.ThrowsAsync<OperationValidationException>(() => _users.CreateUserAsync(new LocalUser("ANN", "x"), None));
    }

    [Fact]
    public async Task ManicTimeUserIsUnlockedWithItsSecretSignsInWithThatPasswordAndIsLockedAgain()
    {
        // Created with only a lock secret, stored encrypted (decrypting gives L1); with no
        // password even an empty one fails.
        var bob = await _users.CreateUserAsync(Source("bob@example.com", lockSecret: "L1"), None);
        Assert.Equal("L1", CipherEngine.Decrypt(bob!.LockSecret!));
        Assert.Null(await SignInAsync("bob@example.com", ""));

        // Unlocking needs the matching lock secret: a wrong one returns null, the right one stores
        // the password plus the encrypted token and cookie.
        Assert.Null(await _users.UnlockUserAsync(Source("bob@example.com", "pw", lockSecret: "wrong"), None));
        var unlocked = await _users.UnlockUserAsync(Source("bob@example.com", "pw", lockSecret: "L1"), None);
        Assert.Equal(("token", "cookie"), (CipherEngine.Decrypt(unlocked.Token!), CipherEngine.Decrypt(unlocked.CookieSecret!)));
        Assert.Equal(bob.Id, (await SignInAsync("bob@example.com", "pw")).Id);

        // Locking with a new secret clears the password, so the earlier password stops working.
        var locked = await _users.LockUserAsync(Source("bob@example.com", lockSecret: "L2"), None);
        Assert.Null(locked.Password);
        Assert.Null(await SignInAsync("bob@example.com", "pw"));
        // Usernames of these users must be email addresses.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(Source("not-an-email", lockSecret: "L"), None));
    }

    [Fact]
    public async Task PasswordIsResetWithTheResetSecretAndHardAndExpiredResetsGoAfterADay()
    {
        var ann = await _users.CreateUserAsync(new LocalUser("ann", "old"), None);
        var cid = await _users.CreateUserAsync(new LocalUser("cid", "pw"), None);
        var now = DateTime.UtcNow;

        // Source gives no PasswordResetDate and the call is rejected; the next call sets the date
        // and the reset secret.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ForgetPasswordAsync(Source("ann", resetSecret: "R1"), None));
        Assert.NotNull(await _users.ForgetPasswordAsync(new ManicTimeUser("ann", passwordResetSecret: "R1") { PasswordResetDate = now }, None));
        // Reset needs the stored reset secret: wrong returns null, right replaces the password so
        // only the new one signs in.
        Assert.Null(await _users.ResetPasswordAsync(Source("ann", "new", resetSecret: "wrong"), None));
        Assert.NotNull(await _users.ResetPasswordAsync(Source("ann", "new", resetSecret: "R1"), None));
        Assert.Null(await SignInAsync("ann", "old"));
        Assert.NotNull(await SignInAsync("ann", "new"));

        // A hard reset sets the password without any secret.
        await _users.ResetPasswordHardAsync(Source("ann", "hard"), None);
        Assert.NotNull(await SignInAsync("ann", "hard"));

        // ann's request is dated two days ago and cid's now; cleanup removes only ann's secret, so
        // the cutoff lies between the two.
        await _users.ForgetPasswordAsync(new ManicTimeUser("ann", passwordResetSecret: "R2") { PasswordResetDate = now.AddDays(-2) }, None);
        await _users.ForgetPasswordAsync(new ManicTimeUser("cid", passwordResetSecret: "R3") { PasswordResetDate = now }, None);
        await _users.RemoveAllExpiredPasswordResetsAsync(None);
        Assert.Null((await _db.GetUserByIdAsync(ann.Id, None)).PasswordResetSecret);
        Assert.NotNull((await _db.GetUserByIdAsync(cid.Id, None)).PasswordResetSecret);
    }

    [Fact]
    public async Task EmailChangeDeactivationAndMailErrors()
    {
        var ann = await _users.CreateUserAsync(new LocalUser("ann@example.com", "pw"), None);
        // The new address replaces both Username and UserKey, while the token and password
        // survive.
        await _users.ChangeUserEmailAsync(ann.Id, "anna@example.com", None);
        var changed = await _db.GetUserByIdAsync(ann.Id, None);
        Assert.Equal(("anna@example.com", "anna@example.com"), (changed.Username, changed.UserKey));
        Assert.NotNull(changed.Token);
        Assert.NotNull(await SignInAsync("anna@example.com", "pw"));
        await Assert.ThrowsAsync<NotFoundException>(() => _users.ChangeUserEmailAsync(99, "x@example.com", None));

        // Deactivation sets IsActive false and sign-in then fails.
        Assert.False((await _users.DeactivateUserAsync(changed, None))!.IsActive);
        Assert.Null(await SignInAsync("anna@example.com", "pw"));

        var bob = await _users.CreateUserAsync(Source("bob@example.com", lockSecret: "L"), None);
        // A mail error is stored on the email user. An unknown id gives ArgumentException, and
        // ann, created as a local user, gives InvalidOperationException.
        await _users.SetMailErrorAsync(bob!.Id, "mailbox full", None);
        Assert.Equal("mailbox full", (await _db.GetUserByIdAsync(bob.Id, None)).MailError);
        await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(99, "x", None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(ann.Id, "x", None));
    }

    [Fact]
    public async Task DeletingAUserRemovesItsReferencesAndCustomWorkTime()
    {
        var store = _services.GetRequiredService<DocumentStore>();
        var ann = await _users.CreateUserAsync(new LocalUser("ann", "pw"), None);
        var bob = await _users.CreateUserAsync(new LocalUser("bob", "pw"), None);
        var timelines = _services.GetRequiredService<ITimelineService>();
        // Each user owns one tag timeline, and ann also appears in an annual leave, a tag
        // combination list and a shared assignment.
        foreach (var (key, owner) in new[] { ("t-ann", ann.Id), ("t-bob", bob.Id) })
            await timelines.SaveTimelineAsync(new Timeline { TimelineKey = key, OwnerId = owner, Schema = ChangeLogSchemas.Tag }, None);
        await store.SaveAsync(AnnualLeaveDatabase.Kind, "a", new AnnualLeave("a", ann.Id, 2025, 20), None);
        await store.SaveAsync(TagCombinationListDatabase.Kind, "l", new TagCombinationList("l", ann.Id, ["Work"]), None);
        await store.SaveAsync(AssignmentUpdater.Kind, "p", new Assignment("p", "Policy", [ann.Id, bob.Id]), None);
        // Settings are written straight to disk. The $$ raw string keeps single braces literal and
        // {{...}} interpolates each user id as a custom work time TimelineId.
        File.WriteAllText(Path.Combine(_dataDir, "ServerSettings.json"),
            $$"""{ "CustomWorkTime": [ { "DynamicTimePeriod": { "TimelineId": {{ann.Id}} } }, { "DynamicTimePeriod": { "TimelineId": {{bob.Id}} } } ] }""");

        // Delete soft-deletes ann and removes her references; DeleteUserCustomWorkTime separately
        // drops her entry from the settings file.
        await _users.Delete(ann.Id, None);
        await _users.DeleteUserCustomWorkTime(ann.Id, None);

        // The record remains but is flagged Deleted. Only bob's timeline is left, ann's documents
        // are gone, and the assignment keeps bob alone.
        Assert.True((await _db.GetUserByIdAsync(ann.Id, None)).Deleted);
        Assert.Equal(new[] { "t-bob" }, (await timelines.GetTimelinesAsync(None)).Select(t => t.TimelineKey));
        Assert.Empty(await store.GetAllAsync<AnnualLeave>(AnnualLeaveDatabase.Kind, None));
        Assert.Empty(await store.GetAllAsync<TagCombinationList>(TagCombinationListDatabase.Kind, None));
        Assert.Equal(new[] { bob.Id }, (await store.GetAsync<Assignment>(AssignmentUpdater.Kind, "p", None))!.AffectedUserIds);
        // The updater is disposed by the using block; after deletion only bob's custom work time
        // remains.
        using (var updater = await _services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
            Assert.Equal(new[] { bob.Id }, updater.GetWorkTimeCustomWorkTime().Select(c => c.DynamicTimePeriod!.TimelineId));

        // DeleteAsync, unlike Delete, also removes the Screenshots/<username> folder and the
        // record itself, so a later lookup is NotFound.
        var screenshots = Directory.CreateDirectory(Path.Combine(_dataDir, "Screenshots", "bob")).FullName;
        await _users.DeleteAsync(bob.Id, None);
        Assert.False(Directory.Exists(screenshots));
        await Assert.ThrowsAsync<NotFoundException>(() => _db.GetUserByIdAsync(bob.Id, None));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamedAndPrimaryTeamIsSet()
    {
        var ann = await _users.CreateUserAsync(new LocalUser("ann", "pw"), None);
        // Saved directly through the database, bypassing the duplicate check, so two usernames
        // differ only by case.
        var windowsAnn = await _db.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-7", "Ann", "Ann W"), None);
        // The local "ann" keeps its name and the Windows user's is renamed with an "_old" suffix.
        await _users.RenameDuplicateUsernames(None);
        Assert.Equal("ann", (await _db.GetUserByIdAsync(ann.Id, None)).Username);
        Assert.Equal("Ann_old", (await _db.GetUserByIdAsync(windowsAnn.Id, None)).Username);
        // After ann becomes "Anna", creating "anna" is rejected, again ignoring case.
        await _db.UpdateUsername(new("ann", "Anna"), None);
        await Assert.ThrowsAsync<OperationValidationException>(() => _users.CreateUserAsync(new LocalUser("anna", "x"), None));

        // Teams are stored as documents keyed by the id's text; setting team 4 returns the user
        // with the team loaded, team 5 does not exist, and null clears the id.
        await _services.GetRequiredService<DocumentStore>().SaveAsync(TeamDatabase.Kind, "4", new Team(4, "Dev"), None);
        Assert.Equal("Dev", (await _users.SetPrimaryTeamAsync(ann.Id, 4, None)).PrimaryTeam?.Name);
        Assert.Equal(4, (await _db.GetUserByIdAsync(ann.Id, None)).PrimaryTeamId);
        await Assert.ThrowsAsync<NotFoundException>(() => _users.SetPrimaryTeamAsync(ann.Id, 5, None));
        Assert.Null((await _users.SetPrimaryTeamAsync(ann.Id, null, None)).PrimaryTeamId);
    }

    [Fact]
    public async Task WindowsGroupMemberGetsAnAccountAndSignsInToIt()
    {
        var member = new WindowsAdUser("S-1-5-21-5", "jane", "DOMAIN\\jane", "BUILTIN\\Staff");
        // The second call creates a local user named like the last WindowsAdUser argument;
        // GetAsync for the member still returns jane's own account.
        var jane = await _users.CreateUserAsync(member, None);
        await _users.CreateUserAsync(new LocalUser("Staff", "pw"), None);
        Assert.Equal(jane.Id, (await _users.GetAsync(member, None))?.Id);
    }

    [Fact]
    public async Task AdminMayNotShutItselfOutButMayChangeOthers()
    {
        var admin = await _users.CreateUserAsync(new LocalUser("admin", "pw"), None);
        var bob = await _users.CreateUserAsync(new LocalUser("bob", "pw"), None);
        // A copy of bob with a new username and key, archived and saved as a separate record.
        var archived = await _db.SaveAsync((bob with { Id = 0, Username = "cid", UserKey = "cid" }).Archive(), None);

        // Returns allowed operations per user id for the acting user admin.
        var operations = await _users.GetOperationsToMutateAsync(admin.Id, None, admin, bob, archived);

        // Acting on itself admin may reset its password but not delete or lock itself. It may
        // delete, lock and deactivate bob, and activate the archived user.
        Assert.Contains(ServerUserOperation.ResetPassword, operations[admin.Id]);
        Assert.DoesNotContain(ServerUserOperation.Delete, operations[admin.Id]);
        Assert.DoesNotContain(ServerUserOperation.Lock, operations[admin.Id]);
        Assert.Superset(new HashSet<ServerUserOperation> { ServerUserOperation.Delete, ServerUserOperation.Lock, ServerUserOperation.Deactivate }, operations[bob.Id].ToHashSet());
        Assert.Contains(ServerUserOperation.Activate, operations[archived.Id]);
        Assert.True(await _users.HasPermissionAsync(admin.Id, bob, ServerUserOperation.View, None));
        Assert.False(await _users.HasPermissionAsync(admin.Id, admin, ServerUserOperation.Delete, None));
    }

    [Fact]
    public async Task GetOrCreateOverTheLicenceLimitArchivesTheNewUser()
    {
        WindowsAdUser Windows(int i) => new($"S-1-5-21-{i}", $"u{i}", $"DOMAIN\\u{i}", $"User {i}", $"u{i}@example.com");
        // Each of the first TrialSeatCount new Windows users gets an active account.
        for (var i = 0; i < LicenseInfo.TrialSeatCount; i++)
            Assert.False((await _users.GetOrCreateUserAsync(Windows(i), None)).ServerUser.Archived);

        // One more new user is still created but archived, with Existed false and type, key and
        // display name taken from the Windows user.
        var over = await _users.GetOrCreateUserAsync(Windows(9), None);
        Assert.True(over.ServerUser.Archived);
        Assert.False(over.Existed);
        Assert.Equal(("Windows", "S-1-5-21-9", "User 9"), (over.ServerUser.UserType, over.ServerUser.UserKey, over.ServerUser.DisplayName));
        // Asking again for an existing user reports Existed. A Source user with neither password
        // nor lock secret raises UserNotFoundException.
        Assert.True((await _users.GetOrCreateUserAsync(Windows(0), None)).Existed);
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(Source("nobody@example.com"), None));
    }
}
