/*
 * Distinguishes the two update operations: checking and installing.
 */
namespace RazvojnaMapa.Application.Updates;

public enum UpdateOperation
{
    Check,
    Install,
}
