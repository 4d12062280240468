using System.Collections.Generic;

/* Shape of the community list of pro players' settings. Any field may be
 * missing for a given player. */
public class ProViewmodel
{
    /// <summary>
    /// Missing fields deserialize to 0 or null, so 0 means unknown, not a real zero.
    /// </summary>
    public double Fov { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public int Presetpos { get; set; }
}

public class ProPlayer
{
    public string Nick { get; set; }
    public string Nome { get; set; }
    public string Time { get; set; }
    public string Fonte { get; set; }
    public string Conferido { get; set; }
    public int Dpi { get; set; }
    public double Sens { get; set; }
    public double Zoom { get; set; }
    public int Hz { get; set; }
    /// <summary>
    /// This is a crosshair code in CS or CSGO- form, as CrosshairCode.Decode reads it.
    /// </summary>
    public string Mira { get; set; }     // the crosshair code
    /// <summary>
    /// This is null when the player's entry has no viewmodel.
    /// </summary>
    public ProViewmodel Viewmodel { get; set; }
    public string Resolucao { get; set; }
    public string Proporcao { get; set; }
    public string Escala { get; set; }
    public string Opcoes { get; set; }
}

public class ProList
{
    public string Atualizado { get; set; }
    /// <summary>
    /// This may be null when the list has no players field.
    /// </summary>
    public List<ProPlayer> Jogadores { get; set; }
}
