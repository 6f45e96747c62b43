using System.Windows;

namespace VelnoVel.Launcher;

public partial class App : Application
{
}
