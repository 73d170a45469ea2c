namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public enum TagEditorUpdateType
{
    /// <summary>A tag.</summary>
    Group,

    /// <summary>A tag combination.</summary>
    GroupList
}
