/*
 * Five reasons a recording can stop, from user request to error.
 */
namespace ClipFit.App.Models;

public enum StopReason
{
    UserRequested,
    TargetDurationReached,
    SizeLimitReached,
    SourceLost,
    Error
}
