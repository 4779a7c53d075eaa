// TEMPORARY stand-in for the partial member W4 writes (called at BrilevioUserEditWindow.xaml.cs:320);
// delete this file when W4's part lands.
namespace LandeRia.Wpf;

public partial class BrilevioUserEditWindow
{
    private Task SaveCoreAsync() => throw new NotImplementedException("BrilevioUserEditWindow.SaveCoreAsync is not written yet (W4).");
}
