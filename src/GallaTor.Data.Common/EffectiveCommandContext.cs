using Dapper;

namespace GallaTor.Data.Common;

/// <summary>
/// The command to run, and the disposables (such as cancellation sources) that it owns and disposes.
/// </summary>
public sealed class EffectiveCommandContext(CommandDefinition command, IDisposable[]? disposables) : IDisposable {
    public CommandDefinition Command { get; } = command;

    public void Dispose() {
        foreach (var disposable in disposables ?? []) {
            disposable.Dispose();
        }
    }
}
