/*
 * Three part kinds, Entry, Word and Bits, numbered 0 to 2 in declaration order.
 */
namespace Pulse.Core.Engine;

public enum PartKind
{
    Entry,
    Word,
    Bits,
}
