using System.Windows;
using VelnoVel.Launcher.ViewModels;

namespace VelnoVel.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
