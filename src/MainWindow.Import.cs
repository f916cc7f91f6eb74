using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelleZo;

public sealed partial class MainWindow
{
}
