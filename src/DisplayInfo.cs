// Um monitor ligado ao PC, como entra no checkup (CheckupInput.Displays).
public class DisplayInfo
{
}
