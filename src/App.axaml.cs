using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HeartlandRazor.ViewModels;
using HeartlandRazor.Views;

namespace HeartlandRazor;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            // The first argument, when given, is the agent's endpoint; it is set before the first poll.
            if (desktop.Args is { Length: > 0 } args && window.DataContext is MainViewModel vm)
                vm.Config.ApiEndpoint = args[0];
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
