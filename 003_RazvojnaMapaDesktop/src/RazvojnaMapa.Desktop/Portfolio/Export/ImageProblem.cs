/*
 * Sorts an image into no problem, missing, or unreadable; it is visible only inside this assembly.
 */
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal enum ImageProblem { None, Missing, Unreadable }
