/*
 * Creates one AgentApiService and passes it to the config, control and log view models, so all
 * three share the same HTTP client and BaseUrl.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HeartlandRazor.Services;

namespace HeartlandRazor.ViewModels;

public abstract class ViewModelBase : ObservableObject { }

public class MainViewModel : ViewModelBase
{
    public ConfigViewModel  Config  { get; }
    public ControlViewModel Control { get; }
    public LogViewModel     Log     { get; }

    public MainViewModel()
    {
        var svc = new AgentApiService();
        Config  = new ConfigViewModel(svc);
        Control = new ControlViewModel(svc);
        Log     = new LogViewModel(svc);
    }
}
