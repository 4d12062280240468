using System;
using System.ServiceProcess;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Principal;
using System.Web.Script.Serialization;

/// <summary>
/// Search helpers that rank app pages for a typed query, matching on accent-free, lowercase word
/// prefixes.
/// </summary>
static class QuickSearch {
    /// <summary>
    /// Strips diacritics by decomposing to FormD and dropping nonspacing marks, then lowercases
    /// invariantly, so "Memória" folds to "memoria" and matches a query typed without accents. Null
    /// or empty input gives "".
    /// </summary>
    public static string Fold(string s) {
        if (String.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s.Normalize(NormalizationForm.FormD)) {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(Char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Extra search words per page title. Values are already folded, because Rank folds them again
    /// through Tokens and an accented word here would still match.
    /// </summary>
    public static readonly Dictionary<string, string> PageWords = new Dictionary<string, string> {
        { "Painel", "inicio home cpu gpu uso temperatura agora" },
        { "Otimizações", "ajustes todos catalogo tweaks" },
        { "Desempenho máximo", "turbo fps performance" },
        { "Jogos", "games jogo prioridade" },
        { "Modo jogo automático", "modo jogo game mode automatico nucleos cores" },
        { "FPS e stutter", "fps frametime engasgo stutter travando lento lentidao engasgando lag slow" },
        { "Perfis de jogos", "perfil jogo gpu errada placa de video dedicada integrada wrong prioridade" },
        { "Histórico de FPS", "fps grafico tendencia historico partidas" },
        { "Latência do sistema", "dpc isr latencia driver engasgo" },
        { "Monitor na tela", "osd overlay fps na tela" },
        { "Memória", "ram memoria limpar liberar" },
        { "Rede", "internet wifi cabo" },
        { "Ping dos jogos", "ping lag servidor latencia alto alta oscilando instavel high" },
        { "Rede para jogos", "qos dns rede jogo lag ping alto perda pacote jitter instavel high packet loss" },
        { "Temporários", "limpar limpeza lixo temp cache" },
        { "Faxina do Windows", "faxina lixo windows.old windows old atualizacao versao anterior drivers antigos esd limpeza de disco cleanmgr espaco pouco" },
        { "Consumo em segundo plano", "consumo segundo plano pesado lento cpu processador alto disco 100 processo escondido telemetria chupando" },
        { "Tarefas agendadas", "tarefas agendadas agendador task scheduler atualizador updater google edge opera telemetria nvidia" },
        { "O que ocupa espaço", "espaco disco cheio arquivos grandes pouco sem lotado acabando storage full low space" },
        { "Remoção de vírus", "virus malware defender scan" },
        { "Drivers", "driver drivers atualizar placa video rede audio chipset" },
        { "Programas instalados", "desinstalar remover programa sobras" },
        { "Inicialização", "startup iniciar windows boot lenta lento demora demorando ligar slow" },
        { "Suporte", "ajuda suporte duvida mensagem" },
        { "Nota do PC", "nota pontuacao score" },
        { "Configuração dos jogos", "configuracao grafica cs2 valorant fortnite preset competitivo video" },
        { "Counter-Strike 2", "cs2 counter strike csgo autoexec opcoes de inicializacao launch options steam verificar arquivos placa de video gpu errada integrada dedicada wrong" },
        { "Mira e sensibilidade do CS2", "mira crosshair codigo de mira sensibilidade sensitivity dpi edpi cm 360 viewmodel pro profissional config de pro cs2" },
        { "Teste do mouse", "mouse polling hz aceleracao mira dpi" },
        { "Bateria", "bateria notebook ciclos autonomia saude" },
        { "Temperaturas", "temperatura quente superaquecimento esquentando graus" },
        { "PC no celular", "celular telefone wifi monitor remoto" },
        { "Checkup do PC", "checkup dual channel xmp ram hz monitor upgrade pcie verificar" },
        { "Wi-Fi", "wifi wi-fi canal roteador sinal rede sem fio" },
        { "Backup dos jogos", "backup jogos configuracoes formatar restaurar teclas" },
        { "Modo campeonato", "campeonato ranqueada torneio partida maximo windows update" },
        { "Programas suspeitos", "cheat hack virus falso booster suspeito minerador" },
        { "O que o app mudou", "desfazer tudo voltar mudancas original reverter" },
        { "Configurações", "opcoes preferencias settings tema idioma" }
    };

    /// <summary>
    /// Filler words in Portuguese and English that Rank drops from a query so they don't force
    /// every word to match. Entries must be folded, since they are compared against folded tokens.
    /// </summary>
    static readonly HashSet<string> StopWords = new HashSet<string> {
        "o", "a", "os", "as", "de", "da", "do", "das", "dos", "e", "em", "na", "no", "nas", "nos",
        "um", "uma", "meu", "minha", "meus", "minhas", "ta", "esta", "estou", "muito", "com", "pra",
        "para", "por", "que", "pc", "computador", "the", "my", "is", "on", "in", "of", "to", "and",
        "too", "very", "computer"
    };

    /// <summary>
    /// Splits on spaces and common punctuation with empty parts removed, so "FPS e stutter" gives
    /// "fps", "e", "stutter".
    /// </summary>
    static string[] Tokens(string s) {
        return Fold(s).Split(new[] { ' ', '-', '/', '(', ')', ',', '.', ':', '·' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Every remaining query token must prefix-match some title or body word, or the entry is
    /// dropped. Title hits weigh more: 6 for tokens of 3+ chars, 3 for shorter; body hits give 2 or
    /// 1. An empty or punctuation-only query returns an empty list.
    /// </summary>
    public static List<QuickEntry> Rank(string query, IEnumerable<QuickEntry> entries, int max) {
        var tokens = Tokens(query);
        if (tokens.Length == 0) return new List<QuickEntry>();
        var core = tokens.Where(t => !StopWords.Contains(t)).ToArray();
        // Stop words are removed only when something else is left, so a query made only of stop
        // words, like "meu pc", still searches with those words.
        if (core.Length > 0) tokens = core;
        var scored = new List<Tuple<QuickEntry, int>>();
        var folded = Fold(query).Trim();
        foreach (var entry in entries) {
            var titleTokens = Tokens(entry.Title);
            var bodyTokens = Tokens(entry.Detail + " " + entry.Words);
            int score = 0;
            bool all = true;
            foreach (var token in tokens) {
                // The first match stops the check, so a token found in both title and body counts
                // only once, at the title weight.
                if (titleTokens.Any(w => w.StartsWith(token))) score += token.Length >= 3 ? 6 : 3;
                else if (bodyTokens.Any(w => w.StartsWith(token))) score += token.Length >= 3 ? 2 : 1;
                else { all = false; break; }
            }
            if (!all) continue;
            // Whole-query bonuses: a title equal to the folded query adds 20, a title that starts
            // with it adds 8. For "rede", "Rede" gets 6+20+2 (page) = 28, while "Rede para jogos"
            // gets 6+8+2 = 16.
            var fTitle = Fold(entry.Title);
            if (fTitle == folded) score += 20;
            else if (fTitle.StartsWith(folded)) score += 8;
            if (entry.Kind == "page") score += 2;
            scored.Add(Tuple.Create(entry, score));
        }
        // Equal scores go to the shorter title first. Take(max) caps the count, and max ≤ 0
        // returns nothing.
        return scored.OrderByDescending(s => s.Item2).ThenBy(s => s.Item1.Title.Length).Take(max).Select(s => s.Item1).ToList();
    }
}

/// <summary>
/// Tiny HTTP server giving a phone on the LAN a live stats page, reachable only under a secret path
/// from private or loopback addresses.
/// </summary>
static class PhoneServer {
    public const int FirstPort = 8765;
    static TcpListener listener;
    static Thread worker;
    public static int Port;
    /// <summary>
    /// Stop nulls the listener, so this flips to false at once even while the old accept thread is
    /// still unwinding.
    /// </summary>
    public static bool Running { get { return listener != null; } }

    /// <summary>
    /// Volatile so Serve threads on the pool read the latest snapshot that Update writes, without
    /// locks.
    /// </summary>
    static volatile string json = "{}";
    static string key = "";

    /// <summary>
    /// 8 random bytes mapped onto a 31-character alphabet, giving an 8-character key.
    /// </summary>
    public static string NewKey() {
        var bytes = new byte[8];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        // The alphabet has no i, l, o, 0 or 1, so the key can be read and typed from the screen
        // without confusing look-alike characters.
        return new string(bytes.Select(b => "abcdefghjkmnpqrstuvwxyz23456789"[b % 31]).ToArray());
    }

    /// <summary>
    /// Accepts loopback, IPv4 10/8, 172.16/12, 192.168/16, 169.254/16, IPv6 link-local, site-local
    /// and fc00::/7 (the 0xfe mask catches both fc and fd). Null is rejected.
    /// </summary>
    public static bool IsPrivate(IPAddress ip) {
        if (ip == null) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        // Dual-stack sockets can report IPv4 peers as ::ffff:a.b.c.d, so these are unwrapped
        // before the IPv4 byte checks.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ((ip.GetAddressBytes()[0] & 0xfe) == 0xfc);
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// Maps an HTTP request line to "page" or "data", or null for anything else. Only GET under
    /// "/&lt;secret&gt;" is served, and the query string is ignored. An empty secret always returns
    /// null, so a server with no key serves nothing.
    /// </summary>
    public static string Route(string requestLine, string secret) {
        if (String.IsNullOrEmpty(requestLine) || String.IsNullOrEmpty(secret)) return null;
        var parts = requestLine.Split(' ');
        if (parts.Length < 2 || parts[0] != "GET") return null;
        var target = parts[1].Split('?')[0];
        if (target == "/" + secret || target == "/" + secret + "/") return "page";
        if (target == "/" + secret + "/dados") return "data";
        return null;
    }

    /// <summary>
    /// Private IPv4 addresses of active non-loopback adapters, used to show the phone which URL to
    /// open. Link-local 169.254.x is left out because another device can't reach it. Errors give an
    /// empty or partial list.
    /// </summary>
    public static List<string> LocalAddresses() {
        var result = new List<string>();
        try {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)) {
                foreach (var a in n.GetIPProperties().UnicastAddresses) {
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && IsPrivate(a.Address)
                        && !a.Address.ToString().StartsWith("169.254.")) result.Add(a.Address.ToString());
                }
            }
        } catch { }
        return result.Distinct().ToList();
    }

    public static void Update(string data) { json = data ?? "{}"; }

    /// <summary>
    /// Returns null on success or a localized error text. It tries ports 8765 through 8770 and
    /// keeps the first that binds.
    /// </summary>
    public static string Start(string secret) {
        // Stopping first ends any earlier loop, since that loop exits once the listener is no
        // longer its own.
        Stop();
        key = secret;
        for (int port = FirstPort; port <= FirstPort + 5; port++) {
            try {
                var l = new TcpListener(IPAddress.Any, port);
                l.Start();
                listener = l;
                Port = port;
                break;
            } catch (SocketException) { }
        }
        if (listener == null) return AppLanguage.Pick(AppLanguage.Foreign, "Nenhuma porta livre (8765 a 8770).", "No free port (8765-8770).");
        // The captured listener lets the loop tell when it has been replaced or stopped.
        var current = listener;
        worker = new Thread(() => { Loop(current); }) { IsBackground = true, Name = "phone" };
        worker.Start();
        return null;
    }

    public static void Stop() {
        // Nulled before Stop so the loop's ReferenceEquals check fails and the blocked
        // AcceptTcpClient throws, ending the thread.
        var l = listener;
        listener = null;
        try { if (l != null) l.Stop(); } catch { }
    }

    static void Loop(TcpListener l) {
        while (ReferenceEquals(listener, l)) {
            TcpClient client;
            try { client = l.AcceptTcpClient(); } catch { break; }
            // Each connection is handled on the pool, so one slow client can't hold up accepting
            // the next.
            ThreadPool.QueueUserWorkItem(_ => { Serve(client); });
        }
    }

    static void Serve(TcpClient client) {
        using (client) {
            try {
                // Timeouts of 3 seconds bound how long a silent or slow client can tie up a pool
                // thread.
                client.ReceiveTimeout = 3000;
                client.SendTimeout = 3000;
                var remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = reader.ReadLine();
                // Header lines are read and thrown away, at most 61, until the blank line. Reading
                // them before replying lets the client finish sending.
                for (int i = 0; i <= 60; i++) {
                    var line = reader.ReadLine();
                    if (String.IsNullOrEmpty(line)) break;
                }
                // Requests from non-private addresses always get 404, even with the right key.
                var route = IsPrivate(remote) ? Route(request, key) : null;
                string body, type; int status = 200;
                if (route == "page") { body = Page(); type = "text/html; charset=utf-8"; }
                else if (route == "data") { body = json; type = "application/json; charset=utf-8"; }
                else { body = ""; type = "text/plain"; status = 404; }
                var bytes = Encoding.UTF8.GetBytes(body);
                // Content-Length counts UTF-8 bytes, not characters. The page holds non-ASCII text
                // such as "°" and "—", so body.Length would be wrong.
                var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") +
                    "\r\nContent-Type: " + type + "\r\nContent-Length: " + bytes.Length +
                    "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff" +
                    "\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(bytes, 0, bytes.Length);
            } catch { }
        }
    }

    /// <summary>
    /// Self-contained page that polls "dados" under its own path (with or without the trailing
    /// slash) every 1.5 s. It builds cells with
    /// textContent so values such as the game name are never read as HTML.
    /// </summary>
    public static string Page() {
        bool foreign = AppLanguage.Foreign;
        return "<!doctype html><html lang=\"" + (foreign ? AppLanguage.HtmlCode : "pt-BR") + "\"><head>"
        + "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
        + "<title>BelmeLix</title><style>"
        + "body{margin:0;background:#070d15;color:#f2f7ff;font:16px system-ui,sans-serif}"
        + "h1{font-size:18px;margin:16px;color:#12d7e9}"
        + "#g{display:grid;grid-template-columns:1fr 1fr;gap:10px;padding:0 12px 16px}"
        + ".t{background:#0f1a28;border:1px solid #22364a;border-radius:16px;padding:14px}"
        + ".t b{display:block;font-size:12px;color:#9fb1c5;letter-spacing:.5px}"
        + ".t span{font-size:25px;font-weight:700;white-space:nowrap}"
        + ".w{grid-column:1/3}.w span{white-space:normal}"
        + ".hot span{color:#ff8a7a}#s{margin:0 16px;color:#6f8499;font-size:12px}"
        + "</style></head><body><h1>BelmeLix</h1><div id=\"g\"></div><p id=\"s\"></p><script>"
        + "const L=" + AppLanguage.Pick(foreign,
            "{cpu:'Processador',gpu:'Placa de vídeo',ram:'Memória',ping:'Ping',fps:'FPS',game:'Jogo',off:'Sem resposta do PC: o app está aberto?'}",
            "{cpu:'CPU',gpu:'GPU',ram:'RAM',ping:'Ping',fps:'FPS',game:'Game',off:'PC unreachable: is the app open?'}") + ";"
        + "function t(k,v,hot,wide){const d=document.createElement('div');d.className='t'+(hot?' hot':'')+(wide?' w':'');const b=document.createElement('b');b.textContent=L[k];const s=document.createElement('span');s.textContent=v;d.append(b,s);return d;}"
        + "function n(v,u){return v==null?'—':Math.round(v)+u;}"
        + "async function tick(){try{const r=await fetch(location.pathname.replace(/\\/?$/,'/')+'dados',{cache:'no-store'});const d=await r.json();"
        + "const g=document.getElementById('g');g.replaceChildren(t('cpu',n(d.cpuTemp,'°')+' · '+n(d.cpu,'%'),d.cpuTemp>=90),"
        + "t('gpu',n(d.gpuTemp,'°')+' · '+n(d.gpu,'%'),d.gpuTemp>=85),t('ram',n(d.ram,'%')),t('ping',(d.ping||'—').replace(/^Ping /,'')),"
        + "t('fps',n(d.fps,''),false,true),...(d.game?[t('game',d.game,false,true)]:[]));"
        + "document.getElementById('s').textContent=new Date().toLocaleTimeString();}catch(e){document.getElementById('s').textContent=L.off;}}"
        + "tick();setInterval(tick,1500);</script></body></html>";
    }

    /// <summary>
    /// Builds the snapshot JSON by hand. Null or NaN numbers become null, and values are rounded to
    /// 1 decimal with an invariant culture so the decimal point is always '.'.
    /// </summary>
    public static string Json(double? cpuTemp, double? cpu, double? gpuTemp, double? gpu, double? ram, string ping, double? fps, string game) {
        Func<double?, string> num = v => (v == null || Double.IsNaN(v.Value)) ? "null" : Math.Round(v.Value, 1).ToString(CultureInfo.InvariantCulture);
        Func<string, string> str = s => s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("<", "\\u003c") + "\"";
        return "{\"cpuTemp\":" + num(cpuTemp) + ",\"cpu\":" + num(cpu) + ",\"gpuTemp\":" + num(gpuTemp) + ",\"gpu\":" + num(gpu)
            + ",\"ram\":" + num(ram) + ",\"ping\":" + str(ping) + ",\"fps\":" + num(fps) + ",\"game\":" + str(String.IsNullOrEmpty(game) ? null : game) + "}";
    }
}

/// <summary>
/// Borderless maximized status screen. Buttons report their id through Command, and Set updates the
/// value cells.
/// </summary>
sealed class GameScreen : Form {
    readonly Dictionary<string, Label> values;
    public Action<string> Command;
    public GameScreen() {
        values = new Dictionary<string, Label>();
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        // KeyPreview lets Esc and F11 close the screen even when a button has focus.
        KeyPreview = true;
        ShowInTaskbar = true;
        Text = "BelmeLix";
        Name = "game-screen";
        try { Icon = BrandAssets.CreateIcon(); } catch { }
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F11) Close(); };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(48, 32, 48, 32) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        Controls.Add(layout);
        bool foreign = AppLanguage.Foreign;
        layout.Controls.Add(Theme.Label(AppLanguage.Pick(foreign, "Tela de jogo", "Game screen"), 24, Theme.Text, true), 0, 0);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        for (int i = 0; i < 2; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.Controls.Add(grid, 0, 1);
        var items = new[] {
            Tuple.Create("cpu", AppLanguage.Pick(foreign, "PROCESSADOR", "PROCESSOR")),
            Tuple.Create("gpu", AppLanguage.Pick(foreign, "PLACA DE VÍDEO", "GRAPHICS CARD")),
            Tuple.Create("ram", AppLanguage.Pick(foreign, "MEMÓRIA", "MEMORY")),
            Tuple.Create("ping", "PING"), Tuple.Create("fps", "FPS"),
            Tuple.Create("mode", AppLanguage.Pick(foreign, "MODO JOGO", "GAME MODE")) };
        foreach (var item in items) {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Margin = new Padding(10), Padding = new Padding(22) };
            var cap = Theme.Label(item.Item2, 11, Theme.Muted, true);
            cap.Dock = DockStyle.Top;
            cap.Height = 30;
            var val = Theme.Label("—", 34, Theme.Text, true);
            val.Dock = DockStyle.Fill;
            val.Name = "game-screen-" + item.Item1;
            val.AutoEllipsis = false;
            // Fill is added before Top: WinForms docks in reverse order, so the caption takes the
            // top 30 px and the value fills the rest.
            panel.Controls.Add(val);
            panel.Controls.Add(cap);
            grid.Controls.Add(panel);
            values[item.Item1] = val;
        }
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10, 16, 0, 0) };
        layout.Controls.Add(bar, 0, 2);
        Action<string, string, bool> addButton = (id, label, primary) => {
            var b = Theme.Button(label, primary);
            b.Name = "game-screen-" + id;
            b.Width = 260;
            b.Height = 54;
            b.Margin = new Padding(0, 0, 14, 0);
            b.Click += (s, e) => { if (Command != null) Command(id); };
            bar.Controls.Add(b);
        };
        addButton("gamemode", AppLanguage.Pick(foreign, "Ligar/desligar Modo jogo", "Game Mode on/off"), true);
        addButton("ram", AppLanguage.Pick(foreign, "Liberar memória agora", "Free memory now"), false);
        addButton("osd", AppLanguage.Pick(foreign, "FPS na tela (OSD)", "FPS on screen (OSD)"), false);
        addButton("close", AppLanguage.Pick(foreign, "Voltar ao app (Esc)", "Back to the app (Esc)"), false);
        layout.Controls.Add(Theme.Label(AppLanguage.Pick(foreign,
            "Atualiza a cada 2 segundos. Esc ou F11 fecha.", "Updates every 2 seconds. Esc or F11 closes."), 10, Theme.Muted, false), 0, 3);
        DalbedexTheme.ApplyTree(this);
    }
    /// <summary>
    /// Unknown ids are ignored. warn colours the value red, and calling it again with warn false
    /// resets it.
    /// </summary>
    public void Set(string id, string text, bool warn) {
        Label l;
        if (values.TryGetValue(id, out l)) { l.Text = text; l.ForeColor = warn ? Theme.Red : Theme.Text; }
    }
}
