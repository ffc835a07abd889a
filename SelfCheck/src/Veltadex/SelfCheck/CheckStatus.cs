/*
 * Outcomes a check item can take, from passing to not completed.
 */
namespace Veltadex.SelfCheck;

public enum CheckStatus
{
    Pass,
    Warning,
    Error,
    Incomplete
}
