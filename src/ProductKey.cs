/// <summary>
/// Holds a product key's kind and its prefix and suffix, which are trimmed on construction; Parse
/// builds one from text and Format renders it back.
/// </summary>
internal record ProductKey(KeyKind KeyType, string? Prefix, string? Suffix)
{
    public static readonly ProductKey Empty = new(KeyKind.OpenSource, null, null);

    /// <summary>
    /// The trimming here also strips whitespace from the parts that Parse passes in.
    /// </summary>
    public string? Prefix { get; } = Prefix?.Trim();

    public string? Suffix { get; } = Suffix?.Trim();

    public static ProductKey Create(string prefix, string suffix)
    {
        return new ProductKey(KeyKind.Licensed, prefix, suffix);
    }

    public string Format()
    {
        if (KeyType == KeyKind.OpenSource)
        {
            return StringTable.Get(34708);
        }

        // A licensed key that is missing either part formats as an empty string.
        if (KeyType == KeyKind.Licensed && !string.IsNullOrEmpty(Prefix) && !string.IsNullOrEmpty(Suffix))
        {
            return Prefix + StringTable.Get(34706) + Suffix;
        }

        return string.Empty;
    }

    public static ProductKey? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value == StringTable.Get(34732))
        {
            return new ProductKey(KeyKind.OpenSource, null, null);
        }

        string[] parts = value.Split(StringTable.Get(34730), StringSplitOptions.None);
        // Only the first two parts are used: with three parts the third is dropped, and with one
        // part the method returns null.
        if (parts.Length < 2)
        {
            return null;
        }

        return new ProductKey(KeyKind.Licensed, parts[0], parts[1]);
    }
}
