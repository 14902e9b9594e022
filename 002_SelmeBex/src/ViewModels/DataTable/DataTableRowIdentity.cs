namespace SelmeBex.ViewModels.DataTable;

/// <summary>
/// Namespaces for synthetic row keys, so a group row key can never equal a product row key.
/// </summary>
public static class DataTableRowIdentity
{
    public const string DashboardProductGroupNamespace = "dashboard-group";
}

/// <summary>
/// Joins key parts with the unit-separator character, which ids do not contain.
/// </summary>
public static class OperationalKeys
{
    public static string Combine(params string[] parts) => string.Join('\u001F', parts);
}
