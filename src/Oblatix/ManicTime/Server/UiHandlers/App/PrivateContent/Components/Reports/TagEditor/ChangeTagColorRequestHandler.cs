/*
 * Handles a UI write request to recolor a tag by handing the work to TagEditorLongUpdateTaskRunner
 * and returning without awaiting it. The runner receives the whole request, an update type, two
 * operation names and two message keys. It then calls back into
 * TagEditorService.ChangeTagColorAsync with the user id, id and token that it supplies.
 */
using System.Reactive;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Write)]
public record ChangeTagColorRequest(int CommonId, string NewColor, int? UserId, int? TeamId)
	: IRequest<Unit>, ITagEditorUpdateRequest;

public class ChangeTagColorRequestHandler : IRequestHandler<ChangeTagColorRequest, Unit>
{
	private readonly TagEditorService _tagEditorService;
	private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

	public ChangeTagColorRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
	{
		_tagEditorService = tagEditorService;
		_tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
	}
	
	public Task<Unit> Handle(ChangeTagColorRequest request, CancellationToken cancellationToken)
	{
		// NewColor is taken from the captured request, not from the callback arguments.
		_tagEditorLongUpdateTaskRunner.StartAndForget(
			TagEditorUpdateType.Group,
			request,
			"ChangeTagColor",
			"CancelTagChangeColor",
			"tagEditor.changeTagColorInProgress",
			"tagEditor.changeTagColorError",
			(userId, id, ct) => _tagEditorService.ChangeTagColorAsync(id, request.NewColor, userId, ct)
		);
			
		// The returned task carries no outcome of the color change itself.
		return Task.FromResult(Unit.Default);
	}
}
