/* Um item de estado do auditor. */
public class AuditCheck
{
  /// <summary>
  /// Every member is a plain auto-property with no checks, so each string stays null until a caller
  /// assigns it.
  /// </summary>
  public string Id { get; set; }
  public string Area { get; set; }
  public string Name { get; set; }
  public string Status { get; set; }
  public string Read { get; set; }
  public string Advice { get; set; }
  public string Source { get; set; }
  public string FixPage { get; set; }
}
