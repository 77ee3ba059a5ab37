/*
 * Tests ChangeJournal: change sets saved to a JSON file and reloaded, a corrupt file set aside,
 * and ownership of sets by the account that made them.
 */
using Pulse.Core.Engine;
using static Pulse.Core.Tests.Pc;

namespace Pulse.Core.Tests;

public class JournalTests
{
    [Fact]
    public void The_journal_is_kept_on_disk_across_runs()
    {
        var path = Path.Combine(Folder(), "journal.json");
        // The journal is written to disk as the engine applies the two tweaks.
        NewEngine(journal: ChangeJournal.Load(path)).Apply(["gpu.capture", "sys.telemetry"], Offline, false);

        var again = ChangeJournal.Load(path);
        var capture = again.ActiveFor(ChangeKinds.Tweak, "gpu.capture")!;
        // gpu.capture left two registry undo steps and sys.telemetry a service undo, with their
        // types kept through reload.
        Assert.Equal([typeof(RegistryUndo), typeof(RegistryUndo)], capture.Steps.Select(s => s.GetType()));
        Assert.IsType<ServiceUndo>(again.ActiveFor(ChangeKinds.Tweak, "sys.telemetry")!.Steps[0]);

        // Marking reverted saves at once, so a fresh load no longer sees the set as active.
        again.MarkReverted(capture.Id);
        Assert.Null(ChangeJournal.Load(path).ActiveFor(ChangeKinds.Tweak, "gpu.capture"));
    }

    [Fact]
    public void An_unreadable_journal_is_kept_aside_and_the_journal_opens_empty()
    {
        var folder = Folder();
        var path = Path.Combine(folder, "journal.json");
        File.WriteAllText(path, "[{ not json");

        Assert.Empty(ChangeJournal.Load(path).All);
        // The unreadable file keeps its bytes under a suffixed name, and the journal starts empty.
        Assert.Equal("[{ not json", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "journal.json.unreadable-*"))));
    }

    [Fact]
    public void Changes_to_an_account_s_own_hive_belong_to_it_and_another_account_cannot_revert_them()
    {
        var journal = ChangeJournal.InMemory();
        var engine = NewEngine(journal: journal);
        engine.Apply(["gpu.capture"], Offline, false);
        var capture = journal.All.Single();

        // A set with no user belongs to nobody until Claim gives it to the current user.
        journal.User = "anna";
        Assert.True(journal.IsNobodys(capture));
        journal.Claim("anna");
        Assert.Equal("anna", capture.User);
        engine.Apply(["bg.storeapps"], Offline, false);
        // bg.storeapps writes only to the machine hive, so its set gets no user.
        Assert.Null(journal.ActiveFor(ChangeKinds.Tweak, "bg.storeapps")!.User);

        journal.User = "ben";
        // Under another user the set is hidden and its revert refused, leaving it active.
        Assert.Null(journal.ActiveFor(ChangeKinds.Tweak, "gpu.capture"));
        Assert.StartsWith("It was made in another account", engine.RevertChangeSet(capture.Id).Message);
        Assert.True(capture.IsActive);
    }
}
