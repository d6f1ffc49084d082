using System.Windows;

namespace ScreenCraft.App.Views;

public sealed class SplashWindow : Window
{
}
