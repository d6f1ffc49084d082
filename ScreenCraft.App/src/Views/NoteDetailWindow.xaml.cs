/*
 * Shows a note's text with copy and close actions; blank or whitespace-only text is replaced by a
 * placeholder.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScreenCraft.App.Views;

public partial class NoteDetailWindow : Window
{
    public NoteDetailWindow(string text)
    {
        InitializeComponent();
        DetailBox.Text = string.IsNullOrWhiteSpace(text) ? "(tidak ada catatan)" : text;
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            // On success the copied label appears; a clipboard error is shown in a message box
            // instead.
            Clipboard.SetText(DetailBox.Text);
            CopiedLabel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Gagal menyalin: " + ex.Message, "ScreenCraft");
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
