/*
 * Shows a modal prompt pre-filled with a value and exposes the edited text through Value once the
 * window closes.
 */
using System.Windows;

namespace DipshitCut;

public partial class CustomValueDialog : Window
{
    public CustomValueDialog(string title, string prompt, string initialValue)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueTextBox.Text = initialValue;
        // Focusing and selecting everything only after load means typing immediately replaces the
        // initial value.
        Loaded += (_, _) =>
        {
            ValueTextBox.Focus();
            ValueTextBox.SelectAll();
        };
    }

    public string Value => ValueTextBox.Text;

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to true closes a window opened with ShowDialog, so the caller sees
        // true.
        DialogResult = true;
    }
}
