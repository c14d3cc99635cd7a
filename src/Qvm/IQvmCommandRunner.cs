/*
 * Runs a QvmCommand asynchronously, honours cancellation, and returns a QvmCommandResult.
 */
namespace Syrilio.Qvm;

public interface IQvmCommandRunner
{
    Task<QvmCommandResult> ExecuteAsync(QvmCommand command, CancellationToken cancellationToken);
}
