using System.Windows;

namespace DipshitCut;

public partial class App : Application
{
}
