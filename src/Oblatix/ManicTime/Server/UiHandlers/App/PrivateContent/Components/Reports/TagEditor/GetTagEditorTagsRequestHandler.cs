using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Dtos.Reports;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Ui.Dtos;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Write)]
public record GetTagEditorTagsRequest(int? UserId, int? TeamId) : IRequest<GetTagEditorTagsResponse>;

public record GetTagEditorTagsResponse(List<TagEditorTagDto> Tags, TagEditorDashboardStateDto State);
