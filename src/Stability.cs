/*
 * Gathers evidence of hardware instability and turns it into a three-level verdict with bilingual
 * lines and advice. ReadEvents tallies matching System log entries from the last 30 days into a
 * StabilityEvents. DiskTest writes 256 pseudo-random 1 MB blocks to an unbuffered temporary file
 * and counts those that read back differently. Evaluate combines a RAM error count, that disk
 * result, a DiskHealthReport and the event counts into a StabilityReport. Headline and Text then
 * render it, keyed on the Level string Evaluate sets. Severity only rises while checks run, so the
 * worst finding decides the verdict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

// Saúde e estabilidade: lista de erros do Windows, checkup com resultado e o teste de gravação no disco.

public class StabilityEvents
{
	/// <summary>
	/// Tallies filled by Count, one increment per matching log entry.
	/// </summary>
	public int BadBlocks { get; set; }
	public int DiskRetries { get; set; }
	public int NtfsCorruption { get; set; }
	public int HardwareFatal { get; set; }
	public int HardwareCorrected { get; set; }
	public int UnexpectedShutdowns { get; set; }
	/// <summary>
	/// True only when the log query finished; Evaluate ignores the counters otherwise.
	/// </summary>
	public bool Read { get; set; }
}

public class StabilityReport
{
	/// <summary>
	/// Holds "ruim", "atencao" or "bom"; Headline compares against these exact strings.
	/// </summary>
	public string Level { get; set; }
	public List<string> Lines { get; set; }
	public List<string> Advice { get; set; }

	public StabilityReport()
	{
		Lines = new List<string>();
		Advice = new List<string>();
	}
}

static class StabilityCheck
{
	// disco: 256 blocos de 1 MB em arquivo recém-criado
	internal const int Block = 1048576;
	/// <summary>
	/// 256 blocks of 1 MB make 256 MB, the figure printed in the disk success line.
	/// </summary>
	internal const int DiskBlocks = 256;
	/// <summary>
	/// Severity ranks ordered numerically so Raise can keep the highest.
	/// </summary>
	internal const int Good = 0;
	internal const int Warn = 1;
	internal const int Bad = 2;

	[DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern SafeFileHandle CreateFileRaw(string name, uint access, uint share, IntPtr security,
		uint disposition, uint flags, IntPtr template);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, int bytes, out int done, IntPtr overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool WriteFile(SafeFileHandle file, IntPtr buffer, int bytes, out int done, IntPtr overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetFilePointerEx(SafeFileHandle file, long distance, IntPtr newPointer, uint method);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);

	internal static void Fill(byte[] block, int n)
	{
		// Seeds a xorshift sequence from the block index, so the read pass regenerates exactly
		// what the write pass stored and each block gets its own content.
		ulong x = 0x9E3779B97F4A7C15UL ^ ((ulong)(n + 1) * 0xBF58476D1CE4E5B9UL);
		// Fills whole 8-byte words only; trailing bytes of a length that is not a multiple of 8
		// keep old data, though 1 MB divides evenly.
		for (int i = 0; i + 8 <= block.Length; i += 8)
		{
			x ^= x << 13;
			x ^= x >> 7;
			x ^= x << 17;
			BitConverter.GetBytes(x).CopyTo(block, i);
		}
	}

	// devolve quantos blocos liam diferente do gravado; progress recebe 0-99
	internal static int VerifyBlocks(IBlockFile file, int blocks, int size, CancellationToken token, Action<int> progress)
	{
		// Both arrays are size bytes, so the file must accept and return exactly that many bytes
		// per call.
		byte[] buf = new byte[size];
		byte[] back = new byte[size];
		int bad = 0;

		for (int i = 0; i < blocks; i++)
		{
			token.ThrowIfCancellationRequested();
			Fill(buf, i);
			file.Write(buf);
			// Reports every 16th block and maps the write pass to 0-49; with 256 blocks, i = 240
			// gives 46.
			if (progress != null && (i & 15) == 0) progress(i * 50 / blocks);
		}
		// All blocks are written before any is read, so the read pass starts from the beginning of
		// the file.
		file.Rewind();
		for (int i = 0; i < blocks; i++)
		{
			token.ThrowIfCancellationRequested();
			Fill(buf, i);
			file.Read(back);
			// Counts whole blocks, not bytes: one wrong byte marks its entire block bad.
			if (!buf.SequenceEqual(back)) bad++; // o disco devolveu dado que não é o mesmo
			// The read pass maps to 50-99; with 256 blocks the last report, at i = 240, is 96.
			if (progress != null && (i & 15) == 0) progress(50 + i * 50 / blocks);
		}
		return bad;
	}

	internal static void Count(StabilityEvents e, string provider, int id)
	{
		// Level 2 is passed as the default, which lets NTFS event 98 count when the caller has no
		// level.
		Count(e, provider, id, 2);
	}

	// o evento 98 do NTFS só conta como evidência quando é erro/aviso
	internal static void Count(StabilityEvents e, string provider, int id, int level)
	{
		// Lowercasing makes provider matching case-insensitive; a null provider matches nothing.
		string p = (provider ?? "").ToLowerInvariant();
		// Each branch returns, so an event lands in at most one counter.
		if (p == "disk" && id == 7) { e.BadBlocks++; return; }
		if ((p == "disk" && (id == 11 || id == 51 || id == 153)) ||
		    (p == "storahci" && id == 129) || (p == "stornvme" && (id == 11 || id == 129)))
		{
			e.DiskRetries++;
			return;
		}
		// Event 98 counts only at levels 1 to 3; event 55 counts at any level.
		if ((p == "ntfs" || p == "microsoft-windows-ntfs") && (id == 55 || (id == 98 && level >= 1 && level <= 3))) { e.NtfsCorruption++; return; }
		// The fatal and corrected WHEA id sets do not overlap, so one event never counts as both.
		if (p == "microsoft-windows-whea-logger" && (id == 1 || id == 18 || id == 20 || id == 46)) { e.HardwareFatal++; return; }
		if (p == "microsoft-windows-whea-logger" && (id == 17 || id == 19 || id == 47)) { e.HardwareCorrected++; return; }
		if (p == "microsoft-windows-kernel-power" && id == 41) { e.UnexpectedShutdowns++; }
	}

	internal static StabilityEvents ReadEvents()
	{
		// Off Windows (Mono) the event-log classes are missing and a method that names them fails
		// as a whole, so the log is read in its own method and only on Windows; unread stays Read = false.
		return App.IsWindows ? ReadLog() : new StabilityEvents();
	}

	static StabilityEvents ReadLog()
	{
		var e = new StabilityEvents();
		try
		{
			// Filters providers in the query; Kernel-Power is limited to id 41, timediff keeps
			// 2592000000 ms (30 days), and ReverseDirection returns newest first.
			var query = new EventLogQuery("System", PathType.LogName,
				"*[System[(Provider[@Name='disk'] or Provider[@Name='Ntfs'] or Provider[@Name='Microsoft-Windows-Ntfs'] " +
				"or Provider[@Name='storahci'] or Provider[@Name='stornvme'] or Provider[@Name='Microsoft-Windows-WHEA-Logger'] " +
				"or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41)) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]")
				{ ReverseDirection = true };
			using (var reader = new EventLogReader(query))
			{
				int n = 0;
				EventRecord rec;
				// The post-increment allows exactly 2000 reads, so only the newest 2000 matches
				// are counted.
				while (n++ < 2000 && (rec = reader.ReadEvent()) != null)
				{
					using (rec)
					{
						// A record whose properties fail is skipped; a missing level is treated as
						// 2.
						try { Count(e, rec.ProviderName, rec.Id, rec.Level ?? 2); }
						catch { }
					}
				}
			}
			// Set only after the loop ends; an exception leaves Read false even if some counters
			// were already raised.
			e.Read = true;
		}
		catch { }
		return e;
	}

	/// <summary>
	/// Only raises the severity, never lowers it, so check order does not change the verdict.
	/// </summary>
	static void Raise(ref int level, int to) { if (to > level) level = to; }

	// ram: erros e mb; diskBad: null = teste de disco não rodou
	internal static StabilityReport Evaluate(long ramErrors, long ramMb, int? diskBad, string diskNote,
		DiskHealthReport health, StabilityEvents ev, bool en)
	{
		var r = new StabilityReport();
		int level = Good;
		Func<string, string, string> L = (pt, english) => en ? english : pt;

		// RAM always produces exactly one line; any error makes the verdict Bad.
		if (ramErrors > 0)
		{
			Raise(ref level, Bad);
			r.Lines.Add(L("✗ RAM: " + ramErrors + " erro(s) em " + ramMb + " MB", "✗ RAM: " + ramErrors + " error(s) in " + ramMb + " MB"));
			r.Advice.Add(L("RAM com erro: se usa XMP/EXPO ou overclock, volte ao padrão na BIOS e teste de novo. Persistindo, rode o Diagnóstico de Memória do Windows e teste um pente por vez.",
				"RAM errors: if you use XMP/EXPO or overclock, go back to default in the BIOS and test again. If it persists, run Windows Memory Diagnostic and test one stick at a time."));
		}
		else
		{
			r.Lines.Add(L("✓ RAM: nenhum erro em " + ramMb + " MB", "✓ RAM: no errors in " + ramMb + " MB"));
		}

		// Null means the test did not run and shows the note, zero means verified, and above zero
		// is Bad.
		if (diskBad.HasValue && diskBad.Value > 0)
		{
			Raise(ref level, Bad);
			r.Lines.Add(L("✗ Disco: " + diskBad.Value + " bloco(s) voltaram diferentes do que foi gravado",
				"✗ Disk: " + diskBad.Value + " block(s) read back different from what was written"));
			r.Advice.Add(L("O disco devolveu dados errados: faça backup dos seus arquivos agora e troque o cabo SATA (ou o próprio SSD/HD).",
				"The disk returned wrong data: back up your files now and replace the SATA cable (or the SSD/HDD itself)."));
		}
		else if (diskBad.HasValue)
		{
			r.Lines.Add(L("✓ Disco: " + DiskBlocks + " MB gravados e conferidos sem erro",
				"✓ Disk: " + DiskBlocks + " MB written and verified with no errors"));
		}
		else
		{
			r.Lines.Add(L("– Disco: teste de gravação não feito", "– Disk: write test not run") + (string.IsNullOrEmpty(diskNote) ? "" : " (" + diskNote + ")"));
		}

		// A null report simply adds no disk lines.
		foreach (DiskHealthInfo d in health == null ? new List<DiskHealthInfo>() : health.Disks)
		{
			string label = string.IsNullOrEmpty(d.Name) ? L("disco", "disk") : d.Name;
			// Missing counters count as zero.
			bool uncorrectedErrors = (d.ReadErrorsUncorrected ?? 0) > 0 || (d.WriteErrorsUncorrected ?? 0) > 0;
			// Health 2 or uncorrected errors give Bad; Health 1 or wear of at least 80 gives Warn;
			// Health 0 gives a normal line. Any other Health value with low wear adds nothing,
			// e.g. Health 0 with wear 85 reads "wear at 85%" as Warn.
			if (d.Health == 2 || uncorrectedErrors)
			{
				Raise(ref level, Bad);
				r.Lines.Add("✗ " + label + ": " + (d.Health == 2 ? L("Windows marca o disco como crítico", "Windows marks the disk as critical")
					: L("erros de leitura/gravação não corrigidos", "uncorrected read/write errors")));
				r.Advice.Add(L("Faça backup de " + label + " o quanto antes: o próprio disco está relatando falhas.",
					"Back up " + label + " as soon as possible: the disk itself is reporting failures."));
			}
			else if (d.Health == 1 || (d.WearPercent ?? 0) >= 80)
			{
				Raise(ref level, Warn);
				r.Lines.Add("! " + label + ": " + (d.Health == 1 ? L("Windows marca o disco em alerta", "Windows marks the disk as warning")
					: L("desgaste de " + d.WearPercent + "%", "wear at " + d.WearPercent + "%")));
				r.Advice.Add(L("Mantenha backup de " + label + " em dia e planeje a troca.",
					"Keep " + label + " backed up and plan a replacement."));
			}
			else if (d.Health == 0)
			{
				r.Lines.Add("✓ " + label + ": " + L("saúde normal", "health normal") + (d.WearPercent.HasValue ? L(" · desgaste ", " · wear ") + d.WearPercent + "%" : ""));
			}
		}

		// Counts are used only when the log was read, so an unread log adds neither warnings nor
		// an all-clear line.
		if (ev != null && ev.Read)
		{
			if (ev.BadBlocks > 0)
			{
				Raise(ref level, Bad);
				r.Lines.Add(L("✗ Setores ruins registrados: " + ev.BadBlocks + " (30 dias)", "✗ Bad blocks logged: " + ev.BadBlocks + " (30 days)"));
				r.Advice.Add(L("O Windows registrou setores ruins: faça backup e rode chkdsk /r na unidade.",
					"Windows logged bad blocks: back up and run chkdsk /r on the drive."));
			}
			if (ev.NtfsCorruption > 0)
			{
				Raise(ref level, Warn);
				r.Lines.Add(L("! Arquivos do disco corrompidos registrados: " + ev.NtfsCorruption, "! File system corruption logged: " + ev.NtfsCorruption));
				r.Advice.Add(L("Rode chkdsk C: /f (pede reinício) para corrigir o sistema de arquivos.",
					"Run chkdsk C: /f (needs a restart) to fix the file system."));
			}
			// A single bad block or NTFS corruption is enough, but retries, corrected WHEA errors
			// and shutdowns need 3, 5 and 3 occurrences.
			if (ev.DiskRetries >= 3)
			{
				Raise(ref level, Warn);
				r.Lines.Add(L("! Falhas de comunicação com o disco: " + ev.DiskRetries + " (30 dias)",
					"! Disk communication failures: " + ev.DiskRetries + " (30 days)"));
				r.Advice.Add(L("Falhas de comunicação costumam ser cabo SATA, porta ou energia: troque o cabo/porta e atualize o firmware do SSD.",
					"Communication failures are usually the SATA cable, port or power: swap the cable/port and update the SSD firmware."));
			}
			if (ev.HardwareFatal > 0)
			{
				Raise(ref level, Bad);
				r.Lines.Add(L("✗ Erros graves de hardware (WHEA): " + ev.HardwareFatal, "✗ Fatal hardware errors (WHEA): " + ev.HardwareFatal));
				r.Advice.Add(L("Erros WHEA graves apontam processador, RAM ou overclock instáveis: volte os clocks ao padrão na BIOS.",
					"Fatal WHEA errors point to an unstable CPU, RAM or overclock: return clocks to default in the BIOS."));
			}
			else if (ev.HardwareCorrected >= 5)
			{
				Raise(ref level, Warn);
				r.Lines.Add(L("! Erros de hardware corrigidos (WHEA): " + ev.HardwareCorrected, "! Corrected hardware errors (WHEA): " + ev.HardwareCorrected));
				r.Advice.Add(L("Erros corrigidos repetidos indicam que o hardware está no limite (overclock, undervolt, temperatura).",
					"Repeated corrected errors mean the hardware is at its limit (overclock, undervolt, temperature)."));
			}
			if (ev.UnexpectedShutdowns >= 3)
			{
				Raise(ref level, Warn);
				r.Lines.Add(L("! Desligamentos inesperados: " + ev.UnexpectedShutdowns + " (30 dias)", "! Unexpected shutdowns: " + ev.UnexpectedShutdowns + " (30 days)"));
				r.Advice.Add(L("Desligou ou reiniciou sozinho várias vezes: confira temperatura, fonte e overclock.",
					"It shut down or restarted on its own several times: check temperature, power supply and overclock."));
			}
			// This is the negation of every log check above and must change together with their
			// thresholds.
			if (ev.BadBlocks == 0 && ev.NtfsCorruption == 0 && ev.DiskRetries < 3 &&
				ev.HardwareFatal == 0 && ev.HardwareCorrected < 5 && ev.UnexpectedShutdowns < 3)
				r.Lines.Add(L("✓ Log do Windows: nada preocupante nos últimos 30 dias", "✓ Windows log: nothing worrying in the last 30 days"));
		}

		// Converts the numeric severity into the string keys that Headline expects.
		r.Level = level == Bad ? "ruim" : level == Warn ? "atencao" : "bom";
		return r;
	}

	internal static string Headline(StabilityReport r, bool en)
	{
		if (r.Level == "ruim") return AppLanguage.Pick(en, "RUIM — seu PC tem um problema de estabilidade", "BAD — your PC has a stability problem");
		if (r.Level == "atencao") return AppLanguage.Pick(en, "ATENÇÃO — funciona, mas algo merece cuidado", "ATTENTION — works, but something needs a look");
		return AppLanguage.Pick(en, "BOM — RAM e disco estáveis", "GOOD — RAM and disk are stable");
	}

	internal static string Text(StabilityReport r, bool en)
	{
		// Distinct drops repeated advice, e.g. two unnamed warned disks both labeled "disk" yield
		// one tip.
		return AppLanguage.Pick(en, "CHECKUP DE ESTABILIDADE · ", "STABILITY CHECKUP · ") + Headline(r, en)
			+ "\r\n\r\n" + string.Join("\r\n", r.Lines)
			+ (r.Advice.Count > 0 ? "\r\n\r\n" + AppLanguage.Pick(en, "O QUE FAZER", "WHAT TO DO") + "\r\n• " + string.Join("\r\n• ", r.Advice.Distinct()) : "");
	}

	// grava padrões com conferência por releitura; null = não foi possível rodar (note diz o motivo)
	internal static int? DiskTest(CancellationToken token, Action<int> progress, out string note)
	{
		note = null;
		// A null result with a note tells Evaluate the test did not run; notes are Portuguese
		// only.
		if (!App.IsWindows) { note = "exige Windows"; return null; }
		// Uses the root of the Windows folder's drive, with C:\ when no root is found.
		string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
		// Needs 2304 MB free, the 256 MB test plus 2048 MB spare; if DriveInfo throws, the check
		// is skipped and the test runs.
		try { if (new DriveInfo(root).AvailableFreeSpace < (long)(DiskBlocks + 2048) * 1048576) { note = "pouco espaço livre em " + root; return null; } }
		catch { }
		// I/O errors and cancellation propagate to the caller; disposal frees the buffer and
		// closes the handle, which deletes the file.
		using (var file = new RawFile(Path.Combine(root, "BelmeLix-checkup.tmp")))
			return VerifyBlocks(file, DiskBlocks, Block, token, progress);
	}

	// arquivo sem cache para o número de bytes bater com o gravado (disco direto, sem confiar no cache do S.O.)
	sealed class RawFile : IBlockFile, IDisposable
	{
		/// <summary>
		/// Aligned one-block staging area, because unbuffered I/O cannot use managed arrays
		/// directly.
		/// </summary>
		readonly SafeFileHandle handle;
		readonly IntPtr buffer;

		internal RawFile(string path)
		{
			// GENERIC_READ|GENERIC_WRITE, sem compartilhamento, CREATE_ALWAYS, write-through|no-buffering|delete-on-close
			handle = CreateFileRaw(path, 0x80000000u | 0x40000000u, 0, IntPtr.Zero, 2, 0x80000000u | 0x20000000u | 0x04000000u, IntPtr.Zero);
			if (handle.IsInvalid) throw new IOException("Não foi possível criar o arquivo de teste: erro " + Marshal.GetLastWin32Error());
			// com no-buffering o bloco precisa estar alinhado: a área veio de uma página nova, que é alinhada
			buffer = VirtualAlloc(IntPtr.Zero, (UIntPtr)StabilityCheck.Block, 0x1000 | 0x2000, 0x04);
			// Releases the handle before throwing, since Dispose never runs when a constructor
			// throws.
			if (buffer == IntPtr.Zero) { handle.Dispose(); throw new OutOfMemoryException(); }
		}

		public void Write(byte[] block)
		{
			// Blocks must not exceed Block bytes, the size of the staging buffer.
			Marshal.Copy(block, 0, buffer, block.Length);
			int done;
			// A short write counts as failure just like a refused one.
			if (!WriteFile(handle, buffer, block.Length, out done, IntPtr.Zero) || done != block.Length)
				throw new IOException("Gravação recusada pelo disco: erro " + Marshal.GetLastWin32Error());
		}

		public void Rewind()
		{
			// Method 0 measures from the file start, so offset 0 returns to the first block.
			if (!SetFilePointerEx(handle, 0, IntPtr.Zero, 0)) throw new IOException("Erro ao voltar ao início do arquivo.");
		}

		public void Read(byte[] block)
		{
			int done;
			if (!ReadFile(handle, buffer, block.Length, out done, IntPtr.Zero) || done != block.Length)
				throw new IOException("Leitura recusada pelo disco: erro " + Marshal.GetLastWin32Error());
			// Copies out only after a full, successful read.
			Marshal.Copy(buffer, block, 0, block.Length);
		}

		public void Dispose()
		{
			// Size zero with the release flag frees the whole allocation; disposing the handle
			// closes and deletes the file.
			VirtualFree(buffer, UIntPtr.Zero, 0x8000);
			handle.Dispose();
		}
	}
}
