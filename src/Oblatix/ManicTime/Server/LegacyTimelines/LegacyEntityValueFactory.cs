/*
 * Builds EntityValues field sets for legacy timeline entities (folders, groups, group lists and
 * activities) from server resources. Each method collects name/value pairs and hands them to
 * EntityValues.CreateNonNullValues. Reference fields are resolved through caller-supplied
 * dictionaries that map resource ids to Change objects, and the Change's EntityId is stored. Those
 * dictionaries must already contain every referenced id, because the indexer throws
 * KeyNotFoundException on a missing key.
 */
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(
        [DisallowNull] FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey));
    }

    public static EntityValues CreateGroup(
        [DisallowNull] GroupResource group,
        Dictionary<string, Change> folders)
    {
        // Legacy text data might be used by old entity cloning code
        // which clones entities by only copying text data and assigning the same key.
        var textDataKeyValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // DisplayName is added only when text data holds no non-null "name" entry, so a text-data
        // name takes precedence. For example, text data [("name", null)] still gets DisplayName
        // appended.
        if (textDataKeyValues.All(r => r.Key != "name" || r.Value == null))
            textDataKeyValues = textDataKeyValues.Append(new("name", group.DisplayName)).ToArray();

        var keyValues = textDataKeyValues
            .Append(new("color", group.Color))
            .Append(new("skipColor", group.SkipColor))
            .Append(new("icon16", group.Icon16))
            .Append(new("icon32", group.Icon32))
            .Append(new("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null))
            .Append(new("key", group.DisplayKey))
            .ToArray();
        return EntityValues.CreateNonNullValues(keyValues);
    }

    public static EntityValues CreateGroupList(
        [DisallowNull] GroupListResource groupList,
        Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(r => groups[r].EntityId).ToArray()));
    }

    public static EntityValues? CreateActivity(
        [DisallowNull] ActivityResource activity,
        bool setName,
        Dictionary<string, Change> groups,
        Dictionary<string, Change> groupLists)
    {
        // An invalid start/end pair makes this method return null, so callers must handle a null
        // result.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            // This scenario can be observed in activity edit form in Activities view.
            // To prevent unwanted side effects, avoiding throwing an error.
            return null;
        }

        var keyValues = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new("name", setName ? activity.DisplayName : null))
            .Append(new("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null))
            .Append(new("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null))
            .Append(new("isActive", activity.IsActive))
            .Append(timeInterval.CreateFieldValue())
            .ToArray();
        return EntityValues.CreateNonNullValues(keyValues);
    }
}
