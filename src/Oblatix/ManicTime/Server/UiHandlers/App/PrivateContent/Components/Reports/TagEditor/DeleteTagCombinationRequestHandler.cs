/*
 * Handles a UI write request to delete a tag combination by starting the deletion through
 * TagEditorLongUpdateTaskRunner and returning a completed Unit task. The request carries nothing
 * beyond CommonId, UserId and TeamId. The callback therefore passes only the runner-supplied user
 * id, id and token to TagEditorService.DeleteTagCombination.
 */
using System.Reactive;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Write)]
public record DeleteTagCombinationRequest(int CommonId, int? UserId, int? TeamId) : IRequest<Unit>, ITagEditorUpdateRequest;

public class DeleteTagCombinationRequestHandler : IRequestHandler<DeleteTagCombinationRequest, Unit>
{
	private readonly TagEditorService _tagEditorService;
	private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

	public DeleteTagCombinationRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
	{
		_tagEditorService = tagEditorService;
		_tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
	}
	
	public Task<Unit> Handle(DeleteTagCombinationRequest request, CancellationToken cancellationToken)
	{
		_tagEditorLongUpdateTaskRunner.StartAndForget(
			TagEditorUpdateType.GroupList,
			request,
			"DeleteTagCombination",
			"CancelTagCombinationDelete",
			"tagEditor.tagCombinationDeleteInProgress",
			"tagEditor.tagCombinationDeleteError",
			(userId, id, ct) => _tagEditorService.DeleteTagCombination(id, userId, ct)
		);
			
		// Handle's own cancellationToken is not passed on; the deletion callback uses the token
		// given by the runner.
		return Task.FromResult(Unit.Default);
	}
}
