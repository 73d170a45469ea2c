/*
 * Looks up, creates, locks, unlocks and deletes server users for Windows Active Directory, local
 * password and SAML sign-ins, and hands ManicTimeUser sources and other identity types to their
 * own methods. GetAsync matches an incoming identity to a stored user and writes back what that
 * identity carries, such as the SID, last login, SAML subject, roles, name and email.
 * CreateUserAsync builds a new record from the server roles enabled by default and the license,
 * or, for a Windows group member, from its group account. Results are read through IUserDatabase
 * and returned as ServerUser copies patched with with-expressions, so callers see values the
 * reloaded record may not include. Cleanup methods delete one user with its screenshot
 * diagnostics, or clear timeline, tag, assignment and leave data left by users that no longer
 * exist.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Repository;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.SamlTokens;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.SingleSignOn.Saml;
using Oblatix.ManicTime.Server.Users.OnPremises;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Authentification;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security.LockedUsers;
using Oblatix.ManicTime.Shared.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Workspaces.Settings;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        readonly IUserDatabase _userDatabase;
        readonly ServerRoleDatabase _serverRoleDatabase;
        readonly TeamDatabase _teamDatabase;
        readonly LeaveService _leaveService;
        readonly LeaveTypeDatabase _leaveTypeDatabase;
        readonly IWindowsUserFinder _windowsUserFinder;
        readonly ITimelineService _timelineService;
        readonly PasswordHasher _passwordHasher;
        readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        readonly GlobalAppSettings _globalAppSettings;
        readonly ILogger<UserService> _logger;
        readonly TokenGenerator _tokenGenerator;
        readonly IUserContextScopeFactory _userContextScopeFactory;
        readonly IMultitenancySettings _multitenancySettings;
        readonly NotificationService _notificationService;
        readonly TagCombinationListDatabase _tagCombinationListDatabase;
        readonly AnnualLeaveDatabase _annualLeaveDatabase;
        readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        readonly TimeProvider _timeProvider;
        /// <summary>
        /// Read on every create and unlock to turn license flags into ApplicationAccess.
        /// </summary>
        readonly LicenseLoader _licenseReader;
        /// <summary>
        /// Keyed async lock; RenameDuplicateUsernamesAsync takes it with the default user-source
        /// key.
        /// </summary>
        readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
        /// <summary>
        /// Fixed at true for this implementation.
        /// </summary>
        public bool CanEditUsers => true;

        public UserService(IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger, 
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory,
            TimeProvider timeProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;
            // LicenseLoader comes from the service provider rather than a constructor parameter;
            // GetRequiredService throws if it isn't registered, so construction fails at once
            // instead of on the first create or unlock.
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
            _tokenGenerator = tokenGenerator;
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The user is read before anything is removed because its username keys the screenshot
            // diagnostics cleanup and the log entry.
            var user = await _userDatabase.GetUserByIdAsync(userId, cancellationToken);

            // Screenshot diagnostics are cleared before the user row is deleted.
            await _screenshotsDiagnosticsService.DeleteUserAsync(user.Username, cancellationToken);
            await _userDatabase.DeleteUserAsync(userId, cancellationToken);
            _logger.LogInformation($"Removed user {user.Username} ({user.Id})");
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            // The IDs of users that still exist are read once and shared by the timeline and leave
            // cleanups, so any data tied to an ID outside this list is treated as belonging to a
            // deleted user.
            var existingUserIds = await _userDatabase.GetAllUserIdsAsync(cancellationToken);

            await _timelineService.RemoveUserDataForDeletedUsersAsync(existingUserIds, cancellationToken);
            // The tag combination and assignment cleanups take no ID list and work out deleted
            // users themselves.
            await _tagCombinationListDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
            await _assignmentUpdaterFactory.Create().RemoveDeletedUsersFromAffectedUsersAsync(cancellationToken);
            await _leaveService.RemoveUserReferencesForDeletedUsersAsync(existingUserIds, cancellationToken);
            await _annualLeaveDatabase.RemoveUserReferencesAsync(existingUserIds, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            // Passes straight through to the Windows user finder, which refreshes the given users
            // from Active Directory.
            await _windowsUserFinder.UpdateUserDetailsFromActiveDirectoryAsync(users, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            await _getOrCreateUserLock.WithLockAsync(
                UserSourceExtensions.UserSourceKey.Default,
                cancellationToken);
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            ServerUser user = null;
            // Sources other than Windows AD, local and SAML identities, ManicTimeUser ones
            // included, are resolved by their type and key.
            if (userSource is not (WindowsAdUser or LocalUser or SamlAccessToken)) return await GetByUserTypeAndKeyAsync(userSource, cancellationToken);
            if (userSource is WindowsAdUser adUserDto)
            {
                // A full name starting with BUILTIN\ marks a Windows group member; it is matched
                // through the group account, for example "BUILTIN\Users" looks up the group
                // "Users".
                if (TryGetWindowsGroupName(adUserDto.FullName) is { } groupName)
                {
                    user = await _userDatabase.GetUserByGroupNameAsync(groupName, cancellationToken);
                    // No group account means this member can't sign in through the group, so null
                    // is returned.
                    if (user == null)
                    {
                        return null;
                    }

                    // A user already bound to this SID is returned first, so the group account's
                    // SID is left alone when the member has its own record.
                    var checkUser = await _userDatabase.GetUserByWindowsSidAsync(adUserDto.Sid, cancellationToken);
                    if (checkUser != null)
                    {
                        return checkUser;
                    }

                    // Otherwise the member's SID is stored on the group account and the returned
                    // copy carries it too.
                    await _userDatabase.SetUserWindowsSettingsAsync(new UpdateUserWindowsSettings(user.Id, adUserDto.Sid), cancellationToken);
                    user = user with { WindowsSid = adUserDto.Sid };
                    return user;
                }
                
                // Ordinary AD users are matched by SID first, then by "DOMAIN\name" for accounts
                // that have never been bound to a SID.
                user = await _userDatabase.GetUserByWindowsSidAsync(adUserDto.Sid, cancellationToken);
                if (user == null)
                {
                    user = await _userDatabase.GetUserByUsernameAsync(adUserDto.NameAndDomain, cancellationToken);
                    if (user == null)
                    {
                        return null;
                    }

                    // Under multitenancy with domain renaming on, the stored username is rewritten
                    // to the mapped domain form and the user is reloaded under the new name; the
                    // log shows the incoming NameAndDomain as the old name.
                    if (_multitenancySettings.IsEnabled && _multitenancySettings.IsWindowsDomainAccountRenamingEnabled)
                    {
                        var newUsername = await OldDomainFormat.MapDomainAsync(adUserDto.NameAndDomain, cancellationToken);
                        if (newUsername != user.Username)
                        {
                            await _userDatabase.UpdateUsername(new(user.Username, newUsername), cancellationToken);
                            user = await _userDatabase.GetUserByUsernameAsync(newUsername, cancellationToken);
                            _logger.LogInformation("Renamed user from '{OldUsername}' to '{NewUsername}'", adUserDto.NameAndDomain, newUsername);
                        }
                    }
                }

                // The SID is written on every AD sign-in, including when the user was already
                // found by it, so the stored SID follows the account.
                var updateUserSettings = new UpdateUserWindowsSettings(user.Id, adUserDto.Sid);
                await _userDatabase.SetUserWindowsSettingsAsync(updateUserSettings, cancellationToken);
                _logger.LogInformation("User '{Username}' attached to account", user.Username);
                return user with { WindowsSid = adUserDto.Sid };
            }

            if (userSource is LocalUser localUserDto)
            {
                // A null hash from the hasher skips the lookup and the method returns null;
                // otherwise the username and hashed credentials must both match.
                if (await _passwordHasher.HashPasswordAsync(localUserDto.Password, cancellationToken) is { } credentials)
                {
                    user = await _userDatabase.GetUserByCredentialsAsync(new()
                    {
                        Username = localUserDto.Username,
                        Credentials = credentials
                    }, cancellationToken);
                    
                    if (user != null)
                    {
                        // A successful local sign-in stamps the last login time in the database
                        // and in the returned copy.
                        await _userDatabase.UpdateLastLoginUtcAsync(new UpdateUserLastLoginDto
                        {
                            UserId = user.Id,
                            LastLoginAtUtc = DateTime.UtcNow
                        }, cancellationToken);
                        user = user with { LastLoginUtc = DateTime.UtcNow };
                    }

                    return user;
                }
            }
            else if (userSource is SamlAccessToken samlAccessToken)
            {
                // SAML claims are turned into scopes and roles through the configured group-role
                // mapping; they are applied whether the user is found or newly built.
                var groupRoles = SamlClaimsMapper.MapToUserGroupRoles(samlAccessToken, _globalAppSettings.SingleSignOn.SamlSettings.ManicTimeGroupRoles);

                // When the token lists groups, a user matching those groups takes precedence over
                // any username match.
                if (samlAccessToken.Groups?.Any() == true)
                {
                    var groupUser = await _userDatabase.GetUserMatchingMultipleGroupsAsync(samlAccessToken.Groups, cancellationToken);
                    if (groupUser != null)
                    {
                        user = groupUser;
                    }
                }

                var usernameWithoutDomain = GetWithoutDomain(samlAccessToken.Username);
                if (user is null) // Only try to find user by username if it couldn't be found by claims
                {
                    user = await _userDatabase.GetUserByUsernameAsync(samlAccessToken.Username, cancellationToken);
                    if (user is null && usernameWithoutDomain != samlAccessToken.Username) // try usernameWithoutDomain
                    { 
                        user = await _userDatabase.GetUserByUsernameAsync(usernameWithoutDomain, cancellationToken);
                    }
                }

                if (user is not null)
                {
                    // Subject, scopes and roles from the token overwrite the stored values on
                    // every SAML sign-in.
                    var updateUserInfo = new UpdateUserInfoDto
                    {
                        UserId = user.Id,
                        SamlSubject = samlAccessToken.Subject,
                        Scopes = groupRoles.Scopes.ToArray(),
                        Roles = groupRoles.Roles.ToArray()
                    };

                    await _userDatabase.UpdateUserInfoAsync(updateUserInfo, cancellationToken);

                    // Full name and email are updated only when the token supplies them and they
                    // differ, so a token without these claims leaves the stored values as they
                    // are.
                    if (samlAccessToken.FullName is not null
                        && user.FullName != samlAccessToken.FullName)
                    {
                        await _userDatabase.UpdateFullNameAsync(new UpdateUserFullNameDto
                        {
                            UserId = user.Id,
                            FullName = samlAccessToken.FullName
                        }, cancellationToken);
                        user = user with { FullName = samlAccessToken.FullName };
                    }

                    if (samlAccessToken.Email is not null
                        && user.Email != samlAccessToken.Email)
                    {
                        await _userDatabase.UpdateEmailAsync(new UpdateUserEmailDto
                        {
                            UserId = user.Id,
                            Email = samlAccessToken.Email
                        }, cancellationToken);
                        user = user with { Email = samlAccessToken.Email };
                    }
                }
                else
                {
                    // No stored user matched, so an unsaved user with Id 0 is built from the token
                    // with API-only access; nothing is written to the database here.
                    user = new ServerUser
                    {
                        Id = 0,
                        Username = samlAccessToken.Username,
                        StoreRawPassword = "",
                        PasswordHash = null!,
                        PasswordSalt = null!,
                        PasswordIterationCount = 0,
                        IsActive = true,
                        Scopes = groupRoles.Scopes.ToArray(),
                        Roles = groupRoles.Roles.ToArray(),
                        SamlSubject = samlAccessToken.Subject,
                        Email = samlAccessToken.Email ?? "",
                        FullName = samlAccessToken.FullName ?? "",
                        ApplicationAccess = ApplicationAccess.API,
                        AvalaraAccessLevel = AvalaraAccessLevel.None,
                        ProductivityScoresAccessLevel = ProductivityScoresAccessLevel.None,
                        CreatedAtUtc = DateTime.UtcNow
                    };
                }
            }

            // Reached by the SAML branch and by a local sign-in whose password hash came back
            // null, which returns null.
            return user;
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            // ManicTimeUser sources are created by their own method, before server roles are
            // loaded.
            if (manicTimeUser is ManicTimeUser) return await CreateManicTimeUserAsync(manicTimeUser, cancellationToken);
            // Server roles are loaded once; each branch below takes the scopes and roles of the
            // roles enabled by default and joins them with SelectMany, without removing
            // duplicates.
            var serverRoles = await _serverRoleDatabase.GetServerRolesAsync(cancellationToken);
            if (manicTimeUser is WindowsAdUser windowsUser)
            {
                // A member of an existing BUILTIN group becomes a sub-account that copies the
                // group's permissions and some of its settings; with no such group account it is
                // created like any other AD user.
                if (TryGetWindowsGroupName(windowsUser.FullName) is { } groupName
                    && await _userDatabase.GetUserByGroupNameAsync(groupName, cancellationToken) is { } existingGroupUser)
                {
                    var items = PrepareCopyUserSettingsList(existingGroupUser);

                    var result = await _userDatabase.CreateAsync(new()
                    {
                        Username = windowsUser.Username,
                        Sid = "",  // adds group account - don't need sid
                        NameAndDomain = windowsUser.NameAndDomain,   
                        FullName = windowsUser.FullName,
                        Email = windowsUser.MailAddress,
                        Credentials = null,
                        IsActive = true,  
                        Scopes = existingGroupUser.Scopes, // group subaccounts have the same tenants as their group
                        Roles = existingGroupUser.Roles, // group subaccounts have the same roles as their group
                        IncludePublic = false,
                        AvalaraAccessLevel = existingGroupUser.AvalaraAccessLevel,
                        ProductivityScoresAccessLevel = existingGroupUser.ProductivityScoresAccessLevel,
                        ApplicationAccess = existingGroupUser.ApplicationAccess
                    }, cancellationToken);

                    var newId = result.Id;
                    // Settings can be copied only after CreateAsync has returned the new ID.
                    await _userDatabase.CopySettingsAsync(items, newId, cancellationToken);

                    var user = await _userDatabase.GetUserByIdAsync(newId, cancellationToken);
                    return user with { WindowsSid = result.Sid };
                }
                else
                {
                    // When ContainsSuperAdministratorRole returns true, new users get
                    // ViewAndEditScoresWithoutValues for productivity scores; otherwise None.
                    var admin = await _userDatabase.ContainsSuperAdministratorRole(cancellationToken);
                    var result = await _userDatabase.CreateAsync(new()
                    {
                        Username = windowsUser.Username,
                        Sid = windowsUser.Sid,
                        NameAndDomain = windowsUser.NameAndDomain,
                        FullName = windowsUser.FullName,
                        Email = windowsUser.MailAddress,
                        Credentials = null,
                        IsActive = true,
                        Scopes = serverRoles.Where(x => x.IsEnabledByDefault).SelectMany(x => x.Scopes).ToArray(),
                        Roles = serverRoles.Where(x => x.IsEnabledByDefault).SelectMany(x => x.Roles).ToArray(),
                        IncludePublic = false,
                        AvalaraAccessLevel = AvalaraAccessLevel.None,
                        ProductivityScoresAccessLevel = admin ? ProductivityScoresAccessLevel.ViewAndEditScoresWithoutValues : ProductivityScoresAccessLevel.None,
                        ApplicationAccess = GetApplicationAccess(),
                    }, cancellationToken);

                    var user = await _userDatabase.GetUserByIdAsync(result.Id, cancellationToken);
                    return user with { WindowsSid = result.Sid };
                }
            }

            if (manicTimeUser is LocalUser localUser)
            {
                var admin = await _userDatabase.ContainsSuperAdministratorRole(cancellationToken);
                var result = await _userDatabase.CreateAsync(new()
                {
                    Username = localUser.Username,
                    Sid = null,
                    FullName = localUser.FullName,
                    Email = localUser.Email,
                    Credentials = await _passwordHasher.HashPasswordAsync(localUser.Password, cancellationToken),
                    IsActive = true,
                    Scopes = serverRoles.Where(x => x.IsEnabledByDefault).SelectMany(x => x.Scopes).ToArray(),
                    Roles = serverRoles.Where(x => x.IsEnabledByDefault).SelectMany(x => x.Roles).ToArray(),
                    IncludePublic = localUser.IncludePublic,
                    AvalaraAccessLevel = AvalaraAccessLevel.None,
                    ProductivityScoresAccessLevel = admin ? ProductivityScoresAccessLevel.ViewAndEditScoresWithoutValues : ProductivityScoresAccessLevel.None,
                    ApplicationAccess = GetApplicationAccess(),
                }, cancellationToken);

                return await _userDatabase.GetUserByIdAsync(result.Id, cancellationToken);
            }

            if (manicTimeUser is SamlAccessToken samlAccessToken)
            {
                var admin = await _userDatabase.ContainsSuperAdministratorRole(cancellationToken);
                var result = await _userDatabase.CreateAsync(new CreateUserDto
                {
                    Username = samlAccessToken.Username,
                    Sid = null,
                    FullName = samlAccessToken.FullName ?? "",
                    Email = samlAccessToken.Email,
                    Credentials = null,
                    IsActive = true,
                    Scopes = serverRoles.Where(x => x.IsEnabledByDefault).SelectMany(x => x.Scopes).ToArray(),
                    Roles = serverRoles.Where(x => x.IsEnabledByDefault).SelectMany(x => x.Roles).ToArray(),
                    IncludePublic = false,
                    AvalaraAccessLevel = AvalaraAccessLevel.None,
                    ProductivityScoresAccessLevel = admin ? ProductivityScoresAccessLevel.ViewAndEditScoresWithoutValues : ProductivityScoresAccessLevel.None,
                    ApplicationAccess = GetApplicationAccess(),
                }, cancellationToken);

                // The SAML subject isn't part of CreateUserDto, so it is set only on the returned
                // copy; GetAsync writes it to the database on later sign-ins.
                return await _userDatabase.GetUserByIdAsync(result.Id, cancellationToken) with {
                    SamlSubject = samlAccessToken.Subject
                };
            }

            // Thrown for any source type not handled above.
            throw new System.Diagnostics.UnreachableException();

            ApplicationAccess GetApplicationAccess()
            {
                // Maps license flags to access flags; for example a license with productivity
                // scores and ManicTime both enabled gives Timeline | Productivity, and one with
                // neither gives None.
                return _licenseReader.GetLicense() switch
                {
                    { IsEnabledToAccessProductivityScores: true, IsManicTimeEnabled: true } => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Timeline | global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Productivity,
                    { IsEnabledToAccessProductivityScores: true, IsManicTimeEnabled: false } => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Productivity,
                    { IsEnabledToAccessProductivityScores: false, IsManicTimeEnabled: true } => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Timeline,
                    _ => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.None
                };
            }

            List<UserSpecificSettings> PrepareCopyUserSettingsList(ServerUser existingUser)
            {
                // Only these three settings move from the group account to a new sub-account; the
                // group keeps all its other settings to itself.
                HashSet<string> copySettingsFromGroup = [
                    LocalSetting.SettingName,
                    WorkspaceSetting.SettingName,
                    ProductivityCalculationSettings.SettingName
                ];

                return  existingUser.Settings.Where(x => copySettingsFromGroup.Contains(x.Name)).ToList();

            }
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            if (user is ManicTimeUser) return await UnlockManicTimeUserAsync(user, cancellationToken);
            // Uses the same license-to-access mapping as new users, so an unlocked user gets
            // whatever access the current license allows.
            var applicationAccess = _licenseReader.GetLicense() switch
            {
                { IsEnabledToAccessProductivityScores: true, IsManicTimeEnabled: true } => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Timeline | global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Productivity,
                { IsEnabledToAccessProductivityScores: true, IsManicTimeEnabled: false } => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Productivity,
                { IsEnabledToAccessProductivityScores: false, IsManicTimeEnabled: true } => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.Timeline,
                _ => global::Oblatix.ManicTime.Shared.Users.ApplicationAccess.None
            };
            var permissions = await _userDatabase.UnlockUserAsync(new()
            {
                Username = user.Username,
                ApplicationAccess = applicationAccess
            }, cancellationToken);
            // The user is reloaded after unlocking and its scopes and roles are replaced by the
            // permissions the unlock call returned.
            var changedUser = await _userDatabase.GetUserByUsernameAsync(user.Username, cancellationToken);
            return changedUser with { Scopes = permissions.Scopes, Roles = permissions.Roles };
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            if (user is ManicTimeUser) return await LockManicTimeUserAsync(user, cancellationToken);
            // Locking changes no access setting; the permissions the lock call returns are laid
            // over the reloaded user, as in UnlockUserAsync.
            var permissions = await _userDatabase.LockUserAsync(new() { Username = user.Username }, cancellationToken);

            var changedUser = await _userDatabase.GetUserByUsernameAsync(user.Username, cancellationToken);
            return changedUser with { Scopes = permissions.Scopes, Roles = permissions.Roles };
        }

        public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            // The team is fetched before the update so it can be attached to the result; a null ID
            // clears the primary team and returns the user with no team.
            var team = primaryTeamId == null ? null : await _teamDatabase.GetTeamAsync(primaryTeamId.Value, cancellationToken);
            await _userDatabase.SetPrimaryTeamAsync(new SetPrimaryTeamDto { UserId = userId, PrimaryTeamId = primaryTeamId }, cancellationToken);
            var user = await _userDatabase.GetUserByIdAsync(userId, cancellationToken);
            return user with { PrimaryTeam = team };
        }
        private static string GetWithoutDomain(string username)
        {
            int i = username.IndexOf('\\');
            if (i == -1)
            {
                return username;
            }

            return username[(i + 1)..];
        }

        static string? TryGetWindowsGroupName(string windowsFullName)
        {
            // The prefix is eight characters long, so slicing from index 8 keeps only the group
            // name; any other name gives null.
            if (windowsFullName.StartsWith("BUILTIN\\"))
            {
                return windowsFullName[8..];
            }
            return null;
        }
    }
}
