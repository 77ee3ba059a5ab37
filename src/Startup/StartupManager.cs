/*
 * Lists what starts with Windows from the five StartupSource places, and switches an entry off or
 * on the way Windows' own settings do: a binary value named like the entry under
 * Explorer\StartupApproved, whose first byte is even for on and odd for off, followed by the time
 * it was switched off. No value means on. The registry comes through IRegistry; the two Startup
 * folders default to Windows' own.
 */
using Pulse.Core.Engine;
using Pulse.Core.Platform;

namespace Pulse.Core.Startup;

/// <summary>One app that starts with Windows. <see cref="Id"/> names it across runs.</summary>
public sealed record StartupEntry(string Id, string Name, bool Enabled, StartupSource Source);

public sealed class StartupManager(IRegistry registry, string? userFolder = null, string? commonFolder = null)
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private readonly string _userFolder = userFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    private readonly string _commonFolder = commonFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

    public IReadOnlyList<StartupEntry> List()
    {
        var names = new (StartupSource Source, IEnumerable<string> Names)[]
        {
            (StartupSource.UserRun, registry.GetValueNames(RegHive.CurrentUser, Run)),
            (StartupSource.MachineRun, registry.GetValueNames(RegHive.LocalMachine, Run)),
            (StartupSource.MachineRun32, registry.GetValueNames(RegHive.LocalMachine, Run32)),
            (StartupSource.UserFolder, Files(_userFolder)),
            (StartupSource.CommonFolder, Files(_commonFolder)),
        };
        return names.SelectMany(place => place.Names.Where(name => name.Length > 0).Select(name =>
            new StartupEntry($"{place.Source}|{name}", name, IsOn(place.Source, name), place.Source))).ToList();
    }

    /// <summary>Switches an entry off or on through the recorder, so the change is journaled.</summary>
    public void SetEnabled(StartupEntry entry, bool enabled, ChangeRecorder rec)
    {
        var (hive, key) = Where(entry.Source);
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.TryWriteBytes(value.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        rec.SetRegistry(hive, key, entry.Name, RegValue.Binary(value));
    }

    private bool IsOn(StartupSource source, string name)
    {
        var (hive, key) = Where(source);
        return registry.Read(hive, key, name) is not { Kind: RegKind.Binary } value
               || value.AsBinary() is not [var first, ..] || first % 2 == 0;
    }

    private static (RegHive Hive, string Key) Where(StartupSource source) => source switch
    {
        StartupSource.UserRun => (RegHive.CurrentUser, Approved + "Run"),
        StartupSource.MachineRun => (RegHive.LocalMachine, Approved + "Run"),
        StartupSource.MachineRun32 => (RegHive.LocalMachine, Approved + "Run32"),
        StartupSource.UserFolder => (RegHive.CurrentUser, Approved + "StartupFolder"),
        _ => (RegHive.LocalMachine, Approved + "StartupFolder"),
    };

    /// <summary>The files in a Startup folder, leaving out hidden ones such as desktop.ini.</summary>
    private static IEnumerable<string> Files(string folder)
        => Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles().Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden)).Select(f => f.Name)
            : [];
}
