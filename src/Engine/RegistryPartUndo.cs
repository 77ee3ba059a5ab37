/*
 * Reverts one part of a shared string registry value by reading the live value first. If the value
 * is untouched, RegistryUndo restores the whole value. If it has changed since the write,
 * Part.Write resets only this part.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>One part of a multipart registry value (a single checkbox). Reads the current live
/// value; if it is still exactly what was written, restores the whole previous value, otherwise
/// replaces just this part and leaves every other part already in place untouched, which is what
/// keeps two toggles sharing one value from silently undoing each other.</summary>
public sealed record RegistryPartUndo(RegHive Hive, string Key, string Name, RegPart Part, string PreviousPart, RegValue? Previous, RegValue Written) : UndoStep
{
    public RegHive Hive { get; init; } = Hive;

    public string Key { get; init; } = Key;

    public string Name { get; init; } = Name;

    public RegPart Part { get; init; } = Part;

    public string PreviousPart { get; init; } = PreviousPart;

    public RegValue? Previous { get; init; } = Previous;

    public RegValue Written { get; init; } = Written;

    public override void Undo(SystemContext sys)
    {
        // One value can carry several parts. Reverting one part must not clobber another
        // part's own revert against the same registry value.
        RegValue? current = sys.Registry.Read(Hive, Key, Name);

        if (current == Written)
        {
            // Short path: nothing else touched it since we wrote it — a plain value
            // restore (or a delete, if the key/value never existed before).
            new RegistryUndo(Hive, Key, Name, Previous).Undo(sys);
            return;
        }

        // Something changed the value between our write and now, and that's only safe to
        // work around when our own part still lives in it as text (string/expandstring,
        // the multipart case). A binary value we can't decode into parts is left alone.
        RegKind? kind = current?.Kind;

        // A null kind means the value is gone. That case still passes, so a missing value can be
        // rebuilt from this part alone unless the part is Bits.
        if (kind is not (RegKind.String or RegKind.ExpandString or null))
        {
            return;
        }

        // A Bits part in a value that no longer exists has nothing to revert.
        if (current is null && Part.Kind == PartKind.Bits)
        {
            return;
        }

        // Part.Write receives null data when the value is absent, with PreviousPart as this part's
        // earlier text.
        string reverted = Part.Write(current?.Data, PreviousPart);

        // An empty rebuilt text deletes the value instead of writing it.
        if (reverted.Length == 0)
        {
            sys.Registry.Delete(Hive, Key, Name);
        }
        else if (reverted != current?.Data)
        {
            // The stored kind is kept, and a missing value is recreated as String.
            sys.Registry.Write(Hive, Key, Name, new RegValue(current?.Kind ?? RegKind.String, reverted));
        }
    }
}
