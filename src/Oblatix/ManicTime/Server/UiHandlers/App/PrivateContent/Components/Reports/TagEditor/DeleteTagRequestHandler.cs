/*
 * Handles a UI write request to delete a single tag by starting TagEditorService.DeleteTag through
 * TagEditorLongUpdateTaskRunner. It uses update type Group, as the tag color change does, rather
 * than the GroupList used for combinations.
 */
using System.Reactive;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Write)]
public record DeleteTagRequest(int CommonId, int? UserId, int? TeamId) : IRequest<Unit>, ITagEditorUpdateRequest;

public class DeleteTagRequestHandler : IRequestHandler<DeleteTagRequest, Unit>
{
	private readonly TagEditorService _tagEditorService;
	private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

	public DeleteTagRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
	{
		_tagEditorService = tagEditorService;
		_tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
	}
	
	public Task<Unit> Handle(DeleteTagRequest request, CancellationToken cancellationToken)
	{
		// The runner gets the request itself, the DeleteTag and CancelTagDelete names, and the
		// in-progress and error message keys; the callback forwards its arguments unchanged.
		_tagEditorLongUpdateTaskRunner.StartAndForget(
			TagEditorUpdateType.Group,
			request,
			"DeleteTag",
			"CancelTagDelete",
			"tagEditor.tagDeleteInProgress",
			"tagEditor.tagDeleteError",
			(userId, id, ct) => _tagEditorService.DeleteTag(id, userId, ct)
		);
			
		return Task.FromResult(Unit.Default);
	}
}
