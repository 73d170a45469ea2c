/*
 * Returns the tag editor's tag list for the selection given by an optional user id and team id,
 * together with the current state of TagEditorLongUpdateTaskRunner. Selected user ids are resolved
 * first and then used to load the tags, so the two service calls must run in that order.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Dtos.Reports;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Ui.Dtos;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Write)]
public record GetTagEditorTagsRequest(int? UserId, int? TeamId) : IRequest<GetTagEditorTagsResponse>;

public record GetTagEditorTagsResponse(List<TagEditorTagDto> Tags, TagEditorDashboardStateDto State);

public class GetTagEditorTagsRequestHandler : IRequestHandler<GetTagEditorTagsRequest, GetTagEditorTagsResponse>
{
	private readonly TagEditorService _tagEditorService;
	private readonly TagEditorLongUpdateTaskRunner _tagEditorLongUpdateTaskRunner;

	public GetTagEditorTagsRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner)
	{
		_tagEditorService = tagEditorService;
		_tagEditorLongUpdateTaskRunner = tagEditorLongUpdateTaskRunner;
	}

	public async Task<GetTagEditorTagsResponse> Handle(GetTagEditorTagsRequest request, CancellationToken cancellationToken)
	{
		var userIds = await _tagEditorService.GetSelectedUserIdsAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(false);
		var tags = await _tagEditorService.GetTagsAsync(userIds, cancellationToken).ConfigureAwait(false);
		// GetState is read after both awaits, so the loaded tags are paired with the runner's
		// state at the moment the response is built.
		return new GetTagEditorTagsResponse(tags, _tagEditorLongUpdateTaskRunner.GetState());
	}
}
