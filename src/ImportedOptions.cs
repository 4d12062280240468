/// <summary>As regras de compatibilidade dos itens importados.</summary>
internal static class ImportedOptions
{
    /// <summary>An item marked unavailable is refused; null when compatible.</summary>
    internal static string Compatibility(Item item, Machine machine)
    {
        return item == null || item.Available ? null : "Indisponível neste PC.";
    }
}
