// Pulse.Core as the program uses it: every tweak's state, the Safe preset applied, then all of it
// reverted. On Windows it works on this PC; elsewhere on the Windows stand-in from stubs/, which
// keeps what was done to it in pc.json beside the journal, so the next run starts from there.
using Pulse.Core.Accounts;
using Pulse.Core.Engine;
using Pulse.Core.Platform;
using Pulse.Stubs.Windows;

var folder = Path.Combine(Path.GetTempPath(), "pulse-example");
Directory.CreateDirectory(folder);
var device = new DeviceProfile(DeviceScope.Desktop, WindowsBuild: 22631, GpuCount: 1, ParksOnPurpose: false);
var system = OperatingSystem.IsWindows()
    ? SystemContext.ForWindows(device)
    : new StandInWindows(StandInWindows.MachineFile, Path.Combine(folder, "pc.json")).Context(device);
var engine = new OptimizationEngine(system, ChangeJournal.Load(Path.Combine(folder, "journal.json")), TweakCatalog.CreateDefault());
Console.WriteLine($"Journal and state in {folder}");

void Show(string heading)
{
    Console.WriteLine(heading);
    foreach (var status in engine.GetStatuses())
        Console.WriteLine($"  {status.Tweak.Id,-18} {status.State,-14} {status.Note}");
}

void Results(string heading, BatchResult batch)
{
    Console.WriteLine($"{heading}: {batch.Changed} changed, {batch.Failed} failed");
    foreach (var result in batch.Results)
        Console.WriteLine($"  {result.Id,-36} {(result.Success ? "ok" : "failed")}: {result.Message}");
}

Show("Tweaks on this PC:");
var safe = Presets.Create(engine.Catalog).Single(p => p.Id == "safe");
var applied = engine.Apply(safe.TweakIds, AccountSession.Offline(), createRestorePoint: true);
Console.WriteLine($"Restore point: {applied.RestorePoint?.Message ?? "none needed"}");
Results($"Applied the {safe.Name} preset", applied);
Show("Now:");
Results("Reverted everything", engine.RevertAll());
Show("After the revert:");
