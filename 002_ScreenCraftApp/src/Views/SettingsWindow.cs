using System.Windows;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Views;

public sealed class SettingsWindow(AppSettings settings) : Window
{
}
