using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Ui.Dtos;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// Runs a tag editor change in the background for the users the request names, one user after the other (stopping at the
/// first error). Per operation name it remembers the in-progress key while running and the error key when failed, and
/// forgets it when done; a new start of the same operation replaces its previous state, and clears that of the operation
/// named to be cancelled.
/// </summary>
public class TagEditorLongUpdateTaskRunner(TagEditorService tagEditorService)
{
    private readonly Dictionary<string, OperationState> _operations = new();

    public void StartAndForget(
        TagEditorUpdateType updateType,
        ITagEditorUpdateRequest request,
        string operationName,
        string cancelOperationName,
        string inProgressMessageKey,
        string errorMessageKey,
        Func<int, int, CancellationToken, Task> action)
    {
        var state = new OperationState(inProgressMessageKey, false);
        lock (_operations)
        {
            _operations.Remove(cancelOperationName);
            _operations[operationName] = state;
        }

        _ = Task.Run(async () =>
        {
            OperationState? end = null;
            try
            {
                var userIds = await tagEditorService.GetSelectedUserIdsAsync(request.UserId, request.TeamId, CancellationToken.None).ConfigureAwait(false);
                foreach (var userId in userIds)
                    await action(userId, request.CommonId, CancellationToken.None).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"Tag editor {operationName} of {updateType} {request.CommonId} done for {userIds.Length} user(s).");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                end = new OperationState(errorMessageKey, true);
            }

            lock (_operations)
            {
                if (!ReferenceEquals(_operations.GetValueOrDefault(operationName), state))
                    return;
                if (end == null)
                    _operations.Remove(operationName);
                else
                    _operations[operationName] = end;
            }
        });
    }

    public TagEditorDashboardStateDto GetState()
    {
        lock (_operations)
            return new TagEditorDashboardStateDto(
                [.. _operations.Values.Where(o => !o.Failed).Select(o => o.MessageKey)],
                [.. _operations.Values.Where(o => o.Failed).Select(o => o.MessageKey)]);
    }

    private sealed record OperationState(string MessageKey, bool Failed);
}
