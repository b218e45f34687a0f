/*
 * Holds the agent API address and a connection check. Editing the address pushes it into the API
 * service and resets the connection state. The test command calls the health endpoint and reports
 * the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HeartlandRazor.Services;

namespace HeartlandRazor.ViewModels;

public partial class ConfigViewModel : ViewModelBase
{
    private readonly AgentApiService _api;

    /// <summary>
    /// This default is assigned straight to the field, so it does not trigger OnApiEndpointChanged.
    /// </summary>
    [ObservableProperty] private string _apiEndpoint = "http://192.168.0.221:8888";
    [ObservableProperty] private string _connectionStatus = "Não verificado";
    [ObservableProperty] private bool _isConnected;

    public ConfigViewModel(AgentApiService api)
    {
        _api = api;
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        ConnectionStatus = "Testando…";
        var ok = await _api.HealthAsync();
        IsConnected      = ok;
        ConnectionStatus = ok ? "✅ Conectado" : "❌ Sem resposta";
    }

    /// <summary>
    /// The generated setter calls this hook whenever ApiEndpoint changes, so later service calls
    /// use the new address and any earlier test result is dropped.
    /// </summary>
    partial void OnApiEndpointChanged(string value)
    {
        _api.BaseUrl     = value;
        IsConnected      = false;
        ConnectionStatus = "Não verificado";
    }
}
