/*
 * Shows a finished recording's file name, its duration as minutes and seconds, and its folder;
 * EditRequested becomes true only when the user closes it through Edit.
 */
using System.IO;
using System.Windows;

namespace ScreenCraft.App.Views;

public partial class RecordingDoneWindow : Window
{
    public bool EditRequested { get; private set; }

    public RecordingDoneWindow(string path, TimeSpan duration)
    {
        InitializeComponent();
        InfoText.Text = $"{Path.GetFileName(path)}  ·  {duration:mm\\:ss}\n{Path.GetDirectoryName(path)}";
    }

    private void OnSave(object sender, RoutedEventArgs e) => Close();

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        EditRequested = true;
        Close();
    }
}
