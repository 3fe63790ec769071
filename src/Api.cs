using System.Net.Http.Headers;
using System.Text.Json;

namespace Outcrop;

/// <summary>
/// Reaches Strata's hosted API.
/// </summary>
public static class Api
{
    /// <summary>The header the worker reads the machine id from (<c>X-Outcrop-Machine</c>).</summary>
    public const string MachineHeader = "X-Outcrop-Machine";

    /// <summary>The marker in an error body meaning the install is not linked.</summary>
    public const string UnlinkedCode = "machine_unlinked";

    /// <summary>A preconfigured <see cref="HttpClient"/> that stamps this install's
    /// machine id onto every request.</summary>
    public static HttpClient Http(TimeSpan? timeout = null, string? machineId = null)
    {
        // The machine id is read once, when the client is built. An install linked later needs a
        // new client before requests carry the id.
        HttpClient client = new(new MachineHandler(machineId ?? MachineId()))
        {
            // With no timeout given, every request is cut off after two minutes. That cancellation
            // reaches Plain as TaskCanceledException.
            Timeout = timeout ?? TimeSpan.FromMinutes(2),
        };
        // TryAddWithoutValidation lets the agent string through even if its parenthesised part
        // fails strict header parsing.
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"Outcrop/{BuildInfo.Version} ({Config.PlatformName()})");
        return client;
    }

    /// <summary>This install's machine id, or "" if not linked (no config or unreadable).</summary>
    public static string MachineId()
    {
        try
        {
            // A missing config and a config with no machine id both give "", the same value the
            // catch returns.
            return Config.Load()?.MachineId ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Whether an error body says the machine is unlinked (robust to wrapping).</summary>
    public static bool IsUnlinked(string body) => body is { Length: > 0 } && body.Contains(UnlinkedCode, StringComparison.Ordinal);

    /// <summary>A person-readable sentence for a failure, in place of a stack trace.</summary>
    public static string Plain(Exception e) => e switch
    {
        TaskCanceledException or TimeoutException => "Strata did not answer in time. Outcrop will try again shortly.",
        HttpRequestException h when h.InnerException is System.Net.Sockets.SocketException =>
            "Cannot reach Strata from this computer — the network looks down. Outcrop will keep trying.",
        HttpRequestException => "Cannot reach Strata right now. Outcrop will keep trying.",
        IOException => "The connection dropped part-way. Outcrop will try again shortly.",
        OutcropException o => o.Message,
        _ => e.Message,
    };

    /// <summary>Stamps <see cref="MachineHeader"/> on every outgoing request that lacks it, so the
    /// worker can recognise this install.</summary>
    private sealed class MachineHandler : DelegatingHandler
    {
        private readonly string machine;

        public MachineHandler(string machine) : base(new HttpClientHandler()) => this.machine = machine;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Skipping when the id is empty keeps an unlinked install from sending a blank header.
            // A caller's own header value is never overwritten.
            if (machine.Length > 0 && !request.Headers.Contains(MachineHeader))
            {
                request.Headers.TryAddWithoutValidation(MachineHeader, machine);
            }

            return base.SendAsync(request, ct);
        }
    }
}
