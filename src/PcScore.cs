using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

internal static class Tutorial
{
	// O passo a passo aparece sozinho no primeiro uso real (nunca concluiu nem tem histórico).
	internal static bool ShouldShow(bool done, bool hasHistory)
	{
		// Having any history counts as past use, so the walkthrough is skipped even if it was
		// never finished.
		return !done && !hasHistory;
	}

	internal static TutorialStep[] Steps(bool en)
	{
		return new TutorialStep[]
		{
			new TutorialStep { Page = "Painel",
				Title = AppLanguage.Pick(en, "1 de 3 · Tudo começa no Início", "1 of 3 · Everything starts at Home"),
				Text = AppLanguage.Pick(en, "O Início mostra o PC e tem a Otimização total: ela lê o estado do Windows, mostra o que muda e aplica com uma confirmação. Ao lado ficam Analisar computador, Escolher ajustes, Personalizar Windows e o Histórico.",
					"Home shows the PC and has Total optimization: it reads the Windows state, shows what changes and applies with one confirmation. Next to it are Analyze computer, Choose settings, Customize Windows and History."),
				Button = AppLanguage.Pick(en, "Ir para o Início", "Go to Home") },
			new TutorialStep { Page = "Modo jogo automático",
				Title = AppLanguage.Pick(en, "2 de 3 · Na hora de jogar", "2 of 3 · While you play"),
				Text = AppLanguage.Pick(en, "Ligue o Modo jogo automático: quando um jogo abre, o app prepara o PC e desfaz tudo quando ele fecha. Em Perfis de jogos dá para limitar o FPS por jogo (NVIDIA), e o Monitor na tela mostra FPS, temperatura e ping.",
					"Turn on automatic Game Mode: when a game opens, the app prepares the PC and undoes everything when it closes. In Game profiles you can cap FPS per game (NVIDIA), and the On-screen monitor shows FPS, temperature and ping."),
				Button = AppLanguage.Pick(en, "Abrir Modo jogo", "Open Game Mode") },
			new TutorialStep { Page = "Histórico",
				Title = AppLanguage.Pick(en, "3 de 3 · Tudo pode ser desfeito", "3 of 3 · Everything can be undone"),
				Text = AppLanguage.Pick(en, "Toda mudança vai para o Histórico com backup do valor anterior: um clique desfaz. Use o Benchmark antes e depois para ver o ganho medido no seu PC, e o Checkup RAM e disco se os jogos travarem.",
					"Every change goes to History with a backup of the previous value: one click undoes it. Use the Benchmark before and after to see the gain measured on your PC, and the RAM and disk checkup if games crash."),
				Button = AppLanguage.Pick(en, "Abrir Histórico", "Open History") }
		};
	}
}

internal static class ShaderCache
{
	// Pastas de cache de shaders deixadas por jogos e drivers.
	internal static readonly string[] Categories = { "shaders", "gpu-shader-cache" };

	// Uma impressão do driver que atende cada placa.
	internal static string DriverKey(GpuDriverReport report)
	{
		if (report == null || report.Adapters == null) return "";
		// Sorting with ordinal order makes the key independent of the order in which the adapters
		// are listed, so the same drivers always produce the same string and are not reported as a
		// change.
		return string.Join(";", report.Adapters.Select(a => (a.Name ?? "") + "=" + (a.Version ?? "")).OrderBy(x => x, StringComparer.Ordinal).ToArray());
	}

	// Driver só conta como mudado quando os dois lados tinham uma impressão e divergem;
	// a primeira leitura (saved vazio) é o baseline, não é driver novo.
	internal static bool DriverChanged(string saved, string current)
	{
		// An empty current value, meaning the adapters could not be read, is never treated as a
		// change either.
		return !string.IsNullOrEmpty(saved) && !string.IsNullOrEmpty(current) && saved != current;
	}

	internal static string Result(int files, long bytes, bool en)
	{
		if (files == 0) return AppLanguage.Pick(en, "O cache de shaders já estava limpo.", "Shader cache is already clean.");
		// Below 10 MB one decimal place is kept so that small caches do not show as "0 MB".
		// InvariantCulture keeps the dot as separator in both languages. Example: 3,670,016 bytes
		// gives "3.5", while 52,428,800 gives "50".
		string mb = (bytes / 1048576.0).ToString(bytes < 10L * 1048576 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture);
		return AppLanguage.Format(en,
			"{0} arquivos do cache de shaders apagados ({1} MB). A primeira partida pode carregar um pouco mais devagar enquanto os shaders são refeitos.",
			"{0} shader cache files removed ({1} MB). The first match may load a bit slower while shaders are rebuilt.", files, mb);
	}
}

// Gargalo: numa amostra o GPU ficou no limite (placa é o limite) ou o núcleo mais
// ocupado perto do máximo (processador é o limite).
public class BottleneckSample
{
	public double? Gpu { get; set; }
	public double? MaxCore { get; set; }
}

internal static class Bottleneck
{
	internal const string Gpu = "gpu";
	internal const string Cpu = "cpu";
	internal const string Neither = "nenhum";
	internal const string Mixed = "misto";
	internal const int MinSamples = 6;

	// Ocupação = tempo em modo kernel + usuário, descontando o ocioso. Dpc e Interrupt já contam
	// dentro do Kernel, então ficam de fora para não dobrar.
	[StructLayout(LayoutKind.Sequential)]
	private struct CoreTimes
	{
		public long Idle, Kernel, User, Dpc, Interrupt;
		public uint InterruptCount;
	}

	[DllImport("ntdll.dll")]
	private static extern int NtQuerySystemInformation(int kind, [Out] CoreTimes[] buffer, int length, out int returned);

	// Pura e testável. O veredito só conta se pelo menos metade das amostras medidas
	// concordou (com menos de MinSamples medidas: null, não diagnosticado). "misto" = nenhum
	// dos casos teve maioria, então o gargalo alternou durante a partida.
	internal static string Classify(IList<BottleneckSample> samples)
	{
		// Samples missing either reading are dropped before MinSamples is checked, so it counts
		// only full measurements.
		List<BottleneckSample> m = (samples ?? new List<BottleneckSample>())
			.Where(s => s != null && s.Gpu != null && s.MaxCore != null).ToList();
		if (m.Count < MinSamples) return null;
		// GPU at 90% or more counts as a graphics card limit no matter what the processor did, so
		// GPU wins when both are saturated.
		int gpu = m.Count(s => s.Gpu.Value >= 90.0);
		// The CPU case requires the GPU to be under 80%. Samples with the GPU between 80 and 90
		// fall into no bucket but still count toward the majority, which pushes the result toward
		// "misto".
		int cpu = m.Count(s => s.Gpu.Value < 80.0 && s.MaxCore.Value >= 90.0);
		int none = m.Count(s => s.Gpu.Value < 80.0 && s.MaxCore.Value < 80.0);
		// Needed is half the measured samples, rounded up. Example: 7 samples need 4 and 6 samples
		// need 3, so a 3/3 split between GPU and CPU is decided by the order of the checks below.
		int need = (m.Count + 1) / 2;
		if (gpu >= need) return Gpu;
		if (cpu >= need) return Cpu;
		if (none >= need) return Neither;
		return Mixed;
	}

	internal static string Text(string kind, bool en)
	{
		switch (kind)
		{
			case Gpu:
				return AppLanguage.Pick(en, "Gargalo: placa de vídeo (ela ficou no limite; o processador sobrou). Para mais FPS, baixe a resolução ou a qualidade gráfica, ou ligue DLSS/FSR/XeSS.",
					"Bottleneck: graphics card (it was at the limit; the processor had room). For more FPS lower resolution or graphics quality, or turn on DLSS/FSR/XeSS.");
			case Cpu:
				return AppLanguage.Pick(en, "Gargalo: processador (um núcleo ficou no limite; a placa de vídeo sobrou). Feche apps em segundo plano e baixe opções que pesam na CPU: distância de visão, multidões, física e sombras.",
					"Bottleneck: processor (one core was at the limit; the graphics card had room). Close background apps and lower CPU-heavy options: view distance, crowds, physics, shadows quality.");
			case Neither:
				return AppLanguage.Pick(en, "Sem gargalo: nenhum dos dois ficou no limite. O FPS provavelmente está preso por limite de FPS, V-Sync ou pelo próprio jogo.",
					"No bottleneck: neither was at the limit. The FPS is likely held by an FPS cap, V-Sync or the game engine itself.");
			case Mixed:
				return AppLanguage.Pick(en, "O gargalo alternou entre processador e placa de vídeo durante a partida.",
					"Bottleneck alternated between processor and graphics card during the match.");
			default:
				return "";
		}
	}

	// Ocupação do núcleo mais ocupado entre os lógicos. A primeira chamada grava a linha de
	// base e retorna null ("sem dados").
	internal static double? MaxCoreUsage()
	{
		try
		{
			int n = Environment.ProcessorCount;
			CoreTimes[] cur = new CoreTimes[n];
			int size = Marshal.SizeOf(typeof(CoreTimes)) * n;
			int ret;
			// Information class 8 fills one CoreTimes per logical processor; a non-zero status
			// means no sample, and the previous baseline is kept so the next call can still
			// compare.
			if (NtQuerySystemInformation(8, cur, size, out ret) != 0) return null;
			// The new sample always becomes the baseline, even when this call returns null, so
			// usage is measured over the interval between two consecutive calls.
			CoreTimes[] prev = last;
			last = cur;
			// The first call, or a change in the processor count between calls, leaves nothing to
			// subtract from, so the result is "no data" rather than a misleading zero.
			if (prev == null || prev.Length != n) return null;
			return MaxBusy(prev, cur);
		}
		catch
		{
			return null;
		}
	}

	private static CoreTimes[] last;

	// Pura e testável: maior ocupação entre os núcleos da diferença entre duas amostras.
	private static double? MaxBusy(CoreTimes[] prev, CoreTimes[] cur)
	{
		double max = -1.0;
		for (int i = 0; i < prev.Length; i++)
		{
			// Kernel time already includes idle time, so total is kernel plus user and busy is
			// total minus idle. Example: kernel 600, user 400, idle 250 gives 750 of 1000, which
			// is 75%.
			long total = (cur[i].Kernel - prev[i].Kernel) + (cur[i].User - prev[i].User);
			long idle = cur[i].Idle - prev[i].Idle;
			// A core whose counters did not advance has no interval to measure and is skipped
			// instead of counting as idle.
			if (total > 0) max = Math.Max(max, Busy(idle, total));
		}
		// The -1 start value survives only when no core advanced, and that case is reported as
		// null.
		return max < 0.0 ? (double?)null : max;
	}

	internal static double Busy(long idle, long total)
	{
		// The result is clamped to 0..100 because counters sampled at slightly different moments
		// can make idle exceed total or drop below zero.
		return total > 0 ? Math.Max(0.0, Math.Min(100.0, 100.0 * (total - idle) / total)) : 0.0;
	}
}

// Captura para live: o app de transmissão disputa GPU e CPU com o jogo; a prioridade dele
// sobe um nível enquanto o modo está ligado.
internal static class StreamMode
{
	internal static readonly string[] Apps = new string[]
	{
		"obs64", "obs32", "obs", "Streamlabs OBS", "Streamlabs Desktop", "XSplit.Core", "TwitchStudio"
	};

	// Ids dos processos que o próprio app elevou.
	private static readonly HashSet<int> raised = new HashSet<int>();

	internal static bool IsStreamApp(string processName)
	{
		return Apps.Contains(processName ?? "", StringComparer.OrdinalIgnoreCase);
	}

	internal static int Raise()
	{
		int n = 0;
		foreach (Process p in Process.GetProcesses())
		{
			try
			{
				// Only processes that are currently Normal are raised, so a priority the user
				// already chose is left alone, and only the ids raised here are recorded for
				// Restore.
				if (IsStreamApp(p.ProcessName) && p.PriorityClass == ProcessPriorityClass.Normal)
				{
					p.PriorityClass = ProcessPriorityClass.AboveNormal;
					// Raise and Restore may run on different threads. The lock keeps the id set
					// consistent, and Restore takes a snapshot and clears it before touching any
					// process.
					lock (raised) raised.Add(p.Id);
					n++;
				}
			}
			catch
			{
			}
			finally
			{
				// Every Process returned by GetProcesses holds a handle and is disposed here,
				// including the ones that are not stream apps.
				if (p != null) p.Dispose();
			}
		}
		return n;
	}

	// Só rebaixa o que o próprio app elevou, e só se continuar acima do normal (não mexe na escolha do usuário).
	internal static void Restore()
	{
		int[] ids;
		lock (raised)
		{
			ids = raised.ToArray();
			raised.Clear();
		}
		foreach (int id in ids)
		{
			try
			{
				using (Process p = Process.GetProcessById(id))
				{
					// The name is checked again because an id may have been reused by another
					// process after the stream app closed. Only AboveNormal is lowered, so a later
					// change by the user is kept.
					if (IsStreamApp(p.ProcessName) && p.PriorityClass == ProcessPriorityClass.AboveNormal)
						p.PriorityClass = ProcessPriorityClass.Normal;
				}
			}
			catch
			{
			}
		}
	}

	internal static string Tip(bool en)
	{
		return AppLanguage.Pick(en,
			"No OBS use o codificador da placa de vídeo (NVENC, AMF ou QuickSync) e, no Windows 10/11, abra o OBS como administrador para ele manter prioridade na placa de vídeo enquanto o jogo usa 100%.",
			"In OBS use the graphics card encoder (NVENC, AMF or QuickSync) and, on Windows 10/11, run OBS as administrator so it keeps GPU priority while the game uses 100%.");
	}
}

// Atalhos globais do Windows: funcionam com o jogo em tela cheia, sem trocar de janela.
internal static class GameHotkeys
{
	/// <summary>
	/// These ids must be unique among the hotkeys registered on the same window, and the handler
	/// tells the shortcuts apart by them.
	/// </summary>
	internal const int GameModeId = 19527;
	internal const int QuietId = 19537;
	internal const uint Ctrl = 0x0002;
	internal const uint Shift = 0x0004;
	/// <summary>
	/// NoRepeat stops a held key combination from firing again on every auto-repeat, so the mode is
	/// not toggled back and forth.
	/// </summary>
	internal const uint NoRepeat = 0x4000;
	internal const uint KeyG = 0x47;
	internal const uint KeyQ = 0x51;

	internal static string List(bool en)
	{
		return AppLanguage.Pick(en,
			"Ctrl+Shift+G: Modo jogo · Ctrl+Shift+Q: Modo silencioso · Ctrl+Shift+O: Monitor na tela",
			"Ctrl+Shift+G: Game Mode · Ctrl+Shift+Q: Quiet mode · Ctrl+Shift+O: On-screen monitor");
	}
}

public class ScoreInputs
{
	public int? HighStartup { get; set; }
	public double? FreePercent { get; set; }
	/// <summary>
	/// -1 means not read. The disk item counts as unread only when Wear is also null, so a wear
	/// reading alone is enough to score it.
	/// </summary>
	public int DiskHealth { get; set; } // -1 desconhecido, 0 ok, 1 aviso, 2 problema
	public int? Wear { get; set; }
	public int? DriverAgeDays { get; set; }
	public bool RecentRestorePoint { get; set; }
	public bool GameMode { get; set; }   // informativo: não entra na nota
	public int? Drifted { get; set; }
	public bool? RestartPending { get; set; }
	public double? CpuTemp { get; set; }

	public ScoreInputs()
	{
		DiskHealth = -1;
	}
}

public class ScoreItem
{
	public string Id { get; set; }
	public string Name { get; set; }
	public int Points { get; set; }
	public int Max { get; set; }
	public string Fix { get; set; }   // orientação + corretor; null = nada a fazer
	public string Page { get; set; }  // página do corretor; null quando o item é informativo
	public bool Unknown { get; set; } // não deu para medir agora: conta zero, mas fora do %
}

internal static class PcScore
{
	private static ScoreItem I(string id, string name, int points, int max, string fix, string page)
	{
		// Sempre com Page quando houver corretor: quem tem todos os pontos também
		// pode abrir a página do item.
		return new ScoreItem { Id = id, Name = name, Points = points, Max = max,
			Fix = points >= max ? null : fix, Page = page };
	}

	// Item que não pôde ser medido numa leitura entra com 0 pontos e fora da base: o
	// PC não caiu, o app é que não conseguiu verificar.
	private static ScoreItem Unread(string id, string name, int max, bool en)
	{
		return new ScoreItem { Id = id, Name = name, Points = 0, Max = max, Unknown = true,
			Fix = AppLanguage.Pick(en, "Não deu para ler agora: este item não conta na nota.",
				"Could not be read right now: this item does not count in the score.") };
	}

	internal static List<ScoreItem> Items(ScoreInputs x, bool en)
	{
		// Escolhe o texto em português ou inglês.
		Func<string, string, string> L = (pt, e) => en ? e : pt;
		List<ScoreItem> list = new List<ScoreItem>();

		int startupPts;
		if (x.HighStartup == null) list.Add(Unread("startup", L("Inicialização leve", "Light startup"), 15, en));
		else { startupPts = x.HighStartup == 0 ? 15 : (x.HighStartup <= 2 ? 10 : (x.HighStartup <= 4 ? 5 : 0));
			list.Add(I("startup", L("Inicialização leve", "Light startup"), startupPts, 15,
				L(x.HighStartup + " programa(s) pesado(s) abrem com o Windows: desative os que não usa.",
					x.HighStartup + " heavy program(s) start with Windows: disable the ones you don't use."), "Inicialização")); }
		if (x.FreePercent == null) list.Add(Unread("space", L("Espaço no disco do Windows", "Space on the Windows drive"), 15, en));
		else { int spacePts = x.FreePercent >= 20 ? 15 : (x.FreePercent >= 10 ? 8 : 0);
			list.Add(I("space", L("Espaço no disco do Windows", "Space on the Windows drive"), spacePts, 15,
				L("Pouco espaço livre (" + x.FreePercent.Value.ToString("0") + "%): limpe temporários e veja o que ocupa espaço.",
					"Little free space (" + x.FreePercent.Value.ToString("0") + "%): clean temporary files and see what takes space."), "Temporários")); }
		if (x.DiskHealth < 0 && x.Wear == null) list.Add(Unread("disk", L("Saúde do disco", "Disk health"), 15, en));
		else { int diskPts = x.DiskHealth == 2 ? 0 : (x.DiskHealth == 1 || (x.Wear ?? 0) >= 80 ? 7 : 15);
			list.Add(I("disk", L("Saúde do disco", "Disk health"), diskPts, 15,
				L("O disco está em alerta ou muito desgastado: faça backup e veja Saúde do disco.",
					"The disk is in warning or very worn: back up and check Disk health."), "Saúde do disco")); }
		if (x.DriverAgeDays == null) list.Add(Unread("driver", L("Driver de vídeo em dia", "Graphics driver up to date"), 10, en));
		else { int driverPts = x.DriverAgeDays.Value < 180 ? 10 : 5;
			list.Add(I("driver", L("Driver de vídeo em dia", "Graphics driver up to date"), driverPts, 10,
				L("O driver de vídeo tem mais de 6 meses: atualize em Drivers.",
					"The graphics driver is over 6 months old: update it in Drivers."), "Drivers")); }
		// A restore point has no unread state: false scores zero instead of being left out of the
		// base.
		list.Add(I("restore", L("Ponto de restauração recente", "Recent restore point"), x.RecentRestorePoint ? 10 : 0, 10,
			L("Nenhum ponto de restauração nos últimos 30 dias: crie um em Restaurar.",
				"No restore point in the last 30 days: create one in Restore."), "Restaurar"));
		// Modo jogo tem página própria no menu ("Modo jogo automático").
		list.Add(new ScoreItem { Id = "gamemode", Name = L("Modo jogo automático (opcional)", "Automatic Game Mode (optional)"), Points = 0, Max = 0,
			Page = "Modo jogo automático", Fix = x.GameMode ? null : L("Opcional: o Modo jogo automático prepara o PC quando um jogo abre. Não muda a nota.",
				"Optional: automatic Game Mode prepares the PC when a game opens. It does not change the score.") });
		if (x.Drifted == null) list.Add(Unread("drift", L("Ajustes no lugar", "Settings in place"), 10, en));
		else list.Add(I("drift", L("Ajustes no lugar", "Settings in place"), x.Drifted == 0 ? 10 : 5, 10,
			L(x.Drifted + " ajuste(s) foram desfeitos pelo Windows: reaplique na manutenção.",
				x.Drifted + " setting(s) were undone by Windows: reapply them in maintenance."), "Manutenção automática"));
		if (x.RestartPending == null) list.Add(Unread("restart", L("Sem reinício pendente", "No pending restart"), 5, en));
		else list.Add(I("restart", L("Sem reinício pendente", "No pending restart"), x.RestartPending == true ? 0 : 5, 5,
			L("O Windows está esperando reiniciar: reinicie quando puder.",
				"Windows is waiting for a restart: restart when you can."), null));
		if (x.CpuTemp == null) list.Add(Unread("temp", L("Temperatura do processador", "Processor temperature"), 10, en));
		else { int cpuPts = x.CpuTemp.Value < 85 ? 10 : 3;
			list.Add(I("temp", L("Temperatura do processador", "Processor temperature"), cpuPts, 10,
				L("Processador acima de 85 °C agora: limpe a poeira, confira o cooler ou ligue o Modo silencioso fora dos jogos.",
					"Processor above 85 °C right now: clean the dust, check the cooler or turn on Quiet mode outside games."), "Hardware e rede")); }
		return list;
	}

	// % sobre as medições que o app conseguiu ler agora: item que não pôde ser lido
	// não entra na base, assim a nota reflete o que é medido.
	internal static int Total(IEnumerable<ScoreItem> items)
	{
		// Unknown items are left out of the base. Example: if temperature (10) is unread, 72 of
		// the remaining 90 points gives 80 instead of 72.
		List<ScoreItem> measured = items.Where(i => !i.Unknown && i.Max > 0).ToList();
		int cap = measured.Sum(i => i.Max);
		// With every scored item unread there is no base, and the result is 0 instead of a
		// division by zero.
		if (cap <= 0) return 0;
		// Não passa de 100 nem vaza negativo se algum item devolver pontuação >Max.
		return Math.Max(0, Math.Min(100,
			(int)Math.Round(100.0 * measured.Sum(i => Math.Min(i.Points, i.Max)) / cap)));
	}

	internal static int Measured(IEnumerable<ScoreItem> items)
	{
		return items.Count(i => !i.Unknown && i.Max > 0);
	}

	internal static int Counted(IEnumerable<ScoreItem> items)
	{
		return items.Count(i => i.Max > 0);
	}

	internal static bool Partial(IEnumerable<ScoreItem> items)
	{
		return Measured(items) < Counted(items);
	}

	internal static string Coverage(IEnumerable<ScoreItem> items, bool en)
	{
		return AppLanguage.Format(en, "Nota calculada com {0} de {1} itens lidos neste PC.",
			"Score calculated from {0} of {1} items read on this PC.", Measured(items), Counted(items));
	}

	internal static string Grade(int score, bool en)
	{
		if (score >= 90) return AppLanguage.Pick(en, "Excelente", "Excellent");
		if (score >= 75) return AppLanguage.Pick(en, "Bom", "Good");
		if (score >= 50) return AppLanguage.Pick(en, "Regular", "Fair");
		return AppLanguage.Pick(en, "Precisa de cuidado", "Needs care");
	}
}

// Conquistas "de jogador" (só medidas persistidas e ações reais).
// Guardadas em ProductPreferences.Achievements como ids separados por vírgula.
public class Achievement
{
	public string Id { get; set; }
	public string Name { get; set; }   // título exibido
	public string How { get; set; }    // como conseguir (orientação)
}

internal static class Achievements
{
	internal static Achievement[] All(bool en)
	{
		Func<string, string, string, string, string, Achievement> A = (id, pt, e, hpt, he) =>
			new Achievement { Id = id, Name = en ? e : pt, How = en ? he : hpt };
		return new[]
		{
			A("otimizou", "Primeira otimização", "First optimization", "Aplique sua primeira otimização.", "Apply your first optimization."),
			A("nota80", "PC nota 80", "PC score 80", "Chegue a 80 na Nota do PC.", "Reach 80 on the PC score."),
			A("nota90", "PC nota 90", "PC score 90", "Chegue a 90 na Nota do PC.", "Reach 90 on the PC score."),
			A("partidas10", "10 partidas medidas", "10 matches measured", "Jogue 10 partidas com o Modo jogo ligado.", "Play 10 matches with Game Mode on."),
			A("partidas50", "50 partidas medidas", "50 matches measured", "Jogue 50 partidas com o Modo jogo ligado.", "Play 50 matches with Game Mode on."),
			A("antesdepois", "Antes e depois", "Before and after", "Rode o Benchmark duas vezes para comparar.", "Run the Benchmark twice to compare."),
			A("checkup", "PC conferido", "PC checked", "Rode o Checkup RAM e disco.", "Run the RAM and disk checkup."),
			A("shaders", "Shaders novinhos", "Fresh shaders", "Limpe o cache de shaders.", "Clear the shader cache."),
			A("silencio", "Silêncio", "Silence", "Ligue o Modo silencioso.", "Turn on Quiet mode."),
		};
	}

	internal static HashSet<string> Parse(string csv)
	{
		// Empty entries are dropped, so a null or empty string, or a stray comma, gives an empty
		// set.
		return new HashSet<string>((csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
	}

	// Devolve a conquista recém-desbloqueada ou null se já tinha ou o id não existe.
	internal static Achievement Unlock(ProductPreferences p, string id, bool en)
	{
		if (p == null) return null;
		HashSet<string> set = Parse(p.Achievements);
		if (set.Contains(id)) return null;
		// Unknown ids are rejected, so the stored list only ever holds ids defined in All.
		Achievement a = All(en).FirstOrDefault(x => x.Id == id);
		if (a == null) return null;
		set.Add(id);
		// The saved list is rewritten in sorted ordinal order, so the same set always serializes
		// the same way.
		p.Achievements = string.Join(",", set.OrderBy(x => x, StringComparer.Ordinal).ToArray());
		return a;
	}

	// Medidas reais: nota 80/90, 10 e 50 partidas medidas, antes e depois do Benchmark.
	internal static List<string> Earned(int score, int matches, int benchmarks)
	{
		List<string> ids = new List<string>();
		if (score >= 80) ids.Add("nota80");
		if (score >= 90) ids.Add("nota90");
		if (matches >= 10) ids.Add("partidas10");
		if (matches >= 50) ids.Add("partidas50");
		if (benchmarks >= 2) ids.Add("antesdepois");
		return ids;
	}
}
