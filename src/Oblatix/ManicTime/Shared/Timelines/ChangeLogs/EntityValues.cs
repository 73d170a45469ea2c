namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>The field values of a timeline entity, by field name.</summary>
public sealed record EntityValues(IReadOnlyDictionary<string, object> Values)
{
    /// <summary>The values without the null ones; of a name given twice, the last non-null value wins.</summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var result = new Dictionary<string, object>();
        foreach (var (name, value) in values)
        {
            if (value != null)
                result[name] = value;
        }
        return new EntityValues(result);
    }
}
