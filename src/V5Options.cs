/// <summary>As regras de compatibilidade que um item do catálogo traz consigo.</summary>
internal static class V5Options
{
    /// <summary>A item blocked by its own catalogue gives its reason; null when compatible.</summary>
    internal static string Compatibility(Item item, Machine machine)
    {
        return item == null || string.IsNullOrEmpty(item.Blocked) ? null : item.Blocked;
    }
}
