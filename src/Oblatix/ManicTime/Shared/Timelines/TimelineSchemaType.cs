/*
 * Schema type named by a string; equal names give equal types.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineSchemaType(string Name);
