using System.Collections.Generic;
using System.Linq;

// A análise antes de apagar (StorageManager.Scan): por categoria, os arquivos achados e quanto
// ocupam. StorageManager.Execute apaga exatamente os arquivos desta lista, nada que não foi mostrado.
public class CleanupPreview
{
    public int MinAgeDays { get; set; }
    public List<CleanupCategory> Categories { get; set; }
    public long Bytes { get { return Categories.Sum(c => c.Bytes); } }
    public int Files { get { return Categories.Sum(c => c.Files); } }
    public CleanupPreview() { Categories = new List<CleanupCategory>(); }
}

// Uma categoria da análise (por exemplo "user-temp"), com o nome mostrado na tela.
public class CleanupCategory
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int Files { get; set; }
    public long Bytes { get; set; }
    /// <summary>
    /// Partial marks Files and Bytes as possibly below the truth: some folder could not be read
    /// (usually for want of administrator rights).
    /// </summary>
    public bool Partial { get; set; }
    /// <summary>
    /// The folders that exist on this PC, and the files found in them, in the order found.
    /// </summary>
    public List<string> Roots { get; set; }
    public List<string> Paths { get; set; }
    public CleanupCategory() { Roots = new List<string>(); Paths = new List<string>(); }
}
