/*
 * Enumerates validation failures, such as missing, overlong or invalid text, email, date and
 * guardian-count problems.
 */
namespace RazvojnaMapa.Application.Workspaces;

public enum ValidationProblem
{
    Required,
    TooLong,
    InvalidText,
    InvalidEmail,
    InvalidDateRange,
    OutsideYear,
    InFuture,
    TooManyGuardians,
    ChildrenOutsideYear,
}
