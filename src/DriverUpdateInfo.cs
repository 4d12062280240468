// Uma atualização de driver oferecida pelo Windows Update: classe do driver
// (Display, Net, ...) e título. DriverWatch.IsVideo separa as de vídeo.
public class DriverUpdateInfo
{
    public string DriverClass { get; set; }
    public string Title { get; set; }
}
