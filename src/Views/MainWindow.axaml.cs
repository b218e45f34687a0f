/*
 * Builds the main window from its markup and binds a new MainViewModel as its data context.
 */
using Avalonia.Controls;
using HeartlandRazor.ViewModels;

namespace HeartlandRazor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
