/*
 * Turns database rows, given as dictionaries keyed by column name, into records drawn on a
 * workflow canvas. Each node gets a terminator or process shape from its block type and a
 * multi-line label built from the step description, an executor label and a MULTI marker. Each
 * edge carries its flow id, the ids of the steps it joins, result text and routing points.
 * WorkflowGraph bundles nodes and edges with the current and multiple step ids, while
 * WorkflowGraphForm holds node and edge forms under an optional graph version.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

// Data shapes for the workflow canvas:
//   { nodes: [{ id, x, y, width, height, type, kind, text, multiple }],
//     edges: [{ id, from, to, text, fromPointIndex, toPointIndex, points }],
//     currentStepIds: [..], multipleStepIds: [..] }

public sealed record WkfNode(
    string Id, double X, double Y, double Width, double Height,
    string Type, string Kind, string Text, bool Multiple)
{
    public static WkfNode FromRow(IDictionary<string, object> r)
    {
        // Kind "S" marks a start block and "E" an end block; both become terminators, and any
        // other kind becomes a process.
        string kind = Cols.Str(r, "BLOCKTYPE") ?? "";
        bool start = kind == "S";
        bool end = kind == "E";

        string text = BuildText(kind, Cols.Str(r, "STEP_DESCRIPTION") ?? "", r);

        // When a column yields no value, position falls back to 0, size to 1.5 by 1.0, and the id
        // to "0".
        return new WkfNode(
            Id: Cols.IntOr(r, "ID_STEP", 0).ToString(),
            X: Cols.Dbl(r, "X") ?? 0,
            Y: Cols.Dbl(r, "Y") ?? 0,
            Width: Cols.Dbl(r, "WIDTH") ?? 1.5,
            Height: Cols.Dbl(r, "HEIGHT") ?? 1.0,
            Type: start || end ? "terminator" : "process",
            Kind: kind,
            Text: text,
            Multiple: Cols.IsY(r, "MULTIPLE"));
    }

    /// <summary>
    /// Start and end blocks show only their title. For example, title "Approve", executor type "R"
    /// and MULTIPLE set give "Approve\n(Responsabile)\nMULTI".
    /// </summary>
    private static string BuildText(string kind, string title, IDictionary<string, object> r)
    {
        if (kind == "S" || kind == "E")
            return title;

        string exec = ExecutorLabel(r);
        if (Cols.IsY(r, "MULTIPLE"))
            exec = exec.Length == 0 ? "MULTI" : exec + "\nMULTI";

        if (exec.Length == 0)
            return title;
        return title.Length == 0 ? exec : title + "\n" + exec;
    }

    private static string ExecutorLabel(IDictionary<string, object> r)
    {
        string type = Cols.Str(r, "EXECUTOR_TYPE") ?? "";
        // For "M", a non-empty executor name is shown in parentheses. Without a name, a multiple
        // step gets an empty label, so only MULTI shows, and any other step gets "(Sel.
        // esecutore)".
        return type switch
        {
            "R" => "(Responsabile)",
            "P" => "(Rif. Personale)",
            "I" => "(Utente inserimento)",
            "M" => Cols.Str(r, "EXECUTOR_NAME") is { Length: > 0 } n ? $"({n})" : (Cols.IsY(r, "MULTIPLE") ? "" : "(Sel. esecutore)"),
            _ => "",
        };
    }
}

public sealed record WkfEdge(
    string Id, string From, string To, string Text,
    int FromPointIndex, int ToPointIndex, string Points)
{
    public static WkfEdge FromRow(IDictionary<string, object> r)
    {
        // If ID_NEXT_STEP is missing or null, To is left null even though its type is
        // non-nullable, so readers of To must allow for null.
        bool hasNext = r.TryGetValue("ID_NEXT_STEP", out object? n) && n is not null;
        // Absent point indexes become -1.
        return new WkfEdge(
            Id: Cols.IntOr(r, "ID_FLOW", 0).ToString(),
            From: Cols.IntOr(r, "ID_STEP", 0).ToString(),
            To: hasNext ? Cols.IntOr(r, "ID_NEXT_STEP", 0).ToString() : null!,
            Text: Cols.Str(r, "RESULT_DESCRIPTION") ?? "",
            FromPointIndex: Cols.IntOr(r, "FROM_POINT_INDEX", -1),
            ToPointIndex: Cols.IntOr(r, "TO_POINT_INDEX", -1),
            Points: Cols.Str(r, "POINTS") ?? "");
    }
}

public sealed record WorkflowGraph(
    string Title, List<WkfNode> Nodes, List<WkfEdge> Edges,
    List<string> CurrentStepIds, List<string> MultipleStepIds,
    string? GraphVersion = null);

public sealed record WorkflowGraphForm(string? GraphVersion, List<WfNodeForm> Nodes, List<WfEdgeForm> Edges);
