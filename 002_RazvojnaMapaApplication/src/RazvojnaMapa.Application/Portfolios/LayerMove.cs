/*
 * Enumerates layer-order moves: one step forward or backward, or all the way to the front or back.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum LayerMove
{
    Forward,
    Backward,
    Front,
    Back,
}
