namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>A change that made an entity: legacy resource ids are mapped to the entity id through it.</summary>
public record Change(int EntityId);
