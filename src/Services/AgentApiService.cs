/*
 * Wraps an agent's HTTP JSON API and its log WebSocket in one client covering health, status,
 * start and stop, free-text commands and a strategy text, each sent against BaseUrl. Every method
 * except the log stream catches all exceptions and returns false, null or a failed CmdResult
 * instead, so callers do not see network or parse errors from those methods. Status and command
 * replies are read field by field with TryGetProperty, so a missing field gets a default value
 * rather than failing the call.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace HeartlandRazor.Services;

public record CmdResult(bool Ok, string Explanation, string Error);

public record AgentStatus(
    bool    InGame,
    int?    Hp,
    int?    MaxHp,
    string? Position,
    int?    Gold,
    string? LastAction,
    bool    CuoAlive
);

public class AgentApiService
{
    private string _baseUrl = "http://192.168.0.221:8888";
    public  string BaseUrl { get => _baseUrl; set => _baseUrl = value.TrimEnd('/'); }

    /// <summary>
    /// A single client is shared by all calls, and the timeout applies to each request; when a
    /// request times out, the exception is caught like any other failure.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public async Task<bool> HealthAsync()
    {
        try { return (await _http.GetAsync($"{_baseUrl}/health")).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>
    /// Returns null on any exception. hp, max_hp and gold become null when they are absent or JSON
    /// null, and in_game and cuo_alive default to false. Position is "x,y" only when both keys
    /// exist, e.g. x=12 and y=40 give "12,40".
    /// </summary>
    public async Task<AgentStatus?> GetStatusAsync()
    {
        try
        {
            using var doc  = JsonDocument.Parse(await _http.GetStringAsync($"{_baseUrl}/status"));
            var       root = doc.RootElement;
            bool      inGame = root.TryGetProperty("in_game", out var ig) && ig.GetBoolean();
            int?      hp     = root.TryGetProperty("hp",     out var h)  && h.ValueKind  != JsonValueKind.Null ? h.GetInt32()  : null;
            int?      maxHp  = root.TryGetProperty("max_hp", out var mh) && mh.ValueKind != JsonValueKind.Null  ? mh.GetInt32() : null;
            int?      gold   = root.TryGetProperty("gold",   out var g)  && g.ValueKind  != JsonValueKind.Null ? g.GetInt32()  : null;
            string?   pos    = root.TryGetProperty("x", out var x) && root.TryGetProperty("y", out var y) ? $"{x.GetInt32()},{y.GetInt32()}" : null;
            string?   last   = root.TryGetProperty("last_action", out var la) ? la.GetString() : null;
            bool      alive  = root.TryGetProperty("cuo_alive", out var ca) && ca.GetBoolean();
            return new AgentStatus(inGame, hp, maxHp, pos, gold, last, alive);
        }
        catch { return null; }
    }

    public async Task<bool> StartAsync()
    {
        try { return (await _http.PostAsync($"{_baseUrl}/start", null)).IsSuccessStatusCode; }
        catch { return false; }
    }

    public async Task<bool> StopAsync()
    {
        try { return (await _http.PostAsync($"{_baseUrl}/stop", null)).IsSuccessStatusCode; }
        catch { return false; }
    }

    public async Task<CmdResult> SendCmdAsync(string text)
    {
        try
        {
            var body    = new StringContent(JsonSerializer.Serialize(new { text }), Encoding.UTF8, "application/json");
            // The HTTP status code is not checked here, so the body is parsed even for error
            // responses.
            var resp    = await _http.PostAsync($"{_baseUrl}/cmd", body);
            var json    = await resp.Content.ReadAsStringAsync();
            using var d = JsonDocument.Parse(json);
            var root    = d.RootElement;
            bool ok     = root.TryGetProperty("ok", out var o) && o.GetBoolean();
            string? expl = root.TryGetProperty("explanation", out var ex) ? ex.GetString() : null;
            string? cmd  = root.TryGetProperty("command", out var c) ? c.GetString() : null;
            string? err  = root.TryGetProperty("error", out var e)  ? e.GetString() : null;
            // Explanation falls back from explanation to command to error and then to "?". A reply
            // carrying only an error therefore shows the same text in both Explanation and Error.
            return new CmdResult(ok, expl ?? cmd ?? err ?? "?", err!);
        }
        catch (Exception ex) { return new CmdResult(false, "Erro de rede", ex.Message); }
    }

    public async Task<string?> GetStrategyAsync()
    {
        try { using var d = JsonDocument.Parse(await _http.GetStringAsync($"{_baseUrl}/strategy")); return d.RootElement.TryGetProperty("strategy", out var s) ? s.GetString() : null; }
        catch { return null; }
    }

    public async Task<bool> SetStrategyAsync(string text, bool append = false)
    {
        try
        {
            // mode is "add" when append is true and "set" otherwise.
            var content = new StringContent(JsonSerializer.Serialize(new { text, mode = append ? "add" : "set" }), Encoding.UTF8, "application/json");
            var resp    = await _http.PostAsync($"{_baseUrl}/strategy", content);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Conecta ao WebSocket /ws/log e chama onLine para cada mensagem recebida.</summary>
    public async Task ConnectLogStreamAsync(Action<string> onLine, CancellationToken ct)
    {
        // Keeps the same host and port as the HTTP API and only swaps the scheme.
        var wsBase = _baseUrl.Replace("http://", "ws://").Replace("https://", "wss://");
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"{wsBase}/ws/log"), ct);
        var buf = new byte[8192];
        var sb  = new StringBuilder();
        // Runs until the server sends Close, the socket leaves the Open state, or ct is cancelled.
        // Unlike the other methods, connect and receive errors propagate to the caller.
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            if (result.MessageType == WebSocketMessageType.Close) break;
            // A message can arrive in several chunks of up to 8192 bytes. They are accumulated
            // here, and onLine receives the whole message once EndOfMessage is set.
            sb.Append(Encoding.UTF8.GetString(buf, 0, result.Count));
            if (result.EndOfMessage) { onLine(sb.ToString()); sb.Clear(); }
        }
    }
}
