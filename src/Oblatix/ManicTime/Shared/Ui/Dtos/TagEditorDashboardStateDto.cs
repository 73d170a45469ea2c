namespace Oblatix.ManicTime.Shared.Ui.Dtos;

/// <summary>The tag editor's background changes: UI text keys of those running and of those that failed.</summary>
public record TagEditorDashboardStateDto(string[] InProgressMessageKeys, string[] ErrorMessageKeys);
