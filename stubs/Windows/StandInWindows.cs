/*
 * A STAND-IN FOR WINDOWS, not Windows: this machine has no registry, services, power plans,
 * displays or restore points, so one plain in-memory PC answers for all five Platform interfaces.
 * It starts from a machine file (machine.json beside it) and, given a state file, saves itself
 * there after every change and starts from it next time, as a real PC keeps what was done to it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Pulse.Core.Platform;

namespace Pulse.Stubs.Windows;

public sealed class StandInWindows : IRegistry, IServiceControl, IPowerConfig, IDisplayConfig, IRestorePoints
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Machine _pc;
    private readonly string? _stateFile;

    /// <summary>The machine file that ships beside the stand-in.</summary>
    public static string MachineFile => Path.Combine(AppContext.BaseDirectory, "machine.json");

    public StandInWindows(string machineFile, string? stateFile = null)
    {
        _stateFile = stateFile;
        var from = stateFile is not null && File.Exists(stateFile) ? stateFile : machineFile;
        _pc = JsonSerializer.Deserialize<Machine>(File.ReadAllText(from), Json)!;
        // Registry names ignore case, and a key's parents exist with it.
        foreach (var hive in _pc.Registry.Keys.ToList())
        {
            _pc.Registry[hive] = new(_pc.Registry[hive].Select(k => KeyValuePair.Create(k.Key,
                new Dictionary<string, RegValue>(k.Value, StringComparer.OrdinalIgnoreCase))), StringComparer.OrdinalIgnoreCase);
            foreach (var key in _pc.Registry[hive].Keys.ToList()) AddKey(hive, key);
        }
        _pc.Services = new(_pc.Services, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A SystemContext on this stand-in for the given device.</summary>
    public SystemContext Context(DeviceProfile device) => new()
    {
        Registry = this, Services = this, Power = this, Display = this, RestorePoints = this, Device = device,
    };

    private void Save()
    {
        if (_stateFile is not null) File.WriteAllText(_stateFile, JsonSerializer.Serialize(_pc, Json));
    }

    // ---------------------------------------------------------------- registry

    private Dictionary<string, Dictionary<string, RegValue>> Keys(RegHive hive)
    {
        if (!_pc.Registry.TryGetValue(hive, out var keys))
            _pc.Registry[hive] = keys = new(StringComparer.OrdinalIgnoreCase);
        return keys;
    }

    private void AddKey(RegHive hive, string key)
    {
        for (var end = key.IndexOf('\\'); ; end = key.IndexOf('\\', end + 1))
        {
            Keys(hive).TryAdd(end < 0 ? key : key[..end], new(StringComparer.OrdinalIgnoreCase));
            if (end < 0) return;
        }
    }

    public RegValue? Read(RegHive hive, string key, string name)
        => Keys(hive).TryGetValue(key, out var values) ? values.GetValueOrDefault(name) : null;

    public void Write(RegHive hive, string key, string name, RegValue value)
    {
        AddKey(hive, key);
        Keys(hive)[key][name] = value;
        Save();
    }

    public void Delete(RegHive hive, string key, string name)
    {
        if (Keys(hive).TryGetValue(key, out var values) && values.Remove(name)) Save();
    }

    public bool KeyExists(RegHive hive, string key) => Keys(hive).ContainsKey(key);

    public void CreateKey(RegHive hive, string key)
    {
        AddKey(hive, key);
        Save();
    }

    public void DeleteKeyIfEmpty(RegHive hive, string key)
    {
        if (!Keys(hive).TryGetValue(key, out var values) || values.Count > 0 || GetSubKeyNames(hive, key).Count > 0) return;
        Keys(hive).Remove(key);
        Save();
    }

    public IReadOnlyList<string> GetSubKeyNames(RegHive hive, string key)
        => Keys(hive).Keys.Where(k => k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)
                                      && k.IndexOf('\\', key.Length + 1) < 0)
            .Select(k => k[(key.Length + 1)..]).ToList();

    public IReadOnlyList<string> GetValueNames(RegHive hive, string key)
        => Keys(hive).TryGetValue(key, out var values) ? values.Keys.ToList() : [];

    // ---------------------------------------------------------------- services

    public ServiceStart? GetStartMode(string service) => _pc.Services.GetValueOrDefault(service)?.Start;

    public void SetStartMode(string service, ServiceStart mode)
    {
        Installed(service).Start = mode;
        Save();
    }

    public void TryStop(string service)
    {
        if (_pc.Services.GetValueOrDefault(service) is not { Running: true } found) return;
        found.Running = false;
        Save();
    }

    public void TryStart(string service)
    {
        if (_pc.Services.GetValueOrDefault(service) is not { Running: false, Start: not ServiceStart.Disabled } found) return;
        found.Running = true;
        Save();
    }

    private Service Installed(string service)
        => _pc.Services.GetValueOrDefault(service) ?? throw new InvalidOperationException($"Service {service} is not installed.");

    // ---------------------------------------------------------------- power

    public IReadOnlyList<PowerScheme> ListSchemes() => _pc.Schemes.Select(s => new PowerScheme(s.Id, s.Name)).ToList();

    public Guid GetActiveScheme() => _pc.ActiveScheme;

    public void SetActiveScheme(Guid id)
    {
        _pc.ActiveScheme = Scheme(id).Id;
        Save();
    }

    public void DuplicateScheme(Guid source, Guid destination, string name)
    {
        _pc.Schemes.Add(new PowerPlan { Id = destination, Name = name, Values = new(Scheme(source).Values) });
        Save();
    }

    public void DeleteScheme(Guid id)
    {
        if (id == _pc.ActiveScheme) throw new InvalidOperationException("The active power plan cannot be deleted.");
        _pc.Schemes.Remove(Scheme(id));
        Save();
    }

    public PowerValue? GetValue(Guid scheme, Guid subgroup, Guid setting)
        => _pc.Schemes.FirstOrDefault(s => s.Id == scheme)?.Values.GetValueOrDefault($"{subgroup}/{setting}");

    public void SetAcValue(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        var values = Scheme(scheme).Values;
        var current = values.GetValueOrDefault($"{subgroup}/{setting}")
                      ?? throw new InvalidOperationException($"Power setting {setting} does not exist.");
        values[$"{subgroup}/{setting}"] = current with { Ac = value };
        Save();
    }

    public bool? GetHibernateEnabled() => _pc.Hibernate;

    public void SetHibernate(bool enabled)
    {
        if (_pc.Hibernate is null) throw new InvalidOperationException("This PC has no hibernation.");
        _pc.Hibernate = enabled;
        Save();
    }

    private PowerPlan Scheme(Guid id)
        => _pc.Schemes.FirstOrDefault(s => s.Id == id) ?? throw new InvalidOperationException($"Power plan {id} does not exist.");

    // ---------------------------------------------------------------- displays

    public IReadOnlyList<DisplayInfo> GetDisplays() => _pc.Displays.Select(d => new DisplayInfo(d.DeviceName,
        d.FriendlyName, d.AdapterName, d.Width, d.Height, d.CurrentHz, d.Rates.Max(), d.IsPrimary)).ToList();

    public void SetRefreshRate(string deviceName, int hz)
    {
        var display = _pc.Displays.FirstOrDefault(d => d.DeviceName == deviceName)
                      ?? throw new InvalidOperationException($"Display {deviceName} is not connected.");
        if (!display.Rates.Contains(hz)) throw new InvalidOperationException($"{display.FriendlyName} cannot show {hz} Hz.");
        display.CurrentHz = hz;
        Save();
    }

    // ---------------------------------------------------------------- restore points

    public RestorePointResult Create(string description)
    {
        _pc.RestorePoints.Add(description);
        Save();
        return new RestorePointResult(true, "Restore point created.");
    }

    // ---------------------------------------------------------------- the machine file

    private sealed class Machine
    {
        public Dictionary<RegHive, Dictionary<string, Dictionary<string, RegValue>>> Registry { get; set; } = new();
        public Dictionary<string, Service> Services { get; set; } = new();
        public List<PowerPlan> Schemes { get; set; } = [];
        public Guid ActiveScheme { get; set; }
        public bool? Hibernate { get; set; }
        public List<Display> Displays { get; set; } = [];
        public List<string> RestorePoints { get; set; } = [];
    }

    private sealed class Service
    {
        public ServiceStart Start { get; set; }
        public bool Running { get; set; }
    }

    private sealed class PowerPlan
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Keyed by "subgroup/setting".</summary>
        public Dictionary<string, PowerValue> Values { get; set; } = new();
    }

    private sealed class Display
    {
        public string DeviceName { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string AdapterName { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public int CurrentHz { get; set; }
        public List<int> Rates { get; set; } = [];
        public bool IsPrimary { get; set; }
    }
}
