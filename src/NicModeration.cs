using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.NetworkInformation;
using Microsoft.Win32;

/// <summary>
/// Ajuste fino da placa de rede: "Moderação de interrupções" (Interrupt
/// Moderation). A mudança é feita por placa via PowerShell
/// (Get-NetAdapter / Set-NetAdapterAdvancedProperty), com backup do estado
/// anterior no registry e um "Desfazer" único para toda a máquina.
/// </summary>
internal static class NicModeration
{
    /// <summary>Código estável que identifica este ajuste.</summary>
    internal const string Code = "nic|interruptmoderation";

    /// <summary>
    /// Device class key whose numbered subkeys hold the per-adapter settings read below.
    /// </summary>
    private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    private const string BackupKey = @"SOFTWARE\BelmeLix\Backup\nic";

    private static string unavailable;
    private static DateTime unavailableAt = DateTime.MinValue;

    internal static bool IsCode(string code) { return code == Code; }

    // ── Backup por placa (NetCfgInstanceId → valor anterior) ────────────────
    // Um valor por adaptador, sempre na visão de 64 bits do HKLM.
    private static string Saved(string id)
    {
        // Reads use the 64-bit view to match Save and Forget. Otherwise a 32-bit process could
        // look in a redirected branch.
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var sub = key.OpenSubKey(BackupKey, false))
            return sub == null ? null : sub.GetValue(id) as string;
    }

    private static void Save(string id, string value)
    {
        // Sem escrita silenciosa que reporta sucesso sem ter feito nada: um
        // backup perdido deixa "Desfazer" sem nada pra restaurar depois.
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var sub = key.CreateSubKey(BackupKey))
        {
            if (sub == null) throw new InvalidOperationException("Não foi possível guardar o backup da placa de rede.");
            sub.SetValue(id, value, RegistryValueKind.String);
        }
    }

    private static void Forget(string id)
    {
        try
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var sub = key.OpenSubKey(BackupKey, true))
                if (sub != null) sub.DeleteValue(id, false);
        }
        catch { /* limpeza best-effort — não derruba nada por falha de registry */ }
    }

    /// <summary>Planeja, a partir do estado ATUAL de cada placa (`adapters`) e
    /// do que foi guardado (`saved`), qual valor deve ir em cada uma pra um
    /// "Aplicar (0)" ou "Desfazer". Quem já está no valor pedido não entra no
    /// resultado. No "Desfazer", religa só as placas com backup "1"; sem
    /// nenhum backup, religa todas. Estado puro, sem tocar o registry/SO.</summary>
    internal static Dictionary<string, string> Plan(Dictionary<string, string> adapters, string value, Func<string, string> saved)
    {
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (value == "0")
        {
            foreach (var kv in adapters)
                if (kv.Value != "0") targets[kv.Key] = "0";
            return targets;
        }
        // Only a backup of exactly "1" marks an adapter to re-enable. Any other stored value, or
        // none, is ignored in this filter.
        var ids = adapters.Keys.Where(id => saved(id) == "1").ToList();
        // If no adapter has a "1" backup, every current adapter is re-enabled. An empty backup
        // therefore means restore all, not restore none.
        foreach (var id in ids.Count > 0 ? ids : adapters.Keys.ToList())
            if (adapters[id] != "1") targets[id] = "1";
        return targets;
    }

    /// <summary>Script PowerShell embutido. Casa cada Get-NetAdapter pelo
    /// InterfaceGuid com o NetCfgInstanceId do registry, nunca pelo nome
    /// exibido. Só GUIDs validados e os valores "0"/"1" entram no texto.
    /// Falha (throw) se alguma placa alvo não for achada/alterada.</summary>
    internal static string Script(Dictionary<string, string> targets)
    {
        foreach (var kv in targets)
        {
            Guid g;
            // Only parsed GUIDs and the literals "0"/"1" pass this check. They are the only text
            // spliced into the script, so nothing else reaches the PowerShell command line.
            if (!Guid.TryParse(kv.Key, out g) || (kv.Value != "0" && kv.Value != "1"))
                throw new ArgumentException("Placa de rede inválida: " + kv.Key);
        }
        // GUIDs are written as uppercase braced strings, for example {ABC...}. This matches
        // InterfaceGuid.ToUpperInvariant() in the script, so lookups don't depend on the case the
        // registry or PowerShell uses.
        var map = string.Join("; ", targets.Select(t => "'" + Guid.Parse(t.Key).ToString("B").ToUpperInvariant() + "'='" + t.Value + "'"));
        // $done counts only adapters that Get-NetAdapter actually listed. A target that is absent
        // or renamed leaves $done short of $map.Count and makes the script throw.
        return "$map=@{" + map + "}; $done=0; Get-NetAdapter | Where-Object { $map.ContainsKey($_.InterfaceGuid.ToUpperInvariant()) } | "
             + "ForEach-Object { Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword '*InterruptModeration' -RegistryValue $map[$_.InterfaceGuid.ToUpperInvariant()] -ErrorAction Stop; $done++ }; "
             + "if($done -ne $map.Count){ throw ('Placas alteradas: '+$done+' de '+$map.Count) }";
    }

    /// <summary>Adaptadores ativos que oferecem a moderação de interrupções:
    /// cruza as interfaces que o SO reporta como ativas (sem loopback/túnel)
    /// com as linhas do registry que têm *InterruptModeration. Chave =
    /// NetCfgInstanceId, valor = o valor lido do registry.</summary>
    internal static Dictionary<string, string> Adapters()
    {
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If enumeration fails, the set stays empty and every registry row is skipped, so the
            // map comes back empty.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    live.Add(ni.Id);
        }
        catch { /* sem adaptador/sem acesso → conjunto vazio */ }
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var cls = root.OpenSubKey(ClassKey, false))
        {
            if (cls == null) return map;
            foreach (var sub in cls.GetSubKeyNames())
            {
                // Só as instâncias de 4 dígitos ("0000","0001"...); pula as
                // demais subchaves.
                if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                try
                {
                    using (var dev = cls.OpenSubKey(sub, false))
                    {
                        if (dev == null) continue;
                        var iid = dev.GetValue("NetCfgInstanceId") as string;
                        var raw = dev.GetValue("*InterruptModeration");
                        // An adapter is listed only if it has a NetCfgInstanceId, the keyword
                        // value and an interface that is currently up. A missing piece drops it
                        // silently.
                        if (iid != null && raw != null && live.Contains(iid))
                            map[iid] = Convert.ToString(raw, CultureInfo.InvariantCulture);
                    }
                }
                catch { }
            }
        }
        return map;
    }

    /// <summary>Texto curto (PT-BR) explicando por que o ajuste não está
    /// disponível, ou null se estiver. Cacheado por 30 s, já que a checagem
    /// varre o registry.</summary>
    internal static string Unavailable()
    {
        // MinValue marks "never checked". Within 30 s of the last check, the cached text is
        // returned, including a cached null.
        if (unavailableAt != DateTime.MinValue && (DateTime.UtcNow - unavailableAt).TotalSeconds < 30)
            return unavailable;
        try
        {
            unavailable = Adapters().Count == 0 ? "Nenhuma placa de rede ativa oferece a moderação de interrupções." : null;
        }
        catch (Exception e) { unavailable = "Não foi possível consultar as placas de rede: " + e.Message; }
        // Failures are cached too, so a failing query is not retried for 30 s.
        unavailableAt = DateTime.UtcNow;
        return unavailable;
    }

    /// <summary>Estado coletivo das placas ativas com suporte: "0" se TODAS
    /// estão desligadas, "1" se alguma continua ligada.</summary>
    internal static string Read()
    {
        var map = Adapters();
        if (map.Count == 0) throw new InvalidOperationException("Nenhuma placa de rede ativa oferece a moderação de interrupções.");
        // A single adapter with any value other than "0" makes the collective state "1".
        return map.Values.All(v => v == "0") ? "0" : "1";
    }

    /// <summary>Grava o valor alvo nas placas ativas suportadas: ao desligar,
    /// guarda backup de cada placa alterada; aplica pelo PowerShell; ao
    /// religar, apaga os backups; e confirma relendo o registry.</summary>
    internal static void Write(string value)
    {
        if (value != "0" && value != "1") throw new ArgumentException("Estado inválido para a moderação de interrupções: " + value);
        var before = Adapters();
        if (before.Count == 0) throw new InvalidOperationException("Nenhuma placa de rede ativa oferece a moderação de interrupções.");
        var targets = Plan(before, value, Saved);
        // The backup is written before the change, so a failure in PowerShell still leaves a
        // record for undo. Only adapters actually being switched off get one.
        if (value == "0") foreach (var id in targets.Keys) Save(id, "1");
        // An empty plan skips PowerShell entirely. The re-read below then has no targets to
        // confirm.
        if (targets.Count > 0) SecuritySettings.PowerShell(Script(targets), 120);
        // On undo, the backups of every current adapter are removed, not just the targets, once
        // the script has succeeded.
        if (value == "1") foreach (var id in before.Keys) Forget(id);
        // O PowerShell pode retornar ANTES de um adaptador se religar (a
        // placa pausa por segundos) — por isso a releitura espera até todas
        // as placas alvo reaparecerem (até 15 s), em vez de falhar de cara
        // com uma placa ainda em religamento.
        var after = Adapters();
        // Each pass sleeps 500 ms, so 30 passes wait at most about 15 s. The loop stops as soon as
        // every target id is back in the active set, whatever its value.
        for (var retry = 0; retry < 30 && targets.Keys.Any(id => !after.ContainsKey(id)); retry++)
        {
            System.Threading.Thread.Sleep(500);
            after = Adapters();
        }
        // A target that never reappeared, or reappeared with another value, fails the whole write.
        // Adapters outside the plan are not checked.
        foreach (var kv in targets)
        {
            string cur;
            if (!after.TryGetValue(kv.Key, out cur) || cur != kv.Value)
                throw new InvalidOperationException("O Windows não confirmou a moderação de interrupções da placa " + kv.Key + " (a placa pode estar reiniciando; confira de novo em alguns segundos).");
        }
    }
}
