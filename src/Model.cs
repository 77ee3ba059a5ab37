using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenteVan.Updates;

namespace Pulse.Core;
/// <summary>
/// Key values of 256 and above encode mouse buttons as 256 plus the MouseButton value; 0 means
/// unassigned.
/// </summary>
public sealed class ShortcutGesture:Observable{private int key;private ShortcutModifiers modifiers;
    public int Key{get=>key;set{if(Set(ref key,value))Raise(nameof(Label));}}
    public ShortcutModifiers Modifiers{get=>modifiers;set{if(Set(ref modifiers,value))Raise(nameof(Label));}}
    [JsonIgnore]public bool IsMouse=>Key>=256;
    /// <summary>
    /// Modifiers are always listed in the order Ctrl, Alt, Shift, Win. Key 121 is labelled "F10"
    /// directly instead of through Keys.Name.
    /// </summary>
    [JsonIgnore]public string Label=>Key==0?"Not assigned":$"{(Modifiers.HasFlag(ShortcutModifiers.Ctrl)?"Ctrl + ":"")}{(Modifiers.HasFlag(ShortcutModifiers.Alt)?"Alt + ":"")}{(Modifiers.HasFlag(ShortcutModifiers.Shift)?"Shift + ":"")}{(Modifiers.HasFlag(ShortcutModifiers.Win)?"Win + ":"")}{(IsMouse?((MouseButton)(Key-256)).ToString()+" mouse":Key==121?"F10":Keys.Name(Key))}";
    /// <summary>
    /// Returns a detached copy whose later edits do not affect this gesture.
    /// </summary>
    public ShortcutGesture Snapshot()=>new(){Key=Key,Modifiers=Modifiers};public override string ToString()=>Label;
}
public sealed class TargetOptions:Observable{private bool enabled;private bool relativeCoordinates;
    private string processName="";private string windowTitle="";public bool Enabled{get=>enabled;
    set=>Set(ref enabled,value);}public bool RelativeCoordinates{get=>relativeCoordinates;
    set=>Set(ref relativeCoordinates,value);}public string ProcessName{get=>processName;
    set=>Set(ref processName,value);}public string WindowTitle{get=>windowTitle;
    set=>Set(ref windowTitle,value);}
    /// <summary>
    /// Detached copy, so later edits to these settings leave the snapshot unchanged.
    /// </summary>
    public TargetOptions Snapshot()=>new(){Enabled=Enabled,RelativeCoordinates=RelativeCoordinates,
        ProcessName=ProcessName,WindowTitle=WindowTitle};
}
public sealed class ClickPoint:Observable{private string name="Click point";private int x;private int y;
    private int delayMs;private bool enabled=true;
    public string Name{get=>name;set=>Set(ref name,value);}
    public int X{get=>x;set{if(Set(ref x,value))Raise(nameof(Label));}}
    public int Y{get=>y;set{if(Set(ref y,value))Raise(nameof(Label));}}
    public int DelayMs{get=>delayMs;set=>Set(ref delayMs,value);}
    public bool Enabled{get=>enabled;set=>Set(ref enabled,value);}
    [JsonIgnore]public string Label=>$"{X}, {Y}";
    public ClickPoint Snapshot()=>new(){Name=Name,X=X,Y=Y,DelayMs=DelayMs,Enabled=Enabled};
}
public readonly record struct ScreenPoint(int X,int Y);
/// <summary>
/// RecheckIntervalMs defaults to 0 unless an implementation overrides it.
/// </summary>
public interface IAutomationEnvironment{event Action Changed;void Configure(TargetOptions target);
    bool IsTargetAvailable{get;}ScreenPoint ResolvePosition(int x,int y);
    bool CheckCondition(MacroStep step);int RecheckIntervalMs=>0;}
/// <summary>
/// Subscriptions to Changed are discarded, so it never fires. Only a disabled target is accepted,
/// and positions pass through unchanged.
/// </summary>
public sealed class DesktopEnvironment:IAutomationEnvironment{public event Action? Changed{add{}remove{}}
    public bool IsTargetAvailable=>true;public void Configure(TargetOptions target){if(target.Enabled)
        throw new InvalidOperationException("App targeting requires the Windows environment.");}
    public ScreenPoint ResolvePosition(int x,int y)=>new(x,y);
    public bool CheckCondition(MacroStep step)=>throw new InvalidOperationException(
        "Screen conditions require the Windows environment.");}
public sealed record MacroRunOptions(bool Preview=false,bool SingleStep=false);
