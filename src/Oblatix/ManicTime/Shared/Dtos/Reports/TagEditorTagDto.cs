using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

namespace Oblatix.ManicTime.Shared.Dtos.Reports;

/// <summary>A tag (one name) or tag combination (its tag names) as the tag editor lists it across users.</summary>
public record TagEditorTagDto(int CommonId, TagEditorUpdateType Type, string[] Names, string? Color);
