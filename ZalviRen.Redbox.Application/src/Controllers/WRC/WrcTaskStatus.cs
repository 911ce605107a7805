/*
 * Task outcomes: negative values are specific failures, 0 is success and 1 is in progress, while
 * Error and Success alias Failed and Succeeded.
 */
namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public enum WrcTaskStatus
    {
        FailedToDiscoverNetwork = -5,
        FailedToVerifyPasscode = -4,
        FailedToParsePasscode = -3,
        ConfiguratorConnectionFailure = -2,
        Failed = -1,
        Error = Failed,
        Succeeded = 0,
        Success = Succeeded,
        InProgress = 1
    }
}
