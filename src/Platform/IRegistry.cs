/*
 * Registry access limited to two hives: read, write and delete single values, create keys and
 * remove empty ones, and list subkey and value names. Read returns a nullable value, and callers
 * such as ThisPc treat null as no value.
 */
namespace Pulse.Core.Platform;

/// <summary>Value kinds Pulse uses.</summary>
public enum RegKind { String, ExpandString, DWord, QWord, Binary, MultiString }

public enum RegHive { CurrentUser, LocalMachine }

public interface IRegistry
{
    RegValue? Read(RegHive hive, string key, string name);

    void Write(RegHive hive, string key, string name, RegValue value);

    /// <summary>Missing key or value is not an error.</summary>
    void Delete(RegHive hive, string key, string name);

    bool KeyExists(RegHive hive, string key);

    void CreateKey(RegHive hive, string key);

    /// <summary>Removes the key only if it has no subkeys and no values, never its parents.</summary>
    void DeleteKeyIfEmpty(RegHive hive, string key);

    IReadOnlyList<string> GetSubKeyNames(RegHive hive, string key);

    IReadOnlyList<string> GetValueNames(RegHive hive, string key);
}
