// Um monitor ligado ao PC, como entra no checkup (CheckupInput.Displays): o nome, os Hz em uso
// e os Hz mais altos que ele aceita na resolução atual.
public class DisplayInfo
{
    public string Name;
    public int Hz;
    public int MaxHz;
}
