/*
 * Result enums for the chart-diagram, data and QApp lookups, each of which includes a NotFound
 * case.
 */
namespace Syrilio.Cruscotti;

public enum ChartDiagramOutcome
{
    Ok,
    NotFound,
    NoChart,
    Conflict,
}

public enum DataOutcome
{
    NotFound,
    NotQuery,
    Ok,
}

public enum QappOutcome
{
    NotFound,
    NotQapp,
    Ok,
}
