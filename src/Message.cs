namespace TooManyLagsStandalone;

/// <summary>
/// Values are implicit, Hello = 0 through TextEdit = 22, so inserting or reordering members shifts
/// every later number.
/// </summary>
internal enum Message
{
    Hello,
    Welcome,
    Ping,
    Pong,
    Prepare,
    Prepared,
    Commit,
    Result,
    Wake,
    Target,
    Cancel,
    Policy,
    Forward,
    ActivationCheck,
    Activated,
    Status,
    Ready,
    ReadyResult,
    ReadyLost,
    Relay,
    ConfigRequest,
    ConfigReply,
    TextEdit,
}
