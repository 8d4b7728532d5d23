/*
 * Runs an execution plan on the driver that the runtime returns for the plan's driver id, retrying
 * when an attempt ends as Fail or Timeout. Each attempt gets its own timeout, linked with the
 * caller's token. Driver exceptions and timeouts become result values so the retry loop can judge
 * them. The caller's own cancellation is rethrown instead of retried.
 */
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.DriverRuntime;

namespace Rensadex.ExecutionFabric;

/// <summary>
/// Local execution fabric that routes execution to a registered driver.
/// </summary>
public sealed class DriverExecutionFabric : IExecutionFabric
{
    private readonly LocalDriverRuntime _driverRuntime;
    /// <summary>
    /// Creates a fabric that resolves drivers from the given runtime.
    /// </summary>
    public DriverExecutionFabric(LocalDriverRuntime driverRuntime)
    {
        ArgumentNullException.ThrowIfNull(driverRuntime);
        _driverRuntime = driverRuntime;
    }

    public async Task<DriverResult> ExecuteAsync(ExecutionPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The driver is resolved once and reused for every attempt.
        var driver = _driverRuntime.GetDriver(plan.DriverId);

        var attempt = 0;
        while (true)
        {
            attempt++;
            var result = await ExecuteOnceAsync(driver, plan, cancellationToken).ConfigureAwait(false);
            if (result.Status is not (DriverResultStatus.Fail or DriverResultStatus.Timeout))
            {
                return result;
            }

            // This allows MaxRetries + 1 attempts with no delay between them: with MaxRetries 2,
            // attempts 1 to 3 run, and after a third failure 3 > 2 returns that last result.
            if (attempt > plan.Strategy.MaxRetries)
            {
                return result;
            }
        }
    }

    private static async Task<DriverResult> ExecuteOnceAsync(IDriver driver, ExecutionPlan plan, CancellationToken cancellationToken)
    {
        // A new timer per attempt, so each retry gets the full Timeout.
        using var timeoutCts = new CancellationTokenSource(plan.Strategy.Timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            return await driver.ExecuteAsync(plan, linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return new DriverResult(
                DriverResultStatus.Timeout,
                null,
                $"Execution of plan for command '{plan.CommandId}' timed out after {plan.Strategy.Timeout}.",
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's cancellation ends the plan; it is not a failure to retry.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a Fail result, which the loop retries.
            return new DriverResult(
                DriverResultStatus.Fail,
                null,
                ex.Message,
                DateTimeOffset.UtcNow);
        }
    }
}
