// TEMPORARY stand-in (the menu issue writes the real window; delete this file then).
// Used as a type only: DiskWatch.cs:652, QuickHelp.cs:27, QuestionButton.cs:279.
using System.Windows;

namespace LandeRia.Wpf;

public partial class BrilevioMenuWindow : Window
{
}
