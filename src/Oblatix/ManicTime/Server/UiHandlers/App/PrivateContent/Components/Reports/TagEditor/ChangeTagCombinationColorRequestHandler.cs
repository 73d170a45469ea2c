/*
 * Handles a UI write request to recolor a tag combination. It follows the same path as a
 * single-tag color change, but with update type GroupList and ChangeTagCombinationColorAsync. The
 * work goes to TagEditorLongUpdateTaskRunner together with the request, operation names and
 * message keys, and Handle awaits nothing.
 */
using System.Reactive;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Write)]
public record ChangeTagCombinationColorRequest(int CommonId, string NewColor, int? UserId, int? TeamId)
	: IRequest<Unit>, ITagEditorUpdateRequest;

public class ChangeTagCombinationColorRequestHandler : IRequestHandler<ChangeTagCombinationColorRequest, Unit>
{
	private readonly TagEditorService _tagEditorService;
	private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

	public ChangeTagCombinationColorRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
	{
		_tagEditorService = tagEditorService;
		_tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
	}
	
	public Task<Unit> Handle(ChangeTagCombinationColorRequest request, CancellationToken cancellationToken)
	{
		// Combination edits pass GroupList rather than Group. The callback forwards the
		// runner-supplied user id, id and token, plus the request's NewColor.
		_tagEditorLongUpdateTaskRunner.StartAndForget(
			TagEditorUpdateType.GroupList,
			request,
			"ChangeTagCombinationColor",
			"CancelTagCombinationChangeColor",
			"tagEditor.changeTagCombinationColorInProgress",
			"tagEditor.changeTagCombinationColorError",
			(userId, id, ct) => _tagEditorService.ChangeTagCombinationColorAsync(id, request.NewColor, userId, ct)
		);
			
		return Task.FromResult(Unit.Default);
	}
}
