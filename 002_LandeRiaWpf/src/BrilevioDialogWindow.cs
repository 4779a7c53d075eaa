/*
 * Holds a modal dialog's answer: Result starts as the close result, and a button click may replace
 * it before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace LandeRia.Wpf;

public sealed class BrilevioDialogWindow : Window
{
    public MessageBoxResult Result { get; set; }

    public BrilevioDialogWindow(MessageBoxResult closeResult)
    {
        // Preset so that closing with the × box, with no button clicked, still reports
        // closeResult.
        Result = closeResult;
        // Escape closes the dialog with closeResult, as the × box does.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Result = closeResult;
                Close();
                e.Handled = true;
            }
        };
    }
}
