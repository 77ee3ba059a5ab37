/*
 * The eight categories a tweak can belong to, numbered from zero in declaration order.
 */
namespace Pulse.Core.Engine;

/// <summary>Tweak categories.</summary>
public enum Category
{
    Power,
    Processor,
    Graphics,
    Input,
    Background,
    System,
    Storage,
    Network,
}
