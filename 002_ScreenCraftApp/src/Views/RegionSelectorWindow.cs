using System.Windows;
using ScreenCraft.Core.Models;

namespace ScreenCraft.App.Views;

public sealed class RegionSelectorWindow(MonitorInfo monitor, SelectionSession session, bool hostsToolbar) : Window
{
    public bool IsToolbarHost => hostsToolbar;
    public void CloseSilently() => throw new NotImplementedException();
}
