/*
 * Three ordered levels, Low, Medium and High, with the values 0, 1 and 2.
 */
namespace Pulse.Core.Engine;

public enum Impact
{
    Low,

    Medium,

    High,
}
