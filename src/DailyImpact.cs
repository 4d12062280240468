/*
 * Keeps a per-day tally of RAM freed, disk space reclaimed and actions taken in a JSON file under
 * App.DataRoot, draws that tally as a dashboard card, and looks up help text for buttons. Add
 * reads the stored list through Load, folds the new amounts into today's entry with Merge and
 * writes the whole list back, all while holding the same lock Load takes, so two threads in this
 * process cannot interleave a read and a write. Window turns stored days into a gap-free run that
 * ends today. ImpactChart paints whatever list sits in its Days field and raises PeriodChanged
 * when a 7- or 30-day chip is clicked; it never reloads Days itself. ButtonHelp resolves a note by
 * control name first, then by visible text.
 */
#pragma warning disable 612, 618, 169, 414
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Sockets;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
/// <summary>
/// Acumula a economia total do app no tempo (RAM liberada, disco limpo, ações) para o card "verdadeiro impacto" do Painel.
/// Cada ação real registra aqui; o arquivo nasce só no primeiro registro.
/// </summary>
internal static class DailyImpact
{
    /// <summary>
    /// Single lock shared by Load and Add. Add calls Load while already holding it, which works
    /// because C# lock (Monitor) is reentrant on the same thread.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Recomputed on every call, so the path always follows the current App.DataRoot.
    /// </summary>
    static string FilePath() { return Path.Combine(App.DataRoot, "impacto-dia.json"); }

    // Lê os dias gravados; sem arquivo ou com erro de leitura, devolve lista vazia.
    internal static List<DayImpact> Load()
    {
        // Taking the lock here keeps a standalone read from seeing a file that Add is halfway
        // through replacing.
        lock (Gate)
        {
            try
            {
                string p = FilePath();
                // A missing file, invalid JSON or a JSON null all lead to an empty list, so
                // callers never get null.
                if (File.Exists(p))
                    return App.Json.Deserialize<List<DayImpact>>(File.ReadAllText(p)) ?? new List<DayImpact>();
            }
            catch { }
            // Reached when the file does not exist, or after any read or parse exception has been
            // swallowed.
            return new List<DayImpact>();
        }
    }

    // Soma pura sobre a lista gravada: testável sem tocar em arquivo. Poda os dias para não inflar.
    internal static List<DayImpact> Merge(List<DayImpact> days, DateTime today, long ram, long disk, int actions)
    {
        // A null input list, null entries and entries without a Day are dropped before merging.
        // The entries that remain are the caller's own objects, so today's existing entry is
        // updated in place.
        var list = (days ?? new List<DayImpact>()).Where(d => d != null && d.Day != null).ToList();
        // The invariant yyyy-MM-dd key lets plain ordinal string comparison work as date order,
        // which both the lookup and the pruning below depend on.
        string key = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var d2 = list.FirstOrDefault(d => d.Day == key);
        // Only the first entry matching today receives the amounts; a later duplicate with the
        // same key stays as it was.
        if (d2 == null) { d2 = new DayImpact { Day = key }; list.Add(d2); }
        // Negative inputs are clamped to zero rather than subtracted. For example, ram = -5 and
        // disk = 100 leave Ram unchanged and add 100 to Disk.
        d2.Ram += Math.Max(0L, ram);
        d2.Disk += Math.Max(0L, disk);
        d2.Actions += Math.Max(0, actions);
        // Poda dias antigos para o histórico não inflar (mais de 60 dias não entram no gráfico de 30).
        string oldest = today.AddDays(-60).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Keeps only keys strictly newer than today minus 60 days, which means today plus the 59
        // days before it. The entry exactly 60 days back is dropped. The result is sorted oldest
        // first.
        return list.Where(d => string.CompareOrdinal(d.Day, oldest) > 0).OrderBy(d => d.Day, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Records one action's gains for the local current day. It is best-effort: any I/O or
    /// serialization failure is swallowed and that record is lost.
    /// </summary>
    internal static void Add(long ram, long disk, int actions)
    {
        // Add(0, 0, 0), or a call with only negative values, returns before touching the disk.
        // This is why the file appears only on the first real record.
        if (ram <= 0 && disk <= 0 && actions <= 0) return;
        // The whole read-merge-write sequence runs under Gate, so concurrent Add calls cannot
        // overwrite each other's increments within this process.
        lock (Gate)
        {
            try
            {
                // DateTime.Now is local time, so a day rolls over at local midnight, not UTC
                // midnight.
                var merged = Merge(Load(), DateTime.Now, ram, disk, actions);
                string path = FilePath();
                // Creates the data folder on first use; the call does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Gravação atômica (AtomicStore).
                AtomicStore.Write(path, App.Json.Serialize(merged));
            }
            catch { }
        }
    }

    // Janela contínua de `count` dias (hoje por último), preenchendo os sem registro com zero.
    internal static List<DayImpact> Window(List<DayImpact> days, DateTime today, int count)
    {
        // Duplicate Day keys are collapsed to their first occurrence, so ToDictionary cannot throw
        // on repeated keys.
        var map = (days ?? new List<DayImpact>()).Where(d => d != null && d.Day != null)
            .GroupBy(d => d.Day).ToDictionary(g => g.Key, g => g.First());
        var list = new List<DayImpact>();
        // Counts i down from count - 1 to 0, so the list runs oldest to newest. With count = 7 it
        // covers today minus 6 through today. A count of zero or less yields an empty list.
        for (int i = count - 1; i >= 0; i--)
        {
            string day = today.AddDays(-i).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            DayImpact d;
            // Days with no stored entry get a new DayImpact that has only Day set. Existing days
            // are returned as the same objects the caller passed in.
            list.Add(map.TryGetValue(day, out d) ? d : new DayImpact { Day = day });
        }
        return list;
    }
}

/// <summary>"Verdadeiro impacto": o que o app realmente fez por você ao longo do tempo (hoje, 7 dias, 30 dias).</summary>
internal sealed class ImpactChart : Control
{
    /// <summary>
    /// Raised only when a click actually changes Period, after the new value is set.
    /// </summary>
    internal event EventHandler PeriodChanged;
    /// <summary>
    /// Source of both the totals and the bars. The number of bars is Days.Count, not Period, so the
    /// owner must supply a list whose length matches the selected period.
    /// </summary>
    internal List<DayImpact> Days = new List<DayImpact>();
    /// <summary>
    /// Chooses which chip is highlighted and which left axis label is drawn. Clicks only ever set
    /// it to 7 or 30.
    /// </summary>
    internal int Period = 7;
    /// <summary>
    /// Hit areas for the chips, recomputed on every paint. Until the first paint they are empty, so
    /// clicks and hovers match neither chip.
    /// </summary>
    Rectangle chip7, chip30;

    public ImpactChart()
    {
        // Double buffering avoids flicker. ResizeRedraw is needed because every position in
        // OnPaint is derived from Width and Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Theme.Scale is clamped to at least 1, so the card is never shorter than 200 px.
        Height = (int)Math.Round(200f * Math.Max(1f, Theme.Scale));
        Dock = DockStyle.Top;
        Margin = new Padding(0, 0, 0, 14);
        // Nome da área, para localizar o card na árvore de controles.
        this.Name = "dashboard-impact-card";
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // next is 0 when the click lands outside both chips. Together with the check against
        // Period, clicks on empty space or on the already selected chip do nothing.
        int next = chip7.Contains(e.Location) ? 7 : (chip30.Contains(e.Location) ? 30 : 0);
        // Period is updated before the event fires so handlers read the new value. Invalidate then
        // repaints the chips and the axis label.
        if (next > 0 && next != Period) { Period = next; if (PeriodChanged != null) PeriodChanged(this, EventArgs.Empty); Invalidate(); }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Uses the chip rectangles from the last paint to show a hand cursor over the clickable
        // pills.
        Cursor = (chip7.Contains(e.Location) || chip30.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clears with the parent's color only if that color is fully opaque, otherwise with
        // Theme.Bg, so the area outside the rounded corners blends with what surrounds the card.
        g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Bg : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = Math.Max(1f, Theme.Scale);
        // Width - 1 and Height - 1 keep the one-pixel border drawn by DrawPath inside the control.
        Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = Theme.Round(card, Theme.Radius + 2))
        {
            using (SolidBrush br = new SolidBrush(Theme.Card)) g.FillPath(br, path);
            using (Pen pen = new Pen(Theme.Mix(Theme.Card, Theme.Line, 0.6f))) g.DrawPath(pen, path);
        }

        int pad = (int)(20 * scale);
        using (Font label = Theme.Font(8.5f, true))
            TextRenderer.DrawText(g, AppLanguage.T("O QUE O APP FEZ POR VOCÊ"), label,
                new Rectangle(pad, (int)(14 * scale), Width / 2, (int)(20 * scale)), Theme.Mix(Theme.Muted, Theme.AccentEnd, 0.35f),
                TextFormatFlags.NoPrefix);

        // Pílulas 7 dias / 30 dias no cabeçalho.
        using (Font small = Theme.Font(8.5f, true))
        {
            // Chip widths are the measured text plus 20 px of unscaled padding.
            int w30 = TextRenderer.MeasureText(AppLanguage.T("30 dias"), small).Width + 20;
            int w7 = TextRenderer.MeasureText(AppLanguage.T("7 dias"), small).Width + 20;
            int h = (int)(24 * scale);
            // The 30-day chip is placed flush against the right padding, and the 7-day chip sits 4
            // px to its left.
            chip30 = new Rectangle(Width - pad - w30, (int)(10 * scale), w30, h);
            chip7 = new Rectangle(chip30.X - 4 - w7, (int)(10 * scale), w7, h);
            // Each tuple holds the hit rectangle, the period value it selects and its untranslated
            // label.
            foreach (var chip in new[] { Tuple.Create(chip7, 7, "7 dias"), Tuple.Create(chip30, 30, "30 dias") })
            {
                bool sel = Period == chip.Item2;
                // A corner radius of h / 2 turns each chip into a fully rounded pill.
                using (GraphicsPath p = Theme.Round(chip.Item1, h / 2))
                using (SolidBrush br = new SolidBrush(sel ? Theme.Selection : Theme.Soft)) g.FillPath(br, p);
                TextRenderer.DrawText(g, AppLanguage.T(chip.Item3), small, chip.Item1,
                    sel ? Theme.Accent : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        // Totals cover every entry in Days, so they describe the supplied window rather than
        // reading Period directly.
        long totalRam = Days.Sum(d => d.Ram), totalDisk = Days.Sum(d => d.Disk);
        int totalActions = Days.Sum(d => d.Actions);
        // The action count uses invariant formatting, so it has no thousands separator.
        string[] values = { SystemTelemetry.Format(totalRam), SystemTelemetry.Format(totalDisk), totalActions.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        string[] labels = { "de RAM liberada", "de espaço no disco", "ações feitas" };
        // Width of each of the three stat columns. With Width = 800 and scale 1: min(336, 420) / 3
        // = 112.
        int third = (int)(Math.Min(Width * 0.42f, 420 * scale) / 3f);
        int ty = (int)(44 * scale);
        using (Font big = Theme.Font(17f, true))
        using (Font small = Theme.Font(8.5f, false))
            for (int i = 0; i < 3; i++)
            {
                // Columns start at 20 scaled px and step by one column width each.
                int lx = (int)(20 * scale) + i * third;
                TextRenderer.DrawText(g, values[i], big, new Rectangle(lx, ty, third, (int)(34 * scale)), i == 0 ? Theme.Accent : Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(g, AppLanguage.T(labels[i]), small, new Rectangle(lx, ty + (int)(34 * scale), third, (int)(36 * scale)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }

        // Gráfico de barras por dia na metade direita.
        int chartLeft = (int)(20 * scale) + third * 3 + (int)(16 * scale);
        // The chart fills the space between the stat columns and the right padding. With Width =
        // 800, Height = 200 and scale 1, it starts at x = 372, is 408 wide and 128 tall, and its
        // bottom edge is at y = 174.
        Rectangle chart = new Rectangle(chartLeft, (int)(46 * scale), Width - (pad * 2 + third * 3 + (int)(16 * scale)), Height - (int)(72 * scale));
        // On a narrow card the bars, the axis and both axis labels are skipped entirely.
        if (chart.Width < 80) return;
        // The floor of 1 prevents division by zero when Days is empty or every day has zero
        // actions.
        int maxActions = Math.Max(1, Days.Count == 0 ? 1 : Days.Max(d => d.Actions));
        // One slot per day. With a 408 px chart, 7 days give slots of about 58.3 px and bars of
        // about 36.1 px, while 30 days give about 13.6 px and 8.4 px.
        float slot = chart.Width / (float)Math.Max(1, Days.Count);
        float barW = Math.Max(3, slot * 0.62f);
        using (Pen axis = new Pen(Theme.Line)) g.DrawLine(axis, chart.X, chart.Bottom, chart.Right, chart.Bottom);
        for (int i = 0; i < Days.Count; i++)
        {
            DayImpact d = Days[i];
            // A zero-action day is drawn as a 2 px stub. Any other day is scaled against the
            // busiest day, with a 4 px minimum: 3 actions out of a maximum of 6 on a 128 px chart
            // give a 64 px bar.
            float barH = d.Actions == 0 ? 2 : Math.Max(4, chart.Height * (d.Actions / (float)maxActions));
            var r = new RectangleF(chart.X + (i * slot) + (slot - barW) / 2f, chart.Bottom - barH, barW, barH);
            // The corner radius is capped at 4 px and at half the bar width, so thin bars still
            // round cleanly.
            using (GraphicsPath bar = Theme.Round(Rectangle.Round(r), (int)Math.Min(4, barW / 2)))
            using (SolidBrush br = new SolidBrush(d.Actions == 0 ? Theme.Disabled : (i == Days.Count - 1 ? Theme.Accent : Theme.Mix(Theme.Card, Theme.Accent, 0.6f)))) g.FillPath(br, bar);
        }
        using (Font tiny = Theme.Font(8f, false))
        {
            // The left label follows Period, not Days.Count, so it only matches the bars when the
            // two agree.
            TextRenderer.DrawText(g, AppLanguage.T(Period == 7 ? "7 dias atrás" : "30 dias atrás"), tiny, new Rectangle(chart.X, chart.Bottom + 4, chart.Width / 2, (int)(16 * scale)), Theme.Muted, TextFormatFlags.Default);
            TextRenderer.DrawText(g, AppLanguage.T("hoje"), tiny, new Rectangle(chart.X + chart.Width / 2, chart.Bottom + 4, chart.Width / 2, (int)(16 * scale)), Theme.Muted, TextFormatFlags.Right);
        }
    }
}

/// <summary>
/// Ajuda para botões que não trazem a própria Nota: casa o nome técnico do botão
/// ou o texto visível com um dicionário. Assim os botões ganham ajuda sem reescrever a tela inteira.
/// </summary>
internal static class ButtonHelp
{
    // Por nome técnico.
    internal static readonly Dictionary<string, string> ByName = new Dictionary<string, string> {
        {"advanced-simulate", "Mostra o que mudaria, sem aplicar nada."},
        {"audit-run", "Lê as proteções do Windows (antivírus, firewall, TPM, BitLocker…). Só leitura · leva alguns segundos."},
        {"audit-fix", "Abre a tela do Windows onde ajustar o item selecionado."},
        {"backup-save", "Salva seus ajustes num arquivo seu (.lukebackup), para restaurar depois de formatar."},
        {"backup-restore", "Traz os ajustes salvos na conta. Você revisa antes de aplicar."},
        {"backup-delete", "Apaga o backup guardado na conta. Não mexe no PC."},
        {"bench-full", "Mede CPU, memória, disco e rede. Leva 1 a 2 minutos; feche jogos antes."},
        {"bench-stress", "Coloca a CPU no máximo por alguns minutos para ver temperatura e estabilidade. Esquenta o PC de propósito."},
        {"bench-ram-stability", "Testa a RAM procurando erros. Pode levar vários minutos."},
        {"bench-reference", "Usa esta medição como base para comparar as próximas."},
        {"bench-share", "Gera uma imagem com antes e depois para mandar aos amigos."},
        {"champ-start", "Deixa o PC no máximo para a partida: energia, serviços pausados, timer e Wi-Fi. Um clique volta tudo."},
        {"champ-stop", "Volta tudo como estava antes do modo campeonato."},
        {"champ-dnd", "Abre o Não perturbe do Windows (sem notificações na partida)."},
        {"changes-undo-all", "Volta o Windows ao que era antes do app, usando os backups. Pede confirmação."},
        {"changes-undo-since", "Desfaz só o que foi feito a partir da linha selecionada."},
        {"checkup-run", "Confere memória, monitor, placa de vídeo, energia e disco. Leva cerca de 1 minuto · só leitura."},
        {"checkup-fix", "Arruma o item selecionado, quando o app consegue. Tudo com backup."},
        {"complete-apply", "Mostra o plano completo para você revisar. Nada é aplicado sem confirmar."},
        {"complete-benchmark", "Mede o PC antes de otimizar, para comparar o ganho depois."},
        {"crash-clean", "Apaga os arquivos de despejo de travamentos antigos. Libera espaço; não mexe no Windows."},
        {"crash-memtest", "Agenda o teste de memória do Windows na próxima reinicialização."},
        {"disk-optimize", "Abre a otimização de unidades do Windows (TRIM no SSD, desfragmentar no HD)."},
        {"display-apply", "Muda resolução/Hz e espera 15 s: se você não confirmar, volta sozinho."},
        {"display-reset", "Volta ao último modo de tela salvo."},
        {"display-profile-save", "Quando o jogo abrir, usa este modo de tela; quando fechar, volta."},
        {"driver-wu-search", "Procura drivers no Windows Update. Só procura; você escolhe o que instalar."},
        {"driver-wu-install", "Instala os drivers marcados pelo Windows Update. Crie um ponto de restauração antes."},
        {"driver-wu-all", "Instala todas as atualizações de driver, menos a de vídeo (essa é melhor pelo fabricante)."},
        {"driver-restore", "Cria um ponto de restauração do Windows antes de mexer em drivers."},
        {"dup-scan", "Procura arquivos iguais (mesmo conteúdo) nas suas pastas. Só leitura."},
        {"dup-mark", "Marca as cópias e deixa sempre uma de cada grupo."},
        {"dup-delete", "Manda as cópias marcadas para a Lixeira (dá para recuperar)."},
        {"fan-bios", "Reinicia o PC direto na BIOS/UEFI, onde as ventoinhas são configuradas. Salve tudo antes."},
        {"gameconfig-apply", "Escreve a configuração gráfica escolhida no arquivo do jogo, com backup."},
        {"gameconfig-undo", "Volta o arquivo de configuração do jogo para como estava."},
        {"gamemode-enable", "Quando um jogo abrir, o app aplica energia e prioridade sozinho; quando fechar, volta."},
        {"gamemode-scan", "Procura jogos da Steam, Epic, Riot, GOG, Ubisoft e Battle.net neste PC."},
        {"gamemode-screen", "Tela cheia com CPU, GPU, RAM e ping grandes (F11)."},
        {"gamemode-shaders", "Apaga o cache de shaders. O primeiro jogo depois pode carregar um pouco mais devagar."},
        {"gamebackup-save", "Guarda configurações de vídeo e teclas dos seus jogos na sua conta."},
        {"gamebackup-restore", "Traz de volta as configurações salvas na conta para este PC."},
        {"latency-start", "Mede quanto tempo os drivers seguram o processador. Leva o tempo escolhido · só leitura."},
        {"maintenance-enable", "Uma vez por semana, no dia e hora escolhidos, o app limpa e confere o PC sozinho."},
        {"memory-oneclick", "Tira da memória o que os apps não estão usando. Seguro; nada é fechado."},
        {"memory-deep-run", "Limpeza mais forte (como o RAMMap): pode deixar o PC um pouco mais lento por alguns segundos."},
        {"memory-deep-standby", "Esvazia só a lista de espera da memória."},
        {"mouse-start", "Mexa o mouse em círculos por 3 segundos para medir a taxa real (Hz)."},
        {"net-long-start", "Mede perda de pacotes e oscilação por vários minutos. Bom para provar problema à operadora."},
        {"net-users-pause", "Pausa o Windows Update por 7 dias para liberar a internet."},
        {"official-repair-all", "Roda DISM e SFC do Windows para reparar arquivos do sistema. Pode demorar 15 a 30 minutos."},
        {"osd-on", "Mostra FPS, CPU, GPU e temperatura por cima do jogo (sem injetar nada). Ctrl+Shift+O liga e desliga."},
        {"pause-run", "Pausa os serviços marcados até reiniciar ou até você retomar. Não desinstala nada."},
        {"pause-resume", "Volta os serviços pausados ao normal."},
        {"phone-start", "Liga uma página no seu Wi-Fi com temperatura e FPS para ver no celular."},
        {"phone-newkey", "Troca a senha do endereço: quem tinha o link antigo perde o acesso."},
        {"ping-run", "Mede o ping até o roteador, a internet e servidores de jogos no Brasil."},
        {"profile-save", "Salva a seleção atual de otimizações com o nome escrito ao lado."},
        {"profile-load", "Marca de novo as otimizações do perfil. Você revisa antes de aplicar."},
        {"programs-uninstall", "Abre o desinstalador oficial do programa selecionado."},
        {"results-cancel", "Para depois do item atual; o que já foi feito fica registrado com backup."},
        {"runtimes-install", "Instala os componentes marcados (Visual C++, .NET, DirectX) pelos pacotes oficiais."},
        {"score-refresh", "Calcula a nota do PC de novo com as leituras atuais."},
        {"score-wizard", "Faz 4 perguntas e monta uma otimização sob medida para você revisar."},
        {"settings-install", "Copia o app para Arquivos de Programas e cria atalhos no menu Iniciar."},
        {"settings-uninstall", "Remove o app do PC. Seus backups ficam guardados, a não ser que você escolha apagar."},
        {"settings-reset", "Volta as preferências do app ao padrão. Perfis salvos continuam."},
        {"settings-restart", "Fecha e abre o app de novo para aplicar o visual novo."},
        {"share-make", "Gera um código com os seus ajustes para mandar a um amigo."},
        {"share-import", "Lê o código de um amigo. Nada é aplicado sem você revisar."},
        {"shutdown-arm", "Agenda o desligamento. Antes de desligar, o app avisa e dá 60 segundos para cancelar."},
        {"shutdown-cancel", "Cancela o desligamento agendado (mesmo se já estiver contando)."},
        {"space-scan", "Mostra as pastas que mais ocupam o disco. Só leitura."},
        {"space-delete", "Manda a pasta ou arquivo selecionado para a Lixeira (dá para recuperar)."},
        {"support-ask", "Procura a resposta nas dúvidas mais comuns na hora."},
        {"support-send", "Manda a sua mensagem direto para o suporte."},
        {"suspect-scan", "Procura falsos otimizadores, cheats com vírus e mineradores. Só leitura."},
        {"suspect-defender", "Pede ao Microsoft Defender para verificar o arquivo do item."},
        {"suspect-recycle", "Manda o arquivo para a Lixeira. Feche o programa antes."},
        {"updates-check", "Procura uma versão nova do BelmeLix."},
        {"updates-install", "Baixa, confere a assinatura e instala a versão nova. O app reabre sozinho."},
        {"updates-verify", "Confere se um arquivo é original comparando o código SHA-256."},
        {"virus-quick", "Verifica os lugares mais comuns de vírus com o Defender. Leva poucos minutos."},
        {"virus-full", "Verifica o PC inteiro com o Defender. Pode levar mais de 1 hora."},
        {"virus-offline", "Reinicia o PC e verifica antes do Windows abrir (pega o que se esconde). Salve tudo antes."},
        {"virus-remove", "Remove as ameaças encontradas pelo Defender."},
        {"virus-update", "Atualiza as definições de vírus do Defender."},
        {"virus-hijack", "Confere se navegador, DNS e arquivo hosts foram sequestrados."},
        {"winget-upgrade-everything", "Atualiza todos os programas que têm versão nova, pelo winget da Microsoft."},
        {"winget-install-apply", "Instala os programas marcados pelo winget (fontes oficiais)."},
        {"automation-new", "Cria uma regra: quando algo acontecer, o app faz uma ação segura sozinho."},
        {"automation-suggest", "Adiciona 3 regras úteis: Modo jogo ao abrir jogo, liberar RAM acima de 90% e limpar temporários de madrugada."},
        {"dashboard-customize", "Escolha o que aparece no Painel e a ordem das ações rápidas."},
        {"dashboard-mini", "Janelinha sempre visível com uso ao vivo e 4 ações."},
        {"quick-sweep", "Fecha apps leves, libera RAM, apaga temporários e limpa o DNS de uma vez."}
    };
    // Por texto visível, para abas inteiras (Ferramentas oficiais, Quarentena).
    internal static readonly Dictionary<string, string> ByText = new Dictionary<string, string> {
        {"Ler de novo", "Lê de novo do Windows. Não muda nada."},
        {"Parar", "Para a leitura ou o teste agora."},
        {"Cancelar", "Cancela sem aplicar nada."},
        {"Atualizar lista", "Lê a lista de novo."},
        {"Abrir pasta", "Abre a pasta no Explorador de Arquivos."},
        {"Exportar relatório", "Salva um arquivo de texto com o resultado."},
        {"Salvar relatório", "Salva um arquivo de texto com o resultado."},
        {"Gerenciador de Dispositivos", "Abre o Gerenciador de Dispositivos do Windows."}
    };
    /// <summary>
    /// Returns the note for the control name if there is one, otherwise the note for the visible
    /// text, otherwise null. Both dictionaries use the default case-sensitive comparer, so matches
    /// must be exact. For example, For("dup-scan", "Parar") returns the dup-scan note, and
    /// For(null, "Parar") falls back to the text table.
    /// </summary>
    internal static string For(string name, string text)
    {
        string note;
        // The IsNullOrEmpty checks skip the lookup for a missing name or text, which also keeps
        // TryGetValue from throwing on a null key.
        if (!string.IsNullOrEmpty(name) && ButtonHelp.ByName.TryGetValue(name, out note)) return note;
        if (!string.IsNullOrEmpty(text) && ButtonHelp.ByText.TryGetValue(text, out note)) return note;
        // Null tells the caller there is no help for this button.
        return null;
    }
}
