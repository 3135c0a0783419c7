namespace Disguise;

/// <summary>
/// Content category of a disguise source.
/// </summary>
internal enum PrefabKind
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order.
    /// </summary>
    Static,
    Creature,
    Item,
    Building,
    Nature,
    Other
}
