namespace ScreenCraft.App.ViewModels;

public enum CaptureMode
{
    FullScreen,
    Window,
    Region,
}

/// <summary>Mode pemilih area: bentuk region, atau memilih satu jendela.</summary>
public enum SelectorMode
{
    Rectangle,
    Ellipse,
    Freeform,
    Window,
}
