/*
 * Reports that game startup readiness went unacknowledged, with a fixed error code and message.
 */
namespace Alderel.ProductRuntime;
public sealed class StartupObservationTimeoutException : TimeoutException
{
    public const string ErrorCode="startup_observation_timeout";
    public StartupObservationTimeoutException() : base("Game startup readiness was not acknowledged; the owned game remains running") {}
}
