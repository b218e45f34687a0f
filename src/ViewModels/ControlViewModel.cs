/*
 * Drives the agent control screen. A three-second dispatcher timer polls the agent status and
 * turns it into display strings. Commands start or stop the agent and then refresh at once.
 * Free-text commands are sent to the agent, and both the user's text and the reply are added to a
 * newest-first history capped at 40 entries.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using HeartlandRazor.Services;

namespace HeartlandRazor.ViewModels;

public partial class ControlViewModel : ViewModelBase
{
    private readonly AgentApiService _api;
    private DispatcherTimer _timer;

    [ObservableProperty] private bool   _inGame;
    [ObservableProperty] private string _hpText     = "—";
    [ObservableProperty] private string _posText    = "—";
    [ObservableProperty] private string _goldText   = "—";
    [ObservableProperty] private string _actionText = "—";
    [ObservableProperty] private string _agentState = "Desconhecido";
    [ObservableProperty] private bool   _isRunning;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _cmdText = "";
    [ObservableProperty] private bool   _isSending;

    public ObservableCollection<CmdHistoryEntry> CmdHistory { get; } = new();

    public ControlViewModel(AgentApiService api)
    {
        _api   = api;
        // DispatcherTimer ticks on the UI thread, so RefreshAsync can set bound properties
        // directly. Polling begins as soon as the view model is built.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
    }

    // ── Commands ──

    [RelayCommand]
    private async Task StartAgentAsync()
    {
        StatusMessage = "Iniciando agente…";
        IsRunning = await _api.StartAsync();
        StatusMessage = IsRunning ? "Agente iniciado." : "Erro ao iniciar.";
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task StopAgentAsync()
    {
        StatusMessage = "Parando agente…";
        var ok = await _api.StopAsync();
        StatusMessage = ok ? "Agente parado." : "Erro ao parar.";
        // The agent is marked as not running even when the stop call fails.
        IsRunning = false;
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task SendCmdAsync()
    {
        var text = CmdText.Trim();
        // Blank input is ignored, and IsSending drops new sends while a reply is pending.
        if (string.IsNullOrEmpty(text) || IsSending) return;

        // User echo in history
        CmdHistory.Insert(0, new CmdHistoryEntry("👤", text, null, IsUser: true));
        // The echo is inserted before the await so it appears at once. Inserting at index 0 keeps
        // the newest entry first, so trimming from the end removes the oldest.
        CmdText   = "";
        IsSending = true;

        var result = await _api.SendCmdAsync(text);

        var icon = result.Ok ? "⚡" : "❌";
        // Error text is shown in brackets only when it is non-empty; for example, timeout becomes
        // [timeout].
        var detail = result.Error is { Length: > 0 } e ? $"[{e}]" : null;
        CmdHistory.Insert(0, new CmdHistoryEntry(icon, result.Explanation, detail, IsUser: false));

        // Keep last 40 entries
        while (CmdHistory.Count > 40) CmdHistory.RemoveAt(CmdHistory.Count - 1);

        IsSending = false;
    }

    private async Task RefreshAsync()
    {
        var s = await _api.GetStatusAsync();
        // With no status, only AgentState changes and the other fields keep their last values.
        if (s == null)
        {
            AgentState = "🔴 Sem conexão";
            return;
        }

        InGame     = s.InGame;
        // For example, Hp 45 and MaxHp 100 give 45/100.
        HpText     = s.Hp.HasValue ? $"{s.Hp}/{s.MaxHp}" : "—";
        PosText    = s.Position ?? "—";
        // N0 prints no decimals and uses the current culture's group separator.
        GoldText   = s.Gold.HasValue ? $"{s.Gold:N0} gp" : "—";
        ActionText = s.LastAction ?? "—";
        // InGame takes priority over CuoAlive when both are set.
        AgentState = s.InGame ? "🟢 Em jogo" : s.CuoAlive ? "🟡 CUO ativo" : "🔴 Offline";
    }
}
