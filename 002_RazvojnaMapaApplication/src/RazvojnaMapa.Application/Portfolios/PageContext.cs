using System;

namespace RazvojnaMapa.Application.Portfolios;

/// Context for a page: the year, group, group type and age the portfolio is for, and the generation date.
public sealed record PageContext(string YearLabel, string GroupName, string GroupType,
    string Age, DateOnly Generated);
