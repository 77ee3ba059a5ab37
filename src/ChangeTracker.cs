/*
 * Keeps a subscription on every object reachable from a root, through readable class-typed
 * properties and through the elements of enumerables, and raises Changed with the sender whenever
 * one of them reports a property or collection change. The children map records which objects each
 * attached object held when it was last examined. Attach and Detach walk that map recursively.
 * Reconcile recomputes one object's children after a change and diffs them against the recorded
 * set. Objects are keyed by reference, so two equal but distinct instances are tracked separately,
 * and Dispose detaches from the root down.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Pulse.Core;

/// <summary>Watches an object graph and raises a change whenever any reachable property changes.</summary>
public sealed class ChangeTracker : IDisposable
{
    /// <summary>
    /// The cache is per type and shared by every tracker, so access is locked; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<Type, System.Reflection.PropertyInfo[]> Properties = [];

    private readonly object root;
    /// <summary>
    /// Maps each attached object to the children it held when last examined; having a key here
    /// means its handlers are subscribed.
    /// </summary>
    private readonly Dictionary<object, HashSet<object>> children = new(ReferenceEqualityComparer.Instance);

    public ChangeTracker(object root)
    {
        this.root = root;
        Attach(root);
    }

    public event Action<object>? Changed;

    private static System.Reflection.PropertyInfo[] GetProperties(Type type)
    {
        lock (Properties)
        {
            // Properties marked JsonIgnore are left out, so changes to them cause neither a
            // reconcile nor a Changed event.
            if (!Properties.TryGetValue(type, out var existing))
                Properties[type] = existing =
                [
                    .. type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<JsonIgnoreAttribute>() is null),
                ];
            return existing;
        }
    }

    private HashSet<object> GetChildren(object value)
    {
        // A collection's children are its non-null elements, and its own properties are not
        // examined; strings are excluded because they are enumerable too.
        if (value is System.Collections.IEnumerable items and not string)
            return new HashSet<object>(items.Cast<object>().Where(v => v is not null), ReferenceEqualityComparer.Instance);

        // Only reference-type properties can own nested change notifications.
        return new HashSet<object>(GetProperties(value.GetType())
            .Where(p => p.PropertyType.IsClass && p.PropertyType != typeof(string))
            .Select(p => p.GetValue(value))
            .OfType<object>(), ReferenceEqualityComparer.Instance);
    }

    private void Attach(object value)
    {
        // Returning early for an object that is already attached ends cycles and keeps a shared
        // child from being subscribed twice.
        if (children.ContainsKey(value)) return;
        children[value] = GetChildren(value);

        if (value is INotifyPropertyChanged observable)
            observable.PropertyChanged += PropertyChanged;
        if (value is INotifyCollectionChanged collection)
            collection.CollectionChanged += CollectionChanged;
        foreach (var child in children[value])
            Attach(child);
    }

    private void Detach(object value)
    {
        // Removing the entry before recursing lets a cycle end on its second visit.
        if (!children.Remove(value, out var owned)) return;
        if (value is INotifyPropertyChanged observable)
            observable.PropertyChanged -= PropertyChanged;
        if (value is INotifyCollectionChanged collection)
            collection.CollectionChanged -= CollectionChanged;
        foreach (var child in owned)
            Detach(child);
    }

    private void Reconcile(object value)
    {
        // Dropped children are detached only if no other tracked parent still lists them.
        // Attaching a child that is already tracked does nothing, and the recorded set is replaced
        // last.
        var desired = GetChildren(value);
        foreach (var child in children[value])
            if (!desired.Contains(child) && !HeldElsewhere(value, child))
                Detach(child);
        foreach (var child in desired)
            Attach(child);
        children[value] = desired;
    }

    // A child that another tracked parent still holds stays attached when one parent lets it go.
    private bool HeldElsewhere(object parent, object child) =>
        children.Any(p => p.Key != parent && p.Value.Contains(child));

    private void PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is null) return;
        // A name that matches no tracked property, such as an empty name or a JsonIgnore property,
        // is dropped without raising Changed.
        var property = GetProperties(sender.GetType()).FirstOrDefault(p => p.Name == args.PropertyName);
        if (property is null) return;
        // Only class-typed properties can swap child objects, so changes to value-typed and string
        // properties skip the reconcile.
        if (property.PropertyType.IsClass && property.PropertyType != typeof(string))
            Reconcile(sender);
        Changed?.Invoke(sender);
    }

    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (sender is null) return;
        // Reset carries no item lists, so the whole child set is recomputed; MacroSteps.Replace
        // raises this.
        if (args.Action == NotifyCollectionChangedAction.Reset)
        {
            Reconcile(sender);
        }
        else
        {
            // For Move or Replace the same item can be in both lists, so it is detached and then
            // attached again.
            if (args.OldItems is not null)
                foreach (var item in args.OldItems.OfType<object>())
                {
                    children[sender].Remove(item);
                    if (!HeldElsewhere(sender, item))
                        Detach(item);
                }
            if (args.NewItems is not null)
                foreach (var item in args.NewItems.OfType<object>())
                {
                    children[sender].Add(item);
                    Attach(item);
                }
        }
        Changed?.Invoke(sender);
    }

    /// <summary>Re-attaches every nested object after a structural change.</summary>
    public void Rebuild()
    {
        // Detaching first clears every recorded entry reachable from the root, so Attach rebuilds
        // the graph from the current property values.
        Detach(root);
        Attach(root);
    }

    public void Dispose() => Detach(root);
}
