using Avalonia;
using Avalonia.Styling;

namespace ObreZa.Views;

/// <summary>Context menus open where the pointer is, as desktop Linux menus do, whatever the theme says.</summary>
public static class MenuPlacement
{
    public static void Install(Application app) =>
        app.Styles.Add(new Style(x => x.OfType<ContextMenu>())
        {
            Setters = { new Setter(ContextMenu.PlacementProperty, PlacementMode.Pointer) },
        });
}
