/*
 * Plain data holder for one repair step's name, result and level.
 */
using System.Security.Principal;

public class RepairStep
{
  public string Name { get; set; }
  public string Result { get; set; }
  public string Level { get; set; }
  public RepairStep() { }
}
