namespace Shield.Core.Network;

/// <summary>
/// Seam for running netsh / ipconfig. Tests stub this so the policy enforcer
/// can run without actually mutating DNS on the test host.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs an external tool such as netsh with the given argument string and returns its
    /// ProcessResult, so callers never start processes directly.
    /// </summary>
    Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken ct);
}
