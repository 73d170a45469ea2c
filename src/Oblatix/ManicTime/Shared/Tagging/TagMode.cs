namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>Tags with the same name merge into the target's tag, missing ones are created.</summary>
    MergeAndCreateTags
}
