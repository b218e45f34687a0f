// Stand-in for the agent service that HeartlandRazor controls. It is not the agent and plays no
// game: it keeps the state the program reads (loaded from a JSON file), changes it as the
// program's calls ask, and sends what happens to every client of /ws/log.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace AgentStub;

public record CmdBody(string? Text);
public record StrategyBody(string? Text, string? Mode);

public static class AgentStubHost
{
    public static async Task Main(string[] args) => await (await StartAsync(args)).WaitForShutdownAsync();

    /// <summary>
    /// Builds and starts the service. Arguments: --urls http://127.0.0.1:PORT, and --state FILE for
    /// a state file other than the agent.json beside the program.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var app       = WebApplication.CreateBuilder(args).Build();
        var statePath = app.Configuration["state"] ?? Path.Combine(AppContext.BaseDirectory, "agent.json");
        var state     = JsonNode.Parse(File.ReadAllText(statePath))!.AsObject();
        var strategy  = "";
        var gate      = new object();
        var clients   = new List<Channel<string>>();

        void Publish(object evt)
        {
            var json = JsonSerializer.Serialize(evt);
            lock (clients) foreach (var c in clients) c.Writer.TryWrite(json);
        }
        double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        app.UseWebSockets();

        app.MapGet("/health", () => Results.Ok());

        app.MapGet("/status", () => { lock (gate) return Results.Text(state.ToJsonString(), "application/json"); });

        app.MapPost("/start", () =>
        {
            lock (gate) { state["in_game"] = true; state["cuo_alive"] = true; }
            Publish(new { type = "action", t = Now(), action = "start" });
            return Results.Ok();
        });

        app.MapPost("/stop", () =>
        {
            lock (gate) state["in_game"] = false;
            Publish(new { type = "action", t = Now(), action = "stop" });
            return Results.Ok();
        });

        app.MapPost("/cmd", (CmdBody body) =>
        {
            var text = body.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return Results.BadRequest(new { ok = false, error = "texto vazio" });
            var explanation = $"Comando recebido: {text}";
            lock (gate)
            {
                if (state["in_game"]?.GetValue<bool>() != true)
                    return Results.Conflict(new { ok = false, error = "agente fora do jogo" });
                state["last_action"] = text;
            }
            Publish(new { type = "user_cmd", t = Now(), text, explanation });
            return Results.Ok(new { ok = true, command = text, explanation });
        });

        app.MapGet("/strategy", () => { lock (gate) return Results.Ok(new { strategy }); });

        app.MapPost("/strategy", (StrategyBody body) =>
        {
            string note;
            lock (gate)
            {
                if (body.Mode == "set") strategy = body.Text ?? "";
                else if (body.Mode == "add") strategy = strategy.Length == 0 ? body.Text ?? "" : $"{strategy}\n{body.Text}";
                else return Results.BadRequest(new { ok = false, error = "modo deve ser set ou add" });
                note = strategy;
            }
            Publish(new { type = "decision", t = Now(), intent = "strategy", note });
            return Results.Ok();
        });

        // Each client gets every event published after it connects, until it closes or the service stops.
        app.Map("/ws/log", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws  = await ctx.WebSockets.AcceptWebSocketAsync();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            var events    = Channel.CreateUnbounded<string>();
            lock (clients) clients.Add(events);
            _ = Task.Run(async () =>
            {
                try { while ((await ws.ReceiveAsync(new byte[1024], cts.Token)).MessageType != WebSocketMessageType.Close) { } }
                catch { }
                cts.Cancel();
            });
            try
            {
                await foreach (var json in events.Reader.ReadAllAsync(cts.Token))
                    await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cts.Token);
            }
            catch (OperationCanceledException) { }
            finally { lock (clients) clients.Remove(events); }
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
        });

        await app.StartAsync();
        return app;
    }
}
