/*
 * Lifecycle contract: StartAsync takes a cancellation token, StopAsync takes none, IsRunning
 * reports state.
 */
namespace Shield.Core.Network;

public interface IDohForwarder
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
    bool IsRunning { get; }
}
