using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pulse.Core.Tests;

public class ProtocolTests
{
    [Fact]
    public void A_peer_report_is_sanitized_on_the_way_out_and_in()
    {
        var report = new Report
        {
            Name = new string('n', 100), Cpu = 7, Temp = double.NaN, Update = "Installing", Platform = "windows",
            CpuHistory = [.. Enumerable.Range(0, 500).Select(i => i / 1000.0)],
            Containers = [new("c", "one", "img", 1, 1, 1), new("c", "two", "img", 1, 1, 1)],
        };

        var decoded = ProtocolJson.DecodeReport(ProtocolJson.Encode(report))!;

        Assert.Equal((64, 1.0, 0.0, null, true), (decoded.Name.Length, decoded.Cpu, decoded.Temp, decoded.Update, decoded.IsWindows));
        Assert.Equal((400, 0.1), (decoded.CpuHistory.Length, decoded.CpuHistory[0]));
        Assert.Equal("one", Assert.Single(decoded.Containers!).Name);
        Assert.Null(ProtocolJson.DecodeReport("{ not json"u8));
        Assert.Equal(new UpdateReply("installing"), ProtocolJson.DecodeUpdateReply(ProtocolJson.Encode(new UpdateReply("installing"))));
        Assert.Null(ProtocolJson.DecodeUpdateReply(ProtocolJson.Encode(new UpdateReply(""))));

        var holes = ProtocolJson.DecodeReport("""{"fans":[null],"processes":[null],"containers":[null]}"""u8)!;
        Assert.Equal((0, 0, 0), (holes.Fans.Length, holes.Processes!.Length, holes.Containers!.Length));
    }

    [Fact]
    public void Changes_anywhere_in_the_graph_are_seen_until_a_part_leaves_it()
    {
        var child = new Node();
        var root = new Node { Child = child };
        using var tracker = new ChangeTracker(root);
        var seen = new List<object>();
        tracker.Changed += seen.Add;

        child.Name = "a";
        root.Child = new Node();
        child.Name = "b";
        root.Items.Add(new Node());
        root.Items[0].Name = "c";
        root.Items.Add(null!);

        Assert.Single(seen, x => x == child);
        Assert.Equal([child, root, root.Items, root.Items[0]], seen.Distinct());
        Assert.Same(root.Items, seen[^1]);
    }

    private sealed class Node : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<Node> Items { get; } = [];

        public string Name { get => field; set => Set(ref field, value); } = "";

        public Node? Child { get => field; set => Set(ref field, value); }

        private void Set<T>(ref T slot, T value, [CallerMemberName] string name = "")
        {
            slot = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
