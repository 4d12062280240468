/// <summary>
/// Um componente da lista de Runtimes.All: Kind é "exe", "msi", "directx", "feature" ou "info"; Year é "v14",
/// o ano de quatro dígitos do Visual C++, o prefixo da versão do .NET ("8." ou "10.") ou vazio; SizeMb é o tamanho
/// aproximado do download.
/// </summary>
internal class RuntimeComponent {
    public string Id, Name, Group, Detail, Url, Arguments, Kind, Year, Arch;
    public int SizeMb;
}
