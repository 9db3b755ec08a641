using Microsoft.Extensions.Logging;

namespace Pelratix.Client;

/// <summary>
/// Work that runs on while its caller goes on: nothing waits for it, and what goes wrong in it is
/// written to the log rather than lost or thrown at whoever happens to be there.
/// </summary>
public static partial class Background
{
    /// <summary>Lets <paramref name="work"/> run on; a failure is logged under <paramref name="what"/>.</summary>
    public static void Forget(Task work, ILogger log, string what) => _ = AttemptAsync(work, log, what);

    /// <summary>Waits for <paramref name="work"/>; a failure is logged under <paramref name="what"/> and goes no further.</summary>
    public static async Task AttemptAsync(Task work, ILogger log, string what)
    {
        // A cancelled task ends quietly: cancellation is how such work is stopped, so it is
        // neither logged nor passed on.
        try
        {
            await work;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Failed(log, what, exception);
        }
    }

    /// <summary>
    /// Any other failure becomes one warning named by its caller's description, and the exception
    /// stops there.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "{What} failed")]
    private static partial void Failed(ILogger log, string what, Exception exception);
}
