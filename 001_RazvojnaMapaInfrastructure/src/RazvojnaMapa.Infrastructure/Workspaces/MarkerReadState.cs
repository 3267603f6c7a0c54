/*
 * Four outcomes of reading a marker, including a newer-format case.
 */
namespace RazvojnaMapa.Infrastructure.Workspaces;

internal enum MarkerReadState
{
    Ok,
    Missing,
    Unreadable,
    NewerFormat,
}
