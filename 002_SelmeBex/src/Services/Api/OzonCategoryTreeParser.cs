using System.Text.Json;

namespace SelmeBex.Services.Api;

/// <summary>One product type of the Ozon category tree with the path of categories above it.</summary>
internal sealed record OzonCategoryLeaf(long CategoryId, long TypeId, string Name, string Path, bool Disabled);

/// <summary>
/// Flattens the v1/description-category/tree answer into its product types. A type belongs to the
/// nearest category above it, and it counts as disabled when it or any category above it is.
/// </summary>
internal static class OzonCategoryTreeParser
{
    public static IReadOnlyList<OzonCategoryLeaf> Parse(JsonElement root)
    {
        var leaves = new List<OzonCategoryLeaf>();
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out var result)
            && result.ValueKind == JsonValueKind.Array)
            Walk(result, 0, [], false, leaves);
        return leaves;
    }

    private static void Walk(JsonElement nodes, long categoryId, List<string> path, bool disabled, List<OzonCategoryLeaf> leaves)
    {
        foreach (var node in nodes.EnumerateArray().Where(node => node.ValueKind == JsonValueKind.Object))
        {
            var nodeDisabled = disabled || node.TryGetProperty("disabled", out var flag) && flag.ValueKind == JsonValueKind.True;
            if (Number(node, "type_id") is > 0 and var typeId)
            {
                leaves.Add(new OzonCategoryLeaf(categoryId, typeId, Text(node, "type_name"), string.Join(" → ", path), nodeDisabled));
                continue;
            }

            path.Add(Text(node, "category_name"));
            if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                Walk(children, Number(node, "description_category_id") is > 0 and var id ? id : categoryId, path, nodeDisabled, leaves);
            path.RemoveAt(path.Count - 1);
        }
    }

    private static long Number(JsonElement node, string name)
        => node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : 0;

    private static string Text(JsonElement node, string name)
        => node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
}
