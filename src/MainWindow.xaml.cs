using System.Windows;
using PriviDor.ViewModels;

namespace PriviDor;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Created here, on the UI thread, because the view model builds a DispatcherTimer.
        DataContext = new MainViewModel();
    }
}
