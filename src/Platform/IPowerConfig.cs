/*
 * Power-plan access. Schemes can be listed, activated, copied under a new guid and name, and
 * deleted. Settings are read by scheme, subgroup and setting guid but written only as AC values.
 * Hibernation can be queried, with null where unsupported, and switched.
 */
using System.Runtime.InteropServices;

namespace Pulse.Core.Platform;

public interface IPowerConfig
{
    IReadOnlyList<PowerScheme> ListSchemes();

    Guid GetActiveScheme();

    void SetActiveScheme(Guid id);

    void DuplicateScheme(Guid source, Guid destination, string name);

    void DeleteScheme(Guid id);

    PowerValue? GetValue(Guid scheme, Guid subgroup, Guid setting);

    void SetAcValue(Guid scheme, Guid subgroup, Guid setting, uint value);

    /// <summary>Whether hibernation is switched on, null on a machine with no hibernation support.</summary>
    bool? GetHibernateEnabled();

    void SetHibernate(bool enabled);
}
