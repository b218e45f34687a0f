/*
 * Streams agent log lines into a newest-first list of at most 200 formatted strings. One toggle
 * command either starts the stream or cancels the running one. Each received line is posted to the
 * UI thread, rendered by FormatLogLine from its JSON fields and inserted at the top. Stream
 * failures other than cancellation appear as an entry in the list.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using HeartlandRazor.Services;

namespace HeartlandRazor.ViewModels;

public partial class LogViewModel : ViewModelBase
{
    private readonly AgentApiService _api;
    /// <summary>
    /// Token source for the stream in progress, replaced on each connect.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<string> Entries { get; } = new();

    [ObservableProperty] private bool _isStreaming;
    [ObservableProperty] private string _streamStatus = "▶ Conectar log";

    public LogViewModel(AgentApiService api) { _api = api; }

    /// <summary>
    /// Concurrent execution lets a second press run while the first is still awaiting the stream,
    /// and that second press is what cancels it.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleStreamAsync()
    {
        if (IsStreaming)
        {
            // Cancelling asks the pending stream call to stop, and its finally block then resets
            // the same two properties.
            _cts?.Cancel();
            IsStreaming  = false;
            StreamStatus = "▶ Conectar log";
            return;
        }

        _cts         = new CancellationTokenSource();
        IsStreaming  = true;
        StreamStatus = "⏹ Desconectar";

        try
        {
            await _api.ConnectLogStreamAsync(line =>
            {
                // The callback may run off the UI thread, so list changes are posted to the
                // dispatcher.
                Dispatcher.UIThread.Post(() =>
                {
                    var display = FormatLogLine(line);
                    Entries.Insert(0, display);
                    // Removes the oldest entry, at the end, once the list passes 200.
                    if (Entries.Count > 200) Entries.RemoveAt(Entries.Count - 1);
                });
            }, _cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => Entries.Insert(0, $"[erro] {ex.Message}"));
        }
        finally
        {
            // This runs on normal end, cancellation or error, so the button always returns to its
            // connect state.
            IsStreaming  = false;
            StreamStatus = "▶ Conectar log";
        }
    }

    private static string FormatLogLine(string raw)
    {
        try
        {
            // Invalid JSON, or a wrong value kind such as a number under type, throws and falls
            // back to the raw text in the catch.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            var type   = root.TryGetProperty("type",   out var t) ? t.GetString() : null;
            var intent = root.TryGetProperty("intent", out var i) ? i.GetString() : null;
            var note   = root.TryGetProperty("note",   out var n) ? n.GetString() : null;
            // t holds seconds as a double, so 1.5 becomes 1500 ms. The offset is zero, so the
            // clock shown is UTC, and a missing or zero t leaves the time blank.
            var ts     = root.TryGetProperty("t",      out var ts_) ? ts_.GetDouble() : 0;
            var time   = ts > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(ts * 1000)).ToString("HH:mm:ss")
                : "";
            // A JSON null action becomes an empty string instead of a null.
            var action = root.TryGetProperty("action", out var ac) && ac.ValueKind != JsonValueKind.Null
                ? ac.GetString() : "";

            // User commands render as two lines, the text and then the explanation, with no
            // timestamp.
            if (type == "user_cmd")
            {
                var text  = root.TryGetProperty("text",        out var tr) ? tr.GetString() : "";
                var expl  = root.TryGetProperty("explanation", out var ex) ? ex.GetString() : "";
                return $"─── 👤 {text}\n      ⚡ {expl}";
            }

            // Unknown types show the raw JSON cut to 120 characters, so a 300-character line keeps
            // only its first 120.
            return type switch
            {
                "decision" => $"{time}  🧠 {intent}  — {note}",
                "action"   => $"{time}  ⚡ {action}",
                "costs"    => $"{time}  💰 {note}",
                _          => $"{time}  {raw[..Math.Min(120, raw.Length)]}",
            };
        }
        catch { return raw[..Math.Min(120, raw.Length)]; }
    }
}
