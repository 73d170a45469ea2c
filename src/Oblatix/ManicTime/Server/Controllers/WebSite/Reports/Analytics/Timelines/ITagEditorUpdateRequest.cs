namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A tag editor change: of the tag or combination <see cref="CommonId"/>, for one user, a team's members or all users.</summary>
public interface ITagEditorUpdateRequest
{
    int CommonId { get; }

    int? UserId { get; }

    int? TeamId { get; }
}
