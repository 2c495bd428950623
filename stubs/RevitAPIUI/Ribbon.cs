// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

/// <summary>What Revit hands an external application at startup; keeps the ribbon it builds so a host can read it.</summary>
public partial class UIControlledApplication
{
    private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

    public ControlledApplication ControlledApplication { get; } = new();

    public event EventHandler<IdlingEventArgs>? Idling;

    /// <summary>Stand-in helper: raises Idling.</summary>
    public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());

    /// <summary>Stand-in helper: the ribbon tabs created so far, in order.</summary>
    public IReadOnlyList<string> RibbonTabNames => _tabs.Keys.ToList();

    public void CreateRibbonTab(string tabName)
    {
        if (_tabs.ContainsKey(tabName))
            throw new ArgumentException("A tab with this name already exists.", nameof(tabName));
        _tabs[tabName] = new List<RibbonPanel>();
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!_tabs.TryGetValue(tabName, out var panels))
            throw new ArgumentException("No tab with this name.", nameof(tabName));
        var panel = new RibbonPanel(panelName);
        panels.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName) =>
        _tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new ArgumentException("No tab with this name.", nameof(tabName));
}

public partial class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// This stub accepts only PushButtonData and throws for anything else, whereas Revit's AddItem
    /// also takes other item data, such as pulldown and split buttons.
    /// </summary>
    public RibbonItem AddItem(RibbonItemData itemData)
    {
        var item = itemData is PushButtonData data
            ? new PushButton(data)
            : throw new ArgumentException("Only push buttons are supported.", nameof(itemData));
        _items.Add(item);
        return item;
    }

    public IList<RibbonItem> GetItems() => _items.ToList();
}

public abstract partial class RibbonItemData
{
    protected RibbonItemData(string name) => Name = name;
    public string Name { get; }
    public string ToolTip { get; set; } = "";
}

public abstract partial class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text) : base(name) => Text = text;
    public string Text { get; }
}

public partial class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
    {
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
}

public partial class RibbonItem
{
    internal RibbonItem(string name, string itemText, string toolTip)
    {
        Name = name;
        ItemText = itemText;
        ToolTip = toolTip;
    }

    /// <summary>
    /// Name, ItemText and ToolTip are read-only in this stub; in Revit, ItemText and ToolTip can be
    /// set after the item is added.
    /// </summary>
    public string Name { get; }
    public string ItemText { get; }
    public string ToolTip { get; }
    public bool Enabled { get; set; } = true;
}

public partial class RibbonButton : RibbonItem
{
    internal RibbonButton(string name, string itemText, string toolTip) : base(name, itemText, toolTip) { }
}

public partial class PushButton : RibbonButton
{
    internal PushButton(PushButtonData data) : base(data.Name, data.Text, data.ToolTip)
    {
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
    }

    public string AssemblyName { get; }
    public string ClassName { get; }
}
