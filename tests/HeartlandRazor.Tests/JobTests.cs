using System.Net;
using System.Net.Sockets;
using AgentStub;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using HeartlandRazor.Services;
using HeartlandRazor.ViewModels;
using HeartlandRazor.Views;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(HeartlandRazor.Tests.JobTests))]

namespace HeartlandRazor.Tests;

public class JobTests
{
    /// <summary>
    /// The assembly attribute names this class, so every AvaloniaFact runs on the app's own builder
    /// with the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The figures here are what the start test expects to see: hp 50 of max 120 as "50/120", gold
    /// as "75 gp" and x,y as "12,40".
    /// </summary>
    const string State = """{"in_game":false,"cuo_alive":false,"hp":50,"max_hp":120,"gold":75,"x":12,"y":40,"last_action":null}""";
    /// <summary>
    /// The string replace depends on State containing exactly "in_game":false with no space.
    /// </summary>
    static readonly string InGameState = State.Replace("\"in_game\":false", "\"in_game\":true");

    // The stand-in on a free loopback port, with a state file of the test's own.
    static async Task<WebApplication> StartStub(string state = State)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, state);
        // Port 0 lets the OS choose a free port, and the tests take the bound address from
        // stub.Urls; the logging switch keeps output to warnings.
        return await AgentStubHost.StartAsync(["--urls", "http://127.0.0.1:0", "--state", file, "--Logging:LogLevel:Default=Warning"]);
    }

    // A MainViewModel as MainWindow makes it, pointed at the stand-in.
    static MainViewModel Connect(WebApplication stub)
    {
        var vm = new MainViewModel();
        vm.Config.ApiEndpoint = stub.Urls.First();
        return vm;
    }

    /// <summary>
    /// A listener on port 0 yields a free port and is then stopped, so the returned URL points at a
    /// port where nothing listens.
    /// </summary>
    static string ClosedEndpoint()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Polls at most 100 times with 100 ms waits, about 10 s. meanwhile runs before each wait but
    /// never once done is true, and the final assert fails the test on timeout.
    /// </summary>
    static async Task Until(Func<bool> done, Func<Task>? meanwhile = null)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            if (meanwhile != null) await meanwhile();
            await Task.Delay(100);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task Config_tests_the_endpoint_and_an_edit_resets_it()
    {
        await using var stub = await StartStub();
        var config = Connect(stub).Config;

        await config.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("✅ Conectado", config.ConnectionStatus);
        Assert.True(config.IsConnected);

        // Editing the endpoint is expected to reset the status to unverified without a new check.
        config.ApiEndpoint = ClosedEndpoint();
        Assert.Equal("Não verificado", config.ConnectionStatus);
        await config.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("❌ Sem resposta", config.ConnectionStatus);
        Assert.False(config.IsConnected);
    }

    [AvaloniaFact]
    public async Task Start_shows_the_status_and_stop_leaves_the_client_alive()
    {
        await using var stub = await StartStub();
        var vm      = Connect(stub);
        var control = vm.Control;

        await control.StartAgentCommand.ExecuteAsync(null);
        Assert.Equal("Agente iniciado.", control.StatusMessage);
        Assert.Equal("🟢 Em jogo", control.AgentState);
        Assert.Equal(("50/120", "75 gp", "12,40"), (control.HpText, control.GoldText, control.PosText));

        // /stop clears only in_game, so cuo_alive stays true and "CUO ativo" is expected.
        await control.StopAgentCommand.ExecuteAsync(null);
        Assert.Equal("Agente parado.", control.StatusMessage);
        Assert.Equal("🟡 CUO ativo", control.AgentState);

        vm.Config.ApiEndpoint = ClosedEndpoint();
        await control.StartAgentCommand.ExecuteAsync(null);
        Assert.Equal("Erro ao iniciar.", control.StatusMessage);
        Assert.Equal("🔴 Sem conexão", control.AgentState);
    }

    [AvaloniaFact]
    public async Task Typed_commands_get_replies_errors_and_a_capped_history()
    {
        await using var stub = await StartStub(InGameState);
        var control = Connect(stub).Control;

        // The spaces are there to check that the sent text is trimmed. Newest entries come first:
        // the reply (⚡, with no Detail) at 0 and the user's command (👤) at 1.
        control.CmdText = "  ir ao banco ";
        await control.SendCmdCommand.ExecuteAsync(null);
        Assert.Equal("", control.CmdText);
        Assert.Equal(["⚡", "👤"], control.CmdHistory.Select(e => e.Icon));
        Assert.Equal("ir ao banco", control.CmdHistory[1].Text);
        Assert.Null(control.CmdHistory[0].Detail);

        // Blank input is expected to add nothing to the history.
        control.CmdText = "   ";
        await control.SendCmdCommand.ExecuteAsync(null);
        Assert.Equal(2, control.CmdHistory.Count);

        await control.StopAgentCommand.ExecuteAsync(null);
        Assert.Equal("ir ao banco", control.ActionText);

        control.CmdText = "atacar";
        await control.SendCmdCommand.ExecuteAsync(null);
        Assert.Equal("❌", control.CmdHistory[0].Icon);
        Assert.Equal("[agente fora do jogo]", control.CmdHistory[0].Detail);

        // Each send adds a pair, so 4 entries plus 40 would give 44. The test expects the history
        // held at 40, with "cmd 19" as the newest user entry.
        for (var i = 0; i < 20; i++)
        {
            control.CmdText = $"cmd {i}";
            await control.SendCmdCommand.ExecuteAsync(null);
        }
        Assert.Equal(40, control.CmdHistory.Count);
        Assert.Equal("cmd 19", control.CmdHistory[1].Text);
    }

    [AvaloniaFact]
    public async Task Log_streams_events_until_the_second_press()
    {
        await using var stub = await StartStub(InGameState);
        var vm  = Connect(stub);
        var log = vm.Log;
        var api = new AgentApiService { BaseUrl = stub.Urls.First() };

        // Not awaited, because the command runs until the stream stops; the status is expected to
        // change at once.
        var streaming = log.ToggleStreamCommand.ExecuteAsync(null);
        Assert.Equal("⏹ Desconectar", log.StreamStatus);
        // Events published before the socket is open are not sent, so the change is repeated until one arrives.
        await Until(() => log.Entries.Any(), () => api.SetStrategyAsync("farmar"));
        Assert.EndsWith("🧠 strategy  — farmar", log.Entries[0]);

        vm.Control.CmdText = "ir ao banco";
        await vm.Control.SendCmdCommand.ExecuteAsync(null);
        // The user_cmd event should appear as a new first line with a separator and the command
        // text.
        await Until(() => log.Entries[0].StartsWith("─── 👤 ir ao banco"));

        // The button stays enabled while the stream runs, so it can be pressed again.
        Assert.True(log.ToggleStreamCommand.CanExecute(null));
        // The second press should end the first run, so `streaming` completes without an error
        // entry.
        await log.ToggleStreamCommand.ExecuteAsync(null);
        await streaming;
        Assert.False(log.IsStreaming);
        Assert.Equal("▶ Conectar log", log.StreamStatus);
        Assert.DoesNotContain(log.Entries, e => e.StartsWith("[erro]"));

        vm.Config.ApiEndpoint = ClosedEndpoint();
        // With nothing listening, the press returns after the failed connection and logs an
        // "[erro] " line.
        await log.ToggleStreamCommand.ExecuteAsync(null);
        await Until(() => log.Entries[0].StartsWith("[erro] "));
        Assert.False(log.IsStreaming);
    }

    [Fact]
    public async Task Strategy_is_set_added_to_and_read_back()
    {
        await using var stub = await StartStub();
        // The trailing slash checks that the client also accepts a base URL ending in "/".
        var api = new AgentApiService { BaseUrl = stub.Urls.First() + "/" };

        Assert.True(await api.SetStrategyAsync("farmar"));
        Assert.True(await api.SetStrategyAsync("vender no banco", append: true));
        Assert.Equal("farmar\nvender no banco", await api.GetStrategyAsync());
    }

    [AvaloniaFact]
    public async Task The_window_binds_the_agent_tab()
    {
        await using var stub = await StartStub();
        var window = new MainWindow();
        ((MainViewModel)window.DataContext!).Config.ApiEndpoint = stub.Urls.First();
        window.Show();
        // Index 1 is the agent tab; UpdateLayout puts its ControlView into the visual tree before
        // it is searched for.
        window.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
        window.UpdateLayout();

        var view = window.GetVisualDescendants().OfType<ControlView>().Single();
        var start = view.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "▶ Iniciar");
        // Execute does not wait for the request, hence the polling on the displayed texts.
        start.Command!.Execute(null);
        string?[] Texts() => view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();
        await Until(() => Texts().Contains("🟢 Em jogo"));
        Assert.Contains("50/120", Texts());
        window.Close();
    }
}
