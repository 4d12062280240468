/// <summary>
/// One Steam account from loginusers.vdf, with what its localconfig.vdf says (Cs2.ReadAccounts).
/// </summary>
public class SteamAccount
{
    /// <summary>SteamID64 as written in loginusers.vdf ("7656119...").</summary>
    public string Id64 { get; set; }
    /// <summary>Account id: the folder number under userdata.</summary>
    public long Id3 { get; set; }
    public string Name { get; set; }
    /// <summary>The account Steam logged in with last.</summary>
    public bool MostRecent { get; set; }
    /// <summary>userdata\&lt;Id3&gt;\config\localconfig.vdf was found.</summary>
    public bool HasConfig { get; set; }
    /// <summary>CS2 launch options of this account, or null when none are set.</summary>
    public string LaunchOptions { get; set; }
}
