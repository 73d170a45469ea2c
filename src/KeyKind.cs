/// <summary>The kind of a licence key: the trial (no key) or a licence bought under a name.</summary>
internal enum KeyKind
{
    OpenSource,
    Licensed
}
