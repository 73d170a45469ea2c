/// <summary>Texts of the licence helpers' trace messages.</summary>
internal static class LicenseMessages
{
    /// <summary>{0} = the exception's message, {1} = the file name.</summary>
    public static string FallbackMessage { get; } = "Could not delete the file {1}: {0}";

    public static string EmptyLabel { get; } = string.Empty;
}
