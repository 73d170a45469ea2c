/*
 * Converts legacy entity text data between an XML string and key/value pairs. On read, the root's
 * child elements become camel-cased pairs. On write, the activity and group entry points share
 * GetTextData, which Pascal-cases the keys into child elements under a root named from the schema
 * prefix and entity type. It returns null when there is nothing to write or the schema is not
 * mapped.
 */
using System.Collections;
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Only these four schemas get text data; GetTextData returns null for any other schema name.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName =
        new(){
            { ChangeLogSchemas.Application.Type.Name, "Application" },
            { ChangeLogSchemas.Document.Type.Name, "Document" },
            { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
            { ChangeLogSchemas.Tag.Type.Name, "Tag" },
        };

    /// <summary>
    /// This is an iterator, so parsing runs on the first enumeration; malformed XML throws there,
    /// not at the call.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(
        string? textData)
    {
        // Fix buggy data before DecodingExceptionsHandler deployment.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
            textData = textData.Substring(1);

        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
            yield break;

        foreach (var element in root.Elements())
        {
            // Only self-closing elements such as <Notes/> are skipped; <Notes></Notes> is not
            // IsEmpty and yields an empty string.
            if (element.IsEmpty)
                continue;

            switch (element.Name.LocalName)
            {
                // Ignoring legacy activity property.
                case "IsOvernightActivity":
                    continue;

                // Converting to int for V2 API compatibility.
                case "RelatedActivityId" when int.TryParse(element.Value, out var id):
                    yield return new(element.Name.LocalName.ToCamelCase(), id);
                    break;

                default:
                    yield return new(element.Name.LocalName.ToCamelCase(), element.Value);
                    break;
            }
        }
    }

    public static string? GetTextDataFromActivity(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        // Activities can add a related activity id and notes to the other properties; groups pass
        // only the other properties.
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(
        string schemaName,
        string entityTypeName,
        ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(
        string schemaName,
        string entityTypeName,
        int? activityRelatedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        // The check other?.Any() != true treats a null other and an empty one alike.
        if ((other?.Any() != true) && activityRelatedActivityId == null && activityNotes == null)
            return null;

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            // Configuration text data is used in many places.
            // So, skipping to avoid the noise in warnings.log.
            return null;
        }

        IEnumerable<KeyValuePair<string, object?>>? values = other;
        values ??= Enumerable.Empty<KeyValuePair<string, object?>>();

        // Appended pairs come after the other properties, so their elements come last in the
        // output.
        if (activityRelatedActivityId != null)
            values = values.Append(new("RelatedActivityId", activityRelatedActivityId.Value));

        if (activityNotes != null)
            values = values.Append(new("Notes", activityNotes));

        // Pascal-casing reverses the camel-casing applied on read.
        var elements = values
            .Select(r => new XElement(r.Key.ToPascalCase(), r.Value))
            .ToArray();
        if (!elements.Any())
            return null;

        var rootName = GetTextDataRootName(schemaName, entityTypeName);
        return new XElement(rootName, (object[])elements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        // GetTextData already returns null for unmapped schemas, so this throw is reached only by
        // a call that skips that check.
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName) ??
                     throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        // For example, prefix "Application" with entity type "Activity" gives
        // ApplicationActivityTextData.
        return prefix + entityTypeName + "TextData";
    }
}
