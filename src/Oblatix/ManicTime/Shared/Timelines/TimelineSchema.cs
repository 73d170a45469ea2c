/*
 * Wraps a schema type; as a record, it compares by value.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineSchema(TimelineSchemaType Type);
