/*
 * Turns the fixed Games table into one optional WindowsSetting per game, marked as needing
 * administrator rights. Append walks the table in order, builds the pt-BR name and summary from
 * the game's display name, and registers English versions of them through AppLanguage. It attaches
 * one On and one Off registry operation per executable. On writes DWORD 3 under that executable's
 * PerfOptions key and Off deletes the same value, so both arrays line up with Exes index by index.
 * EnglishName translates only the few Portuguese fragments that appear in display names.
 */
using System.Collections.Generic;
using System.Linq;

/*
 * One optional setting per game that gives it High CPU priority. It uses
 * the IFEO key that Windows reads when a program starts
 * (HKLM, ...\Image File Execution Options\<exe>\PerfOptions,
 * CpuPriorityClass = 3). Turning the setting off deletes the value, which
 * brings back Normal priority.
 */
internal static class GamePriority
{
    /// <summary>
    /// Pt-BR heading shared by every game setting; Append registers both this text and its
    /// upper-case form with English text.
    /// </summary>
    internal const string Group = "Prioridade de CPU por jogo";
    /// <summary>
    /// Ends with a backslash so On and Off can append the executable name directly, giving Ifeo +
    /// exe + "\PerfOptions".
    /// </summary>
    internal const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    /// <summary>
    /// Given to every game setting as its Source.
    /// </summary>
    private const string Doc = "https://learn.microsoft.com/en-us/windows/win32/procthread/scheduling-priorities";

    /// <summary>
    /// One table row: Id goes into the setting id, Name into the shown texts, and Exes into the
    /// registry operations and search aliases.
    /// </summary>
    internal sealed class Game
    {
        internal string Id;
        internal string Name;
        internal string[] Exes;
    }

    /// <summary>
    /// Short factory so the Games table stays one line per game; params lets a row list any number
    /// of executables.
    /// </summary>
    private static Game G(string id, string name, params string[] exes)
    {
        return new Game { Id = id, Name = name, Exes = exes };
    }

    /// <summary>
    /// Settings are appended in this order. Id becomes part of the setting Id, so two rows with the
    /// same Id would yield two settings with one Id. A row with several executables still yields a
    /// single setting that writes every listed exe.
    /// </summary>
    internal static readonly Game[] Games =
    {
        G("apex", "Apex Legends", "r5apex.exe", "r5apex_dx12.exe"),
        G("arena-breakout", "Arena Breakout", "ArenaBreakout.exe"),
        G("arma-reforger", "Arma Reforger", "ArmaReforger.exe", "ArmaReforgerSteam.exe"),
        G("assetto-corsa", "Assetto Corsa", "acs.exe"),
        G("battlefield", "Battlefield (1, 3, 4, Hardline, V, 2042 e 6)", "bf1.exe", "bf3.exe", "bf4.exe", "bfh.exe", "bfv.exe", "BF2042.exe", "BF6.exe"),
        G("beamng", "BeamNG.drive", "BeamNG.drive.exe", "BeamNG.drive.x64.exe"),
        G("blood-strike", "Blood Strike", "BloodStrike.exe"),
        G("brawlhalla", "Brawlhalla", "Brawlhalla.exe"),
        G("cod", "Call of Duty (Warzone, Black Ops 6 e 7)", "cod.exe", "codbo6.exe", "codbo7.exe"),
        G("cod-black-ops", "Call of Duty: Black Ops II, III, 4 e Cold War", "t6mp.exe", "blackops3.exe", "blackops4.exe", "BlackOpsColdWar.exe"),
        G("chivalry-2", "Chivalry 2", "Chivalry2-Win64-Shipping.exe"),
        G("choo-choo-charles", "Choo-Choo Charles", "Charles.exe"),
        G("cs2", "Counter-Strike 2", "cs2.exe"),
        G("cult-of-the-lamb", "Cult of the Lamb", "CultOfTheLamb.exe"),
        G("cuphead", "Cuphead", "Cuphead.exe"),
        G("cyberpunk", "Cyberpunk 2077", "Cyberpunk2077.exe"),
        G("dayz", "DayZ", "DayZ.exe", "DayZ_x64.exe"),
        G("dead-by-daylight", "Dead by Daylight", "DeadByDaylight-Win64-Shipping.exe"),
        G("ea-fc", "EA SPORTS FC 26", "FC26.exe"),
        G("euro-truck", "Euro Truck Simulator 1 e 2", "eurotrucks.exe", "ets2.exe"),
        G("farming-simulator", "Farming Simulator 22 e 25", "FarmingSimulator2022.exe", "FarmingSimulator2022Game.exe", "FarmingSimulator2025.exe", "FarmingSimulator2025Game.exe"),
        G("fivem", "FiveM", "FiveM_b2372_GTAProcess.exe"),
        G("fortnite", "Fortnite", "FortniteClient-Win64-Shipping.exe"),
        G("free-fire-bluestacks", "Free Fire e outros jogos no BlueStacks", "HD-Player.exe"),
        G("genshin", "Genshin Impact", "GenshinImpact.exe"),
        G("god-of-war", "God of War e God of War Ragnarök", "GoW.exe", "GoWRagnarok.exe"),
        G("gta-v", "GTA V", "GTA5.exe"),
        G("hell-let-loose", "Hell Let Loose", "HLL.exe", "HLL-Win64-Shipping.exe"),
        G("hitman", "Hitman: World of Assassination", "HITMAN3.exe"),
        G("hollow-knight", "Hollow Knight", "hollow_knight.exe"),
        G("identity-v", "Identity V", "dwrg.exe"),
        G("league", "League of Legends", "League of Legends.exe"),
        G("marvel-rivals", "Marvel Rivals", "MarvelRivals.exe"),
        G("minecraft-bedrock", "Minecraft (Bedrock, versão da Microsoft Store)", "Minecraft.Windows.exe"),
        G("minecraft-java", "Minecraft Java (vale para todo programa Java)", "javaw.exe", "java.exe"),
        G("mta", "MTA e GTA San Andreas", "Multi Theft Auto.exe", "gta_sa.exe"),
        G("my-summer-car", "My Summer Car", "mysummercar.exe"),
        G("overwatch", "Overwatch 2", "Overwatch.exe"),
        G("path-of-exile", "Path of Exile 1 e 2", "PathOfExile_x64.exe", "PathOfExile2.exe"),
        G("payday-2", "PAYDAY 2", "payday2_win32_release.exe"),
        G("point-blank", "Point Blank", "PointBlank.exe"),
        G("project-zomboid", "Project Zomboid", "ProjectZomboid64.exe"),
        G("pubg", "PUBG: Battlegrounds", "TslGame.exe"),
        G("rainbow-six", "Rainbow Six Siege", "RainbowSix.exe", "RainbowSix_Vulkan.exe"),
        G("red-dead-2", "Red Dead Redemption 2", "RDR2.exe"),
        G("resident-evil", "Resident Evil 2, 4 (remakes) e Village", "re2.exe", "re4.exe", "re8.exe"),
        G("roblox", "Roblox", "RobloxPlayerBeta.exe"),
        G("rocket-league", "Rocket League", "RocketLeague.exe"),
        G("rust", "Rust", "RustClient.exe"),
        G("skate", "skate.", "Skate.exe"),
        G("star-citizen", "Star Citizen", "StarCitizen.exe"),
        G("street-fighter-6", "Street Fighter 6", "StreetFighter6.exe"),
        G("stumble-guys", "Stumble Guys", "StumbleGuys.exe"),
        G("terraria", "Terraria", "Terraria.exe"),
        G("the-isle", "The Isle", "TheIsleClient-Win64-Shipping.exe"),
        G("the-last-of-us", "The Last of Us Parte I e II", "tlou-i.exe", "tlou-ii.exe"),
        G("throne-and-liberty", "Throne and Liberty", "TL.exe"),
        G("ultrakill", "ULTRAKILL", "ULTRAKILL.exe"),
        G("valorant", "Valorant", "VALORANT-Win64-Shipping.exe"),
        G("war-thunder", "War Thunder", "aces.exe")
    };

    /// <summary>
    /// Builds the write for one executable: HKLM, Ifeo + exe + "\PerfOptions", value
    /// CpuPriorityClass as DWORD 3, which the Technical text labels High.
    /// </summary>
    private static RegOp On(string exe)
    {
        return new RegOp
        {
            Hive = "HKEY_LOCAL_MACHINE",
            Key = Ifeo + exe + "\\PerfOptions",
            Name = "CpuPriorityClass",
            Data = "3",
            Kind = "DWord"
        };
    }

    /// <summary>
    /// Uses the same hive, key and value name as On so it targets exactly what On wrote; Delete
    /// removes CpuPriorityClass rather than writing Data, which is empty.
    /// </summary>
    private static RegOp Off(string exe)
    {
        return new RegOp
        {
            Hive = "HKEY_LOCAL_MACHINE",
            Key = Ifeo + exe + "\\PerfOptions",
            Name = "CpuPriorityClass",
            Data = "",
            Kind = "DWord",
            Delete = true
        };
    }

        internal static string EnglishName(string name)
        {
            return name
                .Replace(" e outros jogos no ", " and other games on ")
                .Replace("versão da Microsoft Store", "Microsoft Store version")
                .Replace("vale para todo programa Java", "applies to every Java program")
                .Replace(" Parte ", " Part ")
                .Replace(" e ", " and ");
        }

        /// <summary>
        /// Adds one setting per game to the end of list, in Games order, and registers the English
        /// texts as a side effect.
        /// </summary>
        internal static void Append(List<WindowsSetting> list)
        {
            AppLanguage.Register(Group, "CPU priority per game");
            // Registered as its own entry so the upper-case heading text also has an English form.
            AppLanguage.Register(Group.ToUpperInvariant(), "CPU PRIORITY PER GAME");
            foreach (Game g in Games)
            {
                // Built from the pt-BR display name; this exact string is the key registered for
                // translation below.
                string name = "Prioridade alta para " + g.Name;
                string summary = "Faz o Windows abrir " + g.Name + " já com prioridade de CPU Alta, à frente de programas em segundo plano. Ajuda quando o processador está no limite (menos quedas de quadros com navegador, Discord ou gravação abertos); com CPU sobrando a diferença é pequena. Vale na próxima vez que o jogo abrir. Alguns jogos e anti-cheats redefinem a própria prioridade.";
                AppLanguage.Register(name, "High priority for " + EnglishName(g.Name));
                // The English text goes through EnglishName so display names with Portuguese
                // joiners also read in English; this sentence and the pt-BR summary above must be
                // edited together.
                AppLanguage.Register(summary, "Makes Windows start " + EnglishName(g.Name) + " with High CPU priority, ahead of background programs. It helps when the processor is maxed out (fewer frame drops with a browser, Discord or recording open); with spare CPU the difference is small. Takes effect the next time the game opens. Some games and anti-cheats reset their own priority.");
                // Id is "set-game-priority-" plus the game Id, so Id "x" gives
                // "set-game-priority-x". On and Off map Exes in order, so a game with three
                // executables gets three writes and three deletes. Aliases hold every exe name
                // plus search words and the display name, so a search by executable finds the row.
                list.Add(new WindowsSetting
                {
                    Id = "set-game-priority-" + g.Id,
                    Panel = "Jogos",
                    Group = Group,
                    Name = name,
                    Summary = summary,
                    Risk = "opcional",
                    Recommended = "",
                    Source = Doc,
                    Administrator = true,
                    Technical = "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\<executável>\\PerfOptions · CpuPriorityClass (3 = Alta · apagar = Normal, o padrão) · " + string.Join(", ", g.Exes),
                    Aliases = g.Exes.Concat(new[] { "prioridade", "priority", "CpuPriorityClass", g.Name }).ToArray(),
                    On = g.Exes.Select(On).ToArray(),
                    Off = g.Exes.Select(Off).ToArray(),
                    DefaultOn = false
                });
            }
        }
}
