/*
 * Holds the release notes for each app version in two parallel tables and returns the lines for
 * one version in the language asked for. The Portuguese table, Notes, decides whether a version
 * has notes at all. The English table, NotesEn, only supplies partner lines by position. Pending
 * is the gate for an automatic notice: it compares the last version seen with the current one and,
 * when they differ, passes the current version to For. For looks the version up in Notes and, for
 * English, pairs each Portuguese line with the English line at the same index through
 * AppLanguage.Pick. There is no shared state other than the two read-only tables, and the methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Static holder with no instance state; the two dictionaries are built once by their field
/// initializers before the class is first used and are only read by the methods here. Nothing in
/// this class records which version the user has seen, so Pending gives the same answer every time
/// it gets the same arguments, and storing the new last-seen value has to happen outside it.
/// </summary>
static class WhatsNew
{
    /// <summary>Notas da versao atual, nas duas linguas. Devolve null quando o
    /// aviso nao se aplica: primeira execucao ou as notas ja foram vistas.</summary>
    internal static string[] Pending(string lastSeen, string current, bool en)
    {
        // string.IsNullOrEmpty treats a null and an empty stored value the same way, so both mean
        // that no earlier version is known and no notice is due. This check runs before the
        // equality test, so an empty lastSeen with an empty current also returns null here rather
        // than reaching For.
        if (string.IsNullOrEmpty(lastSeen)) return null;
        // The == operator on strings is an exact, ordinal and case-sensitive comparison, not a
        // version ordering, so any difference counts. For example, lastSeen "8.11.0" with current
        // "9.0.0" goes on to the lookup. A downgrade such as lastSeen "9.0.0" with current
        // "8.11.0" also gets past this line and shows the 8.11.0 notes. Text that differs only by
        // a trailing space also gets through.
        if (lastSeen == current) return null;
        // A notice is due, but the result can still be null when the current version has no entry
        // in Notes. For example, current "9.0.1" gets past both checks, and then the lookup in For
        // fails. Callers therefore have to test for null even after a version change. When current
        // is null and lastSeen is not empty, For turns the null into an empty key, which matches
        // no key in the table, so the result is also null.
        return For(current, en);
    }

    /// <summary>Notas de uma versao especifica, no idioma pedido.</summary>
    internal static string[] For(string version, bool en)
    {
        // Receives the Portuguese lines on a successful lookup. This array sets the count and
        // order of the lines returned by both language paths.
        string[] pt;
        // Dictionary.TryGetValue throws ArgumentNullException for a null key, so a null version is
        // replaced with the empty string first. The tables have no empty key, so that lookup
        // simply fails and returns null. Notes is always looked up first, so a version that exists
        // only in NotesEn still gets null in either language.
        if (!Notes.TryGetValue(version ?? "", out pt)) return null;

        // On the Portuguese path the array stored in Notes is returned as it is, with no new
        // array. The English path below always builds a new array of the same length.
        if (!en) return pt;

        // Receives the English partner lines. The lines are paired only by index: line i of a
        // version in NotesEn belongs with line i of the same version in Notes.
        string[] inEnglish;
        // The English list is used only when the version exists in NotesEn and has exactly as many
        // lines as the Portuguese list. Otherwise the whole Portuguese array stands in for it, so
        // both arguments passed to Pick are the Portuguese line. The length check keeps
        // inEnglish[i] inside its bounds for every index the loop reaches. It also stops lines
        // from shifting across entries. For example, if an English list had 3 lines against 4
        // Portuguese ones, all four pairs would become Portuguese-Portuguese rather than three
        // pairs plus an out-of-range read.
        if (!NotesEn.TryGetValue(version, out inEnglish) || inEnglish.Length != pt.Length)
            inEnglish = pt;

        // The array is sized from the Portuguese count, which also equals the English count here
        // or is the same array after the fallback. The result therefore has one entry per
        // Portuguese line, in the same order.
        var list = new string[pt.Length];
        for (int i = 0; i < pt.Length; i++)
            list[i] = AppLanguage.Pick(true, pt[i], inEnglish[i]);
        // Every slot holds whatever AppLanguage.Pick returned for that pair, with true as its
        // first argument. The caller always gets a new array on this path, so later changes to the
        // result leave the tables as they are.
        return list;
    }

    /// <summary>
    /// Main table, keyed by the exact version string that Pending and For receive, using the
    /// dictionary's default ordinal, case-sensitive comparer. A key must match the version text
    /// exactly, so "8.10.0" and "8.10" count as different versions. The entries are written newest
    /// first, but lookups go by key and never depend on that order. When a version is added here,
    /// NotesEn needs an entry with the same key and the same number of lines, in matching order.
    /// Without that, For falls back to the Portuguese text for English.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Notes =
        new Dictionary<string, string[]>
        {
            { "9.0.0", new[] {
                "Gratuito de verdade: sem conta, chave, pagamento, teste ou limite. Baixou, abriu, usou",
                "Otimização total no Início: lê o PC, mostra o que muda, pede uma confirmação só, confere cada ajuste no Windows e desfaz tudo num clique",
                "Resultado honesto por ajuste: aplicado e verificado, já estava configurado, não aplicável, permissão negada, falha e mais, sempre com o motivo",
                "Menu em seis áreas: Início, Otimizar, Personalizar, Ferramentas, Histórico e Configurações",
                "O app abre sem pedir administrador; o Windows pede permissão só na hora de aplicar o que precisa",
                "Nada roda sozinho sem você ligar: bandeja, RAM automática, atalhos, Discord e buscas em segundo plano vêm desligados",
                "Atualização por aviso assinado no site: o app confere a assinatura e o SHA256 antes de instalar e nunca obriga a atualizar",
                "Faxina rápida, bandeja e atalhos apagam só temporários que o Windows recria; o resto fica na Limpeza, com prévia",
                "Backup das configurações e dos jogos em arquivo seu, e relatório para o suporte que você lê antes de copiar",
                "Sem nota inventada: o Início mostra leituras reais do PC ou Indisponível",
            } },
            { "8.11.0", new[] {
                "Desfazer na tela de resultado: a lista da Otimização Completa só é relida depois que o desfazer termina",
                "CS2: se o autoexec não puder ser gravado (somente leitura, antivírus), nada fica anotado, e o Desfazer não apaga um autoexec que você criar depois",
                "Analisar o PC pelo atalho da barra de tarefas ou pela bandeja avisa quando outra janela do app está aberta ou o app está ocupado, e o resultado da Otimização Completa aparece mais rápido",
                "Desfazer só este: em O que o app mudou, volta um lote antigo sem desfazer os lotes independentes que vieram depois; se um lote mais novo mexeu nos mesmos ajustes, o app diz qual",
                "Alteração interrompida (app fechado ou PC desligado) aparece como interrompida no Histórico, com aviso ao abrir; nada é reaplicado e o Desfazer continua valendo",
                "Aberto com a senha de outra conta no UAC: ajustes por usuário ficam de fora em vez de irem para a conta errada; os do PC inteiro continuam",
                "PC de empresa ou escola (num domínio): ajustes que gravam política do Windows ficam de fora, para não sobrescrever as políticas do administrador da rede",
                "Automações não liberam RAM, não limpam nem trocam para economia no meio de uma partida: esperam o jogo fechar",
                "Nota do PC: item que não deu para ler não vale nota cheia (a nota diz quantos itens foram lidos) e o Modo jogo automático virou dica opcional",
                "Busca (Ctrl+K) por sintoma: travando, ping alto, pouco espaço, inicialização lenta, jogo na GPU errada",
                "Histórico com os estados traduzidos e dicas do dia sem promessas de ganho",
                "Menu mais enxuto: 25 ferramentas pouco usadas saíram do menu e da busca; quando outra tela precisa de uma delas, o link continua abrindo",
            } },
            { "8.10.1", new[] {
                "Cartões de Benchmark e placar com destaque legível nas imagens exportadas, inclusive ao usar o tema claro",
                "Configurações mantêm a cor aplicada quando uma preferência importada contém uma cor desconhecida",
                "Atalhos ABRIR atualizados para localizar a compilação comercial na pasta release",
            } },
            { "8.10.0", new[] {
                "Nova identidade visual Violet: roxo e lilás nos temas, botões, cartões e navegação",
                "Novo símbolo e ícone do BelmeLix, com identidade consistente no aplicativo",
                "Roxo como destaque padrão, com migração única do antigo azul e preservação das outras personalizações",
                "Paletas revisadas nos temas escuro, claro e OLED, mantendo cores distintas para alertas e resultados",
            } },
            { "8.9.1", new[] {
                "Desfazer no resultado restaura somente os backups da execução mostrada, preservando alterações de outros lotes",
                "Análise do PC: leituras incompletas não aparecem como 100% em dia; avisos também impedem o resultado de dizer que está tudo certo",
                "CS2: o índice do backup é salvo antes de escrever o autoexec, e falhas ao salvar o índice preservam as cópias",
                "Faxina do Windows: código de erro da Limpeza de Disco aparece como resultado parcial, sem anunciar sucesso indevido",
                "Conta bloqueada: a recusa confirmada pelo servidor invalida o token local durante a revalidação, preservando a sessão para consultar a conta",
                "Efeito Mica: imagens, temporizador e eventos são liberados ao fechar a janela; carregamentos atrasados não repõem imagens descartadas",
                "Animações respeitam os efeitos de animação desligados no Windows, inclusive depois de montar a janela principal",
                "Resultado da Otimização Completa: o estado depois da execução relê também funções que já estavam corretas, sem tratar a leitura anterior como atual",
                "Cancelar a análise durante a animação interrompe as próximas etapas sem continuar atualizando controles descartados",
                "Atualização do app: download e limpeza compartilham uma trava para impedir que a atualização automática e Atualizar agora disputem o mesmo arquivo",
            } },
            { "8.9.0", new[] {
                "Visual premium: tema mais profundo, cartões com luz e borda que acende, botões no degradê da marca e listas com etiquetas de estado",
                "Ícones novos em todo o app, com acabamento profissional, e um ícone próprio para cada página",
                "Cabeçalho novo: cada página mostra o grupo do menu, a busca virou uma pílula com o atalho Ctrl+K e o sino fica ao lado",
                "Painel renovado: a nota do PC em destaque, medidores com brilho, ladrilhos de ação e o cartão do Modo Turbo de cara nova",
                "Análise inteligente: o botão Analisar PC junta checkup, Nota do PC e otimizações numa varredura só e o Corrigir tudo aplica o que falta, com revisão e desfazer",
                "Tela de resultado depois de otimizar: o que foi aplicado e conferido no Windows, quanto estava em dia antes e depois, e Desfazer com um clique",
                "Windows 11: efeito Mica no menu (o papel de parede de leve, por trás) e a opção de usar a cor de destaque do Windows",
                "Animações suaves: troca de página em fade, números que sobem e ladrilhos que levantam (seguem o \"Efeitos de animação\" do Windows)",
                "Atalhos no ícone da barra de tarefas (clique direito): Analisar o PC, Faxina rápida, Modo jogo agora e Otimização Completa",
            } },
            { "8.8.0", new[] {
                "Nova página Faxina do Windows: apaga o Windows.old, as sobras da atualização de versão, as versões antigas de drivers e os registros da instalação pela Limpeza de Disco do próprio Windows",
                "Nova página Consumo em segundo plano: mede por 15 ou 60 s o que come processador, disco e memória escondido, diz o que é e abre a página que desliga",
                "Nova página Tarefas agendadas: atualizadores e telemetria que os programas mandam o Windows rodar sozinho, com desativar e desfazer",
                "Mais lixo para desligar: telemetria da NVIDIA, Intel, Dell e HP, o Device Census, o WinSAT e a telemetria do Office",
                "Limpeza com mais categorias: sobras dos instaladores de driver NVIDIA e AMD, drivers baixados pelo app da NVIDIA e registros antigos do Windows",
                "O Checkup avisa do Windows.old e da telemetria de programas, e o Painel ganha os atalhos para as páginas novas",
            } },
            { "8.7.2", new[] {
                "Sensibilidade com ponto ou vírgula: no Windows que usa vírgula nos números, 0.8 não vira mais 8 e o comando do autoexec sai certo",
            } },
            { "8.7.1", new[] {
                "Nova página Mira e sensibilidade: lê o código de mira do CS2 (o novo, que começa com CS, e o antigo CSGO-) e mostra os comandos para o console ou o autoexec",
                "Conversor de sensibilidade: troque o DPI do mouse sem mudar a mira, com eDPI e centímetros por volta de 360°",
            } },
            { "8.7.0", new[] {
                "Nova página Counter-Strike 2: opções de inicialização de cada conta, autoexec.cfg com desfazer e verificar arquivos do jogo pela Steam",
                "Placa de vídeo do jogo: o app mostra se o CS2 roda na integrada ou na dedicada e prende o jogo na dedicada com um clique",
                "Ping dos servidores da Valve: todas as regiões do CS2 medidas ao mesmo tempo, da mais perto para a mais longe",
                "Benchmark no jogo sem PresentMon: mede 30, 60 ou 90 segundos e compara antes e depois",
                "Checkup do PC: monitor ligado na placa-mãe, notebook na bateria e sem alarme falso de XMP em placa-mãe travada",
                "Desinstalar oferece desfazer antes tudo o que o app mudou no Windows",
            } },
            { "8.6.1", new[] {
                "Versão nova avisada também com o app aberto na bandeja: ele confere a cada 6 horas e o aviso do Windows traz o botão Atualizar agora",
                "A atualização é baixada numa pasta da instalação onde só o administrador grava: nenhum outro programa troca o arquivo antes de instalar",
                "Espanhol, francês, alemão e russo: 15 frases que apareciam em inglês no Windows agora vêm traduzidas",
                "Painel: o botão Ativar Modo Turbo não fica mais cortado ao estreitar a janela",
            } },
            { "8.6.0", new[] {
                "Abre mais rápido: o idioma carrega só quando precisa e a biblioteca técnica é montada uma vez",
                "Relatórios, avisos, erros e resultados no seu idioma: mais de 1.700 frases novas traduzidas",
                "Modo jogo automático não liga mais com Wallpaper Engine ou OBS abertos, e um programa Java só conta como jogo depois de ficar em primeiro plano",
                "Trocar o DNS para Cloudflare, Google, Quad9, OpenDNS ou AdGuard passou a funcionar, e o desfazer volta os dois servidores",
                "Desinstalar não oferece mais apagar mundos do Minecraft, saves de jogos ou a biblioteca do GOG; pastas com dados seus pedem confirmação própria",
                "PC com o relógio algumas horas atrasado não fica mais preso em “relógio atrasado”",
                "Voltar a permitir a gravação da Game Bar não liga mais a gravação contínua em segundo plano, e três interruptores mostram o estado certo num Windows limpo",
                "Restaurar ajustes de segurança (como o SmartScreen), inclusive pelo “Desfazer tudo”, funciona com a confirmação “ENTENDO O RISCO”",
                "Atalho e botão “Liberar RAM” com o app na bandeja liberam de verdade e mostram quanto",
                "Em PCs com placa NVIDIA, o monitor na tela pesa bem menos e não apaga mais os registros dos reparos",
                "Atualizar apps não esconde mais programas de nome comprido, e as Verificações do Windows reparam a imagem quando precisa",
                "Checkup de estabilidade não acusa mais disco corrompido em PC saudável, e o Benchmark avisa quando a perda de pacotes piora",
                "Atualização automática confere a versão e o arquivo de novo antes de instalar; Sticky Notes e OneNote não vêm mais marcados para remover",
            } },
            { "8.5.1", new[] {
                "Espanhol, francês, alemão e russo completos: mais de 500 textos que ainda apareciam em inglês agora estão no seu idioma",
                "Os 6 atalhos novos vêm desligados: não roubam mais Ctrl+Shift+N, R e F do navegador e de outros programas (ligue em Configurações → Atalhos)",
                "Automações: a regra diária das 21h às 23h não repete mais sem parar, e cada tempo de “PC parado” funciona",
                "“PC parado” não conta enquanto um jogo está aberto (quem joga no controle)",
                "Desligar quando o download terminar espera 10 minutos sem tráfego: a Steam não é interrompida descompactando",
                "Conquistas, datas e as novidades da versão também no seu idioma",
                "Botões que crescem até caber o texto traduzido, e nomes do menu lateral mais curtos onde não cabiam",
                "O menu lateral rola até a página aberta, e os nomes dos grupos cabem em todos os idiomas",
                "Abertura com barra animada, que fecha sozinha mesmo em PC lento",
                "Atalhos de teclado avisam quando outro programa já usa a mesma combinação",
                "Selos de conquista ocupam a largura toda e acompanham a letra 110% e 120%; Mira na tela e Modo Turbo sem texto cortado",
                "O seletor de modo do PC nunca fica marcando um modo que não entrou, e o app gasta menos CPU minimizado",
            } },
            { "8.5.0", new[] {
                "Aparência do seu jeito: cor de destaque, tema automático e preto OLED, fonte, cantos e fundo do Painel com o seu nome",
                "Abertura nova com a logo, primeira abertura que configura o app para você e dica do dia",
                "Painel personalizável, mini janela sempre visível, gráficos ao vivo e modos do PC com 1 clique",
                "Automações (“quando abrir um jogo → Modo jogo”), desligar o PC depois e aviso de app comilão",
                "Central de avisos no sino e avisos no estilo do Windows, com botões de ação",
                "Busca Ctrl+K que roda ações, atalhos de teclado que você escolhe e F1 com todos eles",
                "Mira na tela, modo streamer que esconde seus dados na live e monitor na tela com cor e transparência",
                "Placar da partida para compartilhar, e nível e XP junto das conquistas",
                "Cartão “Meu plano” na Conta e arquivo .dalbedex para levar as configurações do app para outro PC",
                "Configurações em cartões por assunto, Nota do PC com anel e conquistas em selos, e página Sobre",
                "Dica ao passar o mouse em cada botão: o que ele faz, o risco e quanto demora",
                "Textos nunca cortados com letra 110% e 120%, e listas vazias que explicam o que fazer",
                "App também em espanhol, francês, alemão e russo",
            } },
            { "8.4.0", new[] {
                "Painel virou central: 11 ações de um clique (liberar RAM, temporários, DNS, Lixeira, shaders, modo jogo…) e as ferramentas demoradas separadas",
                "Faxina em 1 clique: fecha apps leves, libera RAM, apaga temporários e limpa o DNS, e mostra quanto liberou",
                "Cada ação mostra no próprio cartão o que fez (ex.: “Liberou 1,2 GB de RAM”) e o uso de CPU, RAM, placa e temperatura fica ao vivo no topo",
                "Ações rápidas também na bandeja perto do relógio, sem abrir o app",
                "Visual novo, mais limpo: cartões sem brilho, bordas leves e botão principal em azul sólido",
                "Cada tela com o seu ícone no título, e botões com o mesmo padrão de escrita em todo o app",
                "Menu lateral em grupos que abrem e fecham: só o que você usa fica aberto, e o app lembra",
                "Painel com saudação, nota do PC num anel colorido e o Modo Turbo com cara nova",
                "Listas vazias explicam o que fazer, sem texto repetido no topo e sem “Indisponível” gigante",
                "Avisos em cartão flutuante no canto da tela e listas mais limpas, sem listras",
                "Descartar e Revisar só aparecem quando há algo para revisar",
            } },
            { "8.3.1", new[] {
                "Configuração automática dos jogos certa em notebook e PC com placa integrada + dedicada",
                "Checkup não acusa mais memória lenta quando o BIOS informa a velocidade em MHz",
                "Programas suspeitos: mais rápido e sem apontar o próprio app nem ferramentas conhecidas",
                "Modo noite sai da economia em até 1 minuto quando um jogo abre, mesmo sem o Modo jogo",
                "Página Drivers rola em telas menores e textos em inglês completos",
            } },
            { "8.3.0", new[] {
                "Seu PC hoje: nota, checkup, temperatura e o próximo passo no topo do Painel",
                "Respostas na hora no Suporte para as dúvidas mais comuns; se não resolver, vai para o suporte",
                "Configuração dos jogos automática para a sua placa de vídeo (CS2, VALORANT e Fortnite)",
                "Modo campeonato: tudo no máximo para a ranqueada e um clique volta ao normal",
                "O que o app mudou: veja tudo por data e desfaça tudo de uma vez",
                "Aviso antes de o SSD falhar e teste de memória do Windows (Saúde do disco)",
                "Programas suspeitos: encontra falsos boosters de FPS e cheats com vírus",
                "Drivers de chipset, áudio e rede pelo fabricante oficial, e resumo da semana na bandeja",
            } },
            { "8.2.0", new[] {
                "Checkup do PC gamer: dual channel, XMP, monitor no Hz certo, placa no slot certo e conserto com um clique",
                "Aviso quando o monitor está num Hz menor do que aguenta (ex.: 144 Hz rodando em 60)",
                "O que fazer upgrade: a peça que mais vai dar FPS no seu PC",
                "Analisador de Wi-Fi: o canal mais livre para o seu roteador",
                "Perfil por jogo: o Modo jogo usa as escolhas de cada jogo sozinho (Perfis de jogos)",
                "Modo noite: economia de energia fora do horário de jogo (Configurações)",
                "Limpar todos os navegadores de uma vez, incluindo o cache de sites offline",
            } },
            { "8.1.0", new[] {
                "Núcleos só pro jogo: o jogo fica nos melhores núcleos e Discord/navegador nos outros (Modo jogo)",
                "Preset competitivo de CS2, VALORANT e Fortnite com um clique (Configuração dos jogos)",
                "Causa dos engasgos: o relatório da partida diz qual programa pesou na hora",
                "Teste do mouse: taxa de atualização real e movimentos perdidos",
                "Desinstalar agora limpa as sobras (pastas, registro e inicialização)",
                "Saúde da bateria, gráfico de temperaturas de 7 dias e aviso de drivers novos",
                "Busca rápida Ctrl+K, o PC no celular pelo Wi-Fi e tela cheia de jogo (F11)",
            } },
            { "8.0.0", new[] {
                "Assistente: responda 3 perguntas e o app monta a otimização ideal (na Nota do PC)",
                "Histórico de FPS por jogo: veja se o PC está melhorando ou piorando",
                "Atualizar todos os programas com um clique (Atualizar apps)",
                "Memória liberada sozinha quando passa de 85% e aviso de programa suspeito",
                "Verificar e reparar os arquivos do Windows com um clique (Verificações do Windows)",
                "Widget no canto da tela com CPU, placa de vídeo, RAM e ping",
                "Resumo do seu mês com o BelmeLix",
            } },
            { "7.9.0", new[] {
                "Nota do PC de 0 a 100, com o que fazer para subir, e conquistas",
                "Suporte dentro do app: mande sua dúvida com o diagnóstico do PC",
                "Detector de gargalo no relatório da partida (processador ou placa de vídeo)",
                "Limpar cache de shaders com um clique (e aviso quando o driver muda)",
                "Modo stream para OBS/Streamlabs e atalhos Ctrl+Shift+G e Ctrl+Shift+Q",
                "Rede: prioridade para o jogo, quem está usando a internet, teste longo de perda e Modo Wi-Fi gamer",
                "Temperatura do processador no ícone da bandeja",
                "Compare seu Benchmark com PCs iguais ao seu",
            } },
        };

    /// <summary>
    /// English partner table with the same keys as Notes. Each array is read position by position
    /// against the Portuguese array of the same version, so a line added, removed or moved on one
    /// side alone changes which English line sits at each index. A mismatch in count makes For drop
    /// this version's English lines entirely and show Portuguese instead. This table is consulted
    /// only when English is requested and the version was already found in Notes, so an entry that
    /// exists here alone is never returned.
    /// </summary>
    internal static readonly Dictionary<string, string[]> NotesEn =
        new Dictionary<string, string[]>
        {
            { "9.0.0", new[] {
                "Truly free: no account, key, payment, trial or limit. Download, open, use",
                "Total optimization on Home: reads the PC, shows what changes, asks for one confirmation, checks each setting in Windows and undoes everything in one click",
                "Honest result per setting: applied and verified, already set, not applicable, permission denied, failed and more, always with the reason",
                "Menu in six areas: Home, Optimize, Customize, Tools, History and Settings",
                "The app opens without asking for administrator; Windows asks for permission only when applying what needs it",
                "Nothing runs by itself unless you turn it on: tray, automatic RAM, shortcuts, Discord and background checks come off",
                "Updates through a signed notice on the site: the app checks the signature and the SHA256 before installing and never forces an update",
                "Quick sweep, tray and shortcuts delete only temporary files that Windows recreates; the rest stays in Cleanup, with a preview",
                "Settings and game backups in a file you keep, and a support report you read before copying",
                "No made-up score: Home shows real PC readings or Unavailable",
            } },
            { "8.11.0", new[] {
                "Undo on the result screen: the Complete Optimization list is read again only after the undo finishes",
                "CS2: if the autoexec cannot be written (read-only, antivirus), nothing is recorded, and Undo no longer deletes an autoexec you create later",
                "Scan the PC from the taskbar shortcut or the tray tells you when another app window is open or the app is busy, and the Complete Optimization result shows up faster",
                "Undo only this: in What the app changed, reverts an older batch without undoing the independent batches that came after; if a newer batch touched the same settings, the app says which one",
                "An interrupted change (app closed or PC shut down) shows as interrupted in History, with a notice on opening; nothing is applied again and Undo still works",
                "Opened with another account's password in UAC: per-user settings are left out instead of going to the wrong account; whole-PC settings still apply",
                "Company or school PC (in a domain): settings that write Windows policies are left out, so the network administrator's policies are not overwritten",
                "Automations no longer free RAM, clean up or switch to economy in the middle of a match: they wait for the game to close",
                "PC score: an item that could not be read no longer counts as full marks (the score says how many items were read) and automatic Game Mode became an optional tip",
                "Search (Ctrl+K) by symptom: stuttering, high ping, low space, slow startup, game on the wrong GPU",
                "History with translated states, and daily tips without promises of gains",
                "Leaner menu: 25 rarely used tools left the menu and search; when another screen needs one of them, its link still opens it",
            } },
            { "8.10.1", new[] {
                "Readable accents in exported benchmark and match cards, including when the app uses the light theme",
                "Appearance settings keep the applied accent when an imported preference contains an unknown color",
                "ABRIR launch scripts now locate the commercial build in the release folder",
            } },
            { "8.10.0", new[] {
                "New Violet visual identity: purple and lilac across themes, buttons, cards and navigation",
                "New BelmeLix symbol and application icon with a consistent identity",
                "Purple is the default accent, with one-time migration from legacy blue while retaining other customizations",
                "Revised dark, light and OLED palettes with distinct status and alert colors",
            } },
            { "8.9.1", new[] {
                "Undo on the result screen restores only backups from the displayed run, preserving changes from other batches",
                "PC scan: incomplete readings no longer appear as 100% up to date; warnings also prevent an all-good result",
                "CS2: the backup index is saved before writing the autoexec, and index-save failures preserve the copies",
                "Windows deep clean: Disk Cleanup error codes produce a partial result instead of an incorrect success message",
                "Blocked account: a confirmed server refusal invalidates the local token during revalidation, preserving the session to view the account",
                "Mica effect: images, timer and events are released when the window closes; delayed loads cannot restore discarded images",
                "Animations respect disabled Windows animation effects, including after the main window is built",
                "Complete Optimization result: the state after the run also rereads functions that were already correct, without treating the previous reading as current",
                "Canceling the scan during its animation stops subsequent steps without continuing to update disposed controls",
                "App update: downloading and cleanup share a lock so automatic updates and Update now cannot compete for the same file",
            } },
            { "8.9.0", new[] {
                "Premium look: deeper theme, cards with a soft light and a glowing edge, buttons in the brand gradient and lists with status tags",
                "New icons across the app, with a professional finish, and a dedicated icon for every page",
                "New header: each page shows its menu group, the search became a pill with the Ctrl+K shortcut and the bell sits next to it",
                "Refreshed Dashboard: the PC score stands out, meters glow, and the action tiles and the Turbo Mode card got a new look",
                "Smart scan: the Scan PC button brings checkup, PC score and optimizations together in one pass, and Fix everything applies what is missing, with review and undo",
                "Result screen after optimizing: what was applied and verified in Windows, how much was up to date before and after, and one-click Undo",
                "Windows 11: Mica effect in the menu (the wallpaper softly behind it) and the option to use the Windows accent color",
                "Smooth animations: fading page changes, counting numbers and lifting tiles (they follow the Windows \"Animation effects\" setting)",
                "Shortcuts on the taskbar icon (right-click): Scan the PC, Quick sweep, Game mode now and Complete Optimization",
            } },
            { "8.8.0", new[] {
                "New Windows deep clean page: deletes Windows.old, feature update leftovers, old driver versions and setup logs through Windows' own Disk Cleanup",
                "New Background usage page: measures for 15 or 60 s what eats CPU, disk and memory in hiding, says what it is and opens the page that turns it off",
                "New Scheduled tasks page: updaters and telemetry that programs make Windows run on its own, with disable and undo",
                "More junk to turn off: NVIDIA, Intel, Dell and HP telemetry, Device Census, WinSAT and Office telemetry",
                "Cleanup with more categories: NVIDIA and AMD driver installer leftovers, drivers downloaded by the NVIDIA app and old Windows logs",
                "The Checkup warns about Windows.old and program telemetry, and the Dashboard gets shortcuts to the new pages",
            } },
            { "8.7.2", new[] {
                "Sensitivity with a dot or a comma: on Windows that uses a comma in numbers, 0.8 no longer turns into 8 and the autoexec command comes out right",
            } },
            { "8.7.1", new[] {
                "New Crosshair and sensitivity page: reads the CS2 crosshair code (the new one that starts with CS and the old CSGO- one) and shows the commands for the console or the autoexec",
                "Sensitivity converter: change your mouse DPI without changing your aim, with eDPI and centimeters per 360° turn",
            } },
            { "8.7.0", new[] {
                "New Counter-Strike 2 page: launch options for each account, autoexec.cfg with undo and verifying game files through Steam",
                "The game's graphics card: the app shows whether CS2 runs on the integrated or the dedicated card and locks it to the dedicated one in one click",
                "Valve server ping: every CS2 region measured at once, from the closest to the farthest",
                "In-game benchmark without PresentMon: measures 30, 60 or 90 seconds and compares before and after",
                "PC checkup: monitor plugged into the motherboard, notebook on battery and no false XMP alarm on locked motherboards",
                "Uninstalling offers to first undo everything the app changed in Windows",
            } },
            { "8.6.1", new[] {
                "New versions announced even with the app open in the tray: it checks every 6 hours and the Windows notification has an Update now button",
                "The update is downloaded into a folder of the installation that only administrators can write to: no other program can swap the file before it installs",
                "Spanish, French, German and Russian: 15 phrases that showed up in English on Windows are now translated",
                "Dashboard: the Enable Turbo Mode button no longer gets cut off when you narrow the window",
            } },
            { "8.6.0", new[] {
                "Opens faster: the language loads only when needed and the technical library is built once",
                "Reports, notices, errors and results in your language: more than 1,700 new phrases translated",
                "Automatic game mode no longer turns on with Wallpaper Engine or OBS open, and a Java program only counts as a game after it has been in the foreground",
                "Switching DNS to Cloudflare, Google, Quad9, OpenDNS or AdGuard now works, and undo restores both servers",
                "Uninstalling no longer offers to delete Minecraft worlds, game saves or the GOG library; folders with your data ask for their own confirmation",
                "A PC whose clock is a few hours behind no longer gets stuck on “clock behind”",
                "Allowing Game Bar recording again no longer turns on continuous background recording, and three switches show the right state on a clean Windows",
                "Restoring security settings (like SmartScreen), including through “Undo everything”, works with the “I UNDERSTAND THE RISK” confirmation",
                "The “Free up RAM” shortcut and button with the app in the tray really free memory and show how much",
                "On PCs with an NVIDIA card, the on-screen monitor is much lighter and no longer deletes the repair logs",
                "Update apps no longer hides programs with long names, and Windows checks repair the image when needed",
                "The stability checkup no longer reports disk corruption on a healthy PC, and the Benchmark warns when packet loss gets worse",
                "Automatic update checks the version and the file again before installing; Sticky Notes and OneNote are no longer pre-selected for removal",
            } },
            { "8.5.1", new[] {
                "Spanish, French, German and Russian are complete: more than 500 texts that still showed in English are now in your language",
                "The 6 new shortcuts now start turned off: they no longer steal Ctrl+Shift+N, R and F from your browser and other programs (turn them on in Settings → Shortcuts)",
                "Automations: the daily rule between 9 PM and 11 PM no longer repeats nonstop, and every “PC idle” time works",
                "“PC idle” does not count while a game is open (for controller players)",
                "Shut down when the download finishes now waits 10 minutes without traffic: Steam is not interrupted while unpacking",
                "Achievements, dates and the release notes in your language too",
                "Buttons grow to fit the translated text, and shorter sidebar names where they didn't fit",
                "The sidebar scrolls to the open page, and group names fit in every language",
                "Startup screen with an animated bar that closes by itself even on slow PCs",
                "Keyboard shortcuts warn you when another program already uses the same combination",
                "Achievement badges fill the whole width and follow the 110% and 120% text size; On-screen crosshair and Turbo Mode with no cut-off text",
                "The PC mode switch never shows a mode that didn't apply, and the app uses less CPU while minimized",
            } },
            { "8.5.0", new[] {
                "Your own look: accent color, automatic and OLED black themes, font, corners and a Dashboard background with your name",
                "New startup with the logo, a first run that sets the app up for you, and a tip of the day",
                "Customizable Dashboard, always-on-top mini window, live charts and one-click PC modes",
                "Automations (“when a game opens → Game Mode”), shut down the PC later and RAM-hog alerts",
                "Notice center on the bell and Windows-style notifications with action buttons",
                "Ctrl+K search that runs actions, keyboard shortcuts you choose, and F1 to see them all",
                "On-screen crosshair, streamer mode that hides your data while live, and an on-screen monitor with color and transparency",
                "Match scoreboard to share, and level and XP next to your achievements",
                "“My plan” card on the Account page and a .dalbedex file to take the app settings to another PC",
                "Settings in cards by subject, PC score with a ring and achievement badges, and an About page",
                "A hint when you hover each button: what it does, the risk and how long it takes",
                "Text is never cut off at 110% and 120% size, and empty lists explain what to do",
                "The app is now also in Spanish, French, German and Russian",
            } },
            { "8.4.0", new[] {
                "The Dashboard is now a hub: 11 one-click actions (free RAM, temp files, DNS, Recycle Bin, shaders, game mode…) with the slow tools kept apart",
                "One-click sweep: closes light apps, frees RAM, deletes temp files and flushes DNS, then shows how much it freed",
                "Each action shows what it did on its own card (e.g. “Freed 1.2 GB of RAM”), and CPU, RAM, GPU and temperature are live at the top",
                "Quick actions also in the tray next to the clock, without opening the app",
                "New, cleaner look: flat cards, light borders and a solid blue main button",
                "Every screen has its own icon in the title, and buttons are written the same way everywhere",
                "Sidebar in groups that open and close: only what you use stays open, and the app remembers",
                "Dashboard with a greeting, the PC score in a colored ring and a refreshed Turbo Mode card",
                "Empty lists tell you what to do, no repeated text at the top and no giant “Unavailable”",
                "Notices in a floating card in the corner of the screen, and cleaner lists without stripes",
                "Discard and Review only show up when there is something to review",
            } },
            { "8.3.1", new[] {
                "Automatic game settings now right on notebooks and PCs with integrated + dedicated graphics",
                "Checkup no longer flags slow memory when the BIOS reports the speed in MHz",
                "Suspicious programs: faster, and never points at the app itself or well-known tools",
                "Night mode leaves power saving within 1 minute when a game opens, even without Game Mode",
                "Drivers page scrolls on smaller screens, and the English texts are complete",
            } },
            { "8.3.0", new[] {
                "Your PC today: score, checkup, temperature and the next step at the top of the Dashboard",
                "Instant answers in Support for the most common questions; if that doesn't solve it, it goes to support",
                "Automatic game settings for your graphics card (CS2, VALORANT and Fortnite)",
                "Championship mode: everything at maximum for ranked, one click back to normal",
                "What the app changed: see everything by date and undo it all at once",
                "Warning before the SSD fails and the Windows memory test (Disk health)",
                "Suspicious programs: finds fake FPS boosters and cheats with viruses",
                "Chipset, audio and network drivers from the official maker, and a weekly summary in the tray",
            } },
            { "8.2.0", new[] {
                "Gamer PC checkup: dual channel, XMP, monitor at the right Hz, graphics card in the right slot and one-click fixes",
                "Alert when the monitor runs below the Hz it supports (e.g. a 144 Hz monitor at 60)",
                "What to upgrade: the part that will give your PC the most FPS",
                "Wi-Fi analyzer: the least crowded channel for your router",
                "Per-game profile: Game Mode uses each game's choices by itself (Game profiles)",
                "Night mode: power saving outside gaming hours (Settings)",
                "Clean all browsers at once, including the offline site cache",
            } },
            { "8.1.0", new[] {
                "Dedicated game cores: the game gets the best cores and Discord/browser the others (Game Mode)",
                "Competitive preset for CS2, VALORANT and Fortnite in one click (Game settings)",
                "Stutter cause: the match report says which program spiked at that moment",
                "Mouse test: real polling rate and lost movement",
                "Uninstalling now cleans the leftovers (folders, registry and startup)",
                "Battery health, 7-day temperature chart and new driver alerts",
                "Quick search Ctrl+K, the PC on your phone over Wi-Fi and full-screen game view (F11)",
            } },
            { "8.0.0", new[] {
                "Wizard: answer 3 questions and the app builds the ideal optimization (in PC score)",
                "FPS history per game: see whether the PC is getting better or worse",
                "Update all programs in one click (Update apps)",
                "Memory freed automatically above 85% and suspicious program alerts",
                "Check and repair Windows files in one click (Windows checks)",
                "Widget in the corner of the screen with CPU, graphics card, RAM and ping",
                "Your month with BelmeLix summary",
            } },
            { "7.9.0", new[] {
                "PC score from 0 to 100, with what to do to raise it, and achievements",
                "Support inside the app: send your question with the PC diagnostic",
                "Bottleneck detector in the match report (processor or graphics card)",
                "One-click shader cache cleanup (and a notice when the driver changes)",
                "Stream mode for OBS/Streamlabs and Ctrl+Shift+G / Ctrl+Shift+Q shortcuts",
                "Network: game priority, who is using the internet, long loss test and Wi-Fi gamer mode",
                "Processor temperature on the tray icon",
                "Compare your Benchmark with PCs like yours",
            } },
        };
}
