/*
 * Undoes a key creation through DeleteKeyIfEmpty, so a key that has since gained contents stays in
 * place.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>Reverses creating a registry key — only deletes it if it is empty.</summary>
public sealed record CreatedKeyUndo(RegHive Hive, string Key) : UndoStep
{
    public RegHive Hive { get; init; } = Hive;

    public string Key { get; init; } = Key;

    public override void Undo(SystemContext sys)
    {
        sys.Registry.DeleteKeyIfEmpty(Hive, Key);
    }
}
