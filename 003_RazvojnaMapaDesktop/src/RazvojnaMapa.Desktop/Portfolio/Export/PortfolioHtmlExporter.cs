using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Domain.Children;
using RazvojnaMapa.Domain.Materials;
using RazvojnaMapa.Domain.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

internal enum ImageProblem { None, Missing, Unreadable }
