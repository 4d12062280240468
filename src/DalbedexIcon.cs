/// <summary>
/// The vector icons of the app. Each name is the key of its shape in the embedded icon list
/// (DalbedexIcons reads "BelmeLix.Icons.txt"), so the names must not change.
/// </summary>
internal enum DalbedexIcon
{
    None, AlertTriangle, Archive, Bolt, Catalog, CheckCircle, Circuitry, Cleanup, Close, Detective, Gamepad, Gauge,
    Heartbeat, Info, Joystick, Memory, Monitor, Palette, PieChart, Pin, Restore, Rocket, Scan, Search, Signal, Startup,
    Thermometer, Wifi, WindowsLogo
}
