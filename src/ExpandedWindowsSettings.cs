/*
 * Builds extra Windows personalization content: eighteen on/off system preferences read and
 * written through SystemParametersInfoW, twenty shortcuts into the Settings app, ten manual
 * guidance entries, and a free-space snapshot of local drives. The Specifications array is the
 * single source for the preferences. Append turns each spec into a WindowsSetting whose NativeOn
 * and NativeOff pairs carry the spec's Code with "1" or "0". Read and Write later resolve that
 * same Code through Find and accept only those two values. Append rejects codes already present,
 * so it can run only once per target list.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;

internal static class ExpandedWindowsSettings {
    /// <summary>
    /// Written into the Technical text of every appended setting, so each entry says when its API
    /// details were checked.
    /// </summary>
    internal const string ResearchDate = "2026-09-23";
    /// <summary>
    /// Used as both Source and the only References entry of every setting that Append creates.
    /// </summary>
    internal const string SpiSource = "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow";
    internal const string SettingsSource = "https://learn.microsoft.com/en-us/windows/apps/develop/launch/launch-settings";
    /// <summary>
    /// Shared by the interrupt-moderation and receive-buffer guide entries in Library.
    /// </summary>
    internal const string NetworkSource = "https://learn.microsoft.com/en-us/windows-server/networking/technologies/network-subsystem/net-sub-performance-tuning-nics";
    /// <summary>
    /// Appends one WindowsSetting per spec, in Specifications order, and throws
    /// ArgumentNullException on a null list.
    /// </summary>
    internal static void Append(System.Collections.Generic.List<WindowsSetting> list) {
        if (list == null) throw new ArgumentNullException("list");
        foreach (ExpandedNativeSpec spec in ExpandedNativeSettings.Specifications) {
            // Every spec Code starts with the nine characters "expanded-", so Substring(9)
            // recovers the short code; "expanded-font-smoothing" becomes id
            // "set-expanded-font-smoothing".
            string id = "set-expanded-" + spec.Code.Substring(9);
            // Stops on a duplicate id or on an existing setting that already switches the same
            // native code, so calling Append twice on one list throws InvalidOperationException on
            // the first spec. Specs added before the throw stay in the list.
            if (list.Any(delegate(WindowsSetting s){ return s.Id == id || s.NativeOn.Any(delegate(NativeSaved n){ return n.Code == spec.Code; }); })) throw new InvalidOperationException("Configuração nativa repetida: " + id);
            // The Technical text prints both action codes as four hex digits (Get 0x004A gives
            // "0x004A") and says which SystemParametersInfoW argument SET carries. NativeOn and
            // NativeOff use "1" and "0" because Write rejects every other value. MinBuild 10240
            // and the "opcional" risk level are the same for all these entries.
            list.Add(new WindowsSetting { Id = id, Name = spec.Title, Panel = "Personalizar Windows", Group = spec.Group, Summary = spec.Description + " Preferência pessoal; não representa aumento de FPS. Aplicativos podem ignorar esta preferência.", Risk = "opcional", Source = SpiSource, References = new string[] { SpiSource }, MinBuild = 10240, Technical = "SystemParametersInfoW " + spec.GetName + " (0x" + spec.Get.ToString("X4") + ") / " + spec.SetName + " (0x" + spec.Set.ToString("X4") + "); SET usa " + (spec.UiParameter ? "uiParam" : "pvParam como BOOL") + ". Consultado em " + ResearchDate + ".", Aliases = new string[] { spec.Code, spec.GetName, spec.SetName }, NativeOn = new NativeSaved[] { new NativeSaved { Code = spec.Code, After = "1" } }, NativeOff = new NativeSaved[] { new NativeSaved { Code = spec.Code, After = "0" } } });
        }
    }
    /// <summary>
    /// Prefixes ids with "expanded-" and builds the launch target from the URI, so "nightlight"
    /// becomes "ms-settings:nightlight". The fixed notice is appended to every description, so
    /// callers pass only the page-specific sentence.
    /// </summary>
    private static WindowsTool Settings(string id, string title, string uri, string description) { return new WindowsTool { Id = "expanded-" + id, Name = title, Kind = "settings", Target = "ms-settings:" + uri, Description = description + " Abre as Configurações; opções variam conforme a versão e o hardware. Mudanças feitas nessa janela são controladas pelo Windows, fora do histórico do BelmeLix." }; }
    /// <summary>
    /// Returns a new list on each call, so a caller can reorder or trim it without affecting later
    /// calls. Ids only need to be unique within this list after the "expanded-" prefix.
    /// </summary>
    internal static System.Collections.Generic.List<WindowsTool> Tools() { return new System.Collections.Generic.List<WindowsTool> {
        Settings("background","Plano de fundo e apresentação de slides","personalization-background","Escolha imagem, cor sólida ou apresentação de slides."), Settings("colors","Cores de destaque e modos claro/escuro","personalization-colors","Personalize a cor de destaque e a aparência dos aplicativos e do Windows."), Settings("themes","Temas e ícones da área de trabalho","themes","Escolha um tema ou abra as configurações de ícones da área de trabalho."), Settings("lockscreen","Imagem da tela de bloqueio","lockscreen","Ajuste a imagem e os recursos disponíveis na tela bloqueada."), Settings("fonts","Fontes instaladas","fonts","Veja fontes, prévias e opções de instalação."), Settings("start-places","Pastas ao lado do botão de energia","personalization-start-places","Escolha os atalhos de pastas do menu Iniciar."), Settings("text-input","Temas da entrada de texto","personalization-textinput","Personalize entrada de texto nas versões compatíveis do Windows 11."), Settings("touch-keyboard","Aparência do teclado virtual","personalization-touchkeyboard","Personalize o teclado virtual nas versões compatíveis do Windows 11."), Settings("lighting","Iluminação dinâmica","personalization-lighting","Controle luzes de dispositivos compatíveis no Windows 11; requer hardware que ofereça suporte."), Settings("pointer","Tamanho e cor do ponteiro","easeofaccess-mousepointer","Ajuste a visibilidade do ponteiro e o indicador de toque."), Settings("text-cursor","Indicador e espessura do cursor de texto","easeofaccess-cursor","Facilite a localização do ponto de digitação."), Settings("text-size","Tamanho do texto","easeofaccess-display","Ajuste a legibilidade do texto; aumentar pode alterar a disposição dos aplicativos."), Settings("contrast","Temas de contraste","easeofaccess-highcontrast","Escolha contrastes apropriados à sua visão; alguns aplicativos têm cores próprias."), Settings("colorfilters","Filtros de cor","easeofaccess-colorfilter","Ajuste filtros de acessibilidade; eles mudam a percepção das cores."), Settings("captions","Aparência das legendas","easeofaccess-closedcaptioning","Ajuste estilo de legendas nos aplicativos que respeitam esta preferência."), Settings("nightlight","Luz noturna e agendamento","nightlight","Ajuste temperatura de cor e horário; suporte depende do driver de vídeo."), Settings("multitasking","Encaixe e áreas de trabalho","multitasking","Revise encaixe, Alt+Tab e áreas de trabalho conforme a versão do Windows."), Settings("storage-sense","Sensor de Armazenamento","storagepolicies","Configure limpeza automática; revise Lixeira, Downloads e conteúdo de nuvem antes de ativar."), Settings("delivery-bandwidth","Limites de banda das atualizações","delivery-optimization-advanced","Ajuste a banda usada pela Otimização de Entrega; limites não se aplicam a downloads iniciados manualmente."), Settings("save-locations","Local de gravação de novos arquivos","savelocations","Escolha outra unidade para novos conteúdos; não move automaticamente arquivos antigos.") }; }
    /// <summary>
    /// Gives every guide the "expanded-guide-" id prefix and the same manual-guidance Mode. A fixed
    /// disclaimer is appended to the tradeoff text, so callers pass only the entry-specific risk.
    /// </summary>
    private static PerformanceEntry Guide(string id, string title, string category, string effect, string tradeoff, string steps, string source, string action, string target) { return new PerformanceEntry { Id = "expanded-guide-" + id, Title = title, Category = category, Mode = "Orientação oficial / manual", Effect = effect, Tradeoff = tradeoff + " Benefício de desempenho não garantido. Alterações feitas na ferramenta externa não são salvas no Histórico do BelmeLix.", Steps = steps, Source = source, Action = action, Target = target }; }
    /// <summary>
    /// Ten entries follow. "link" entries leave Target empty and point at the page in Source. The
    /// three "settings" entries put an ms-settings URI in Target, and those URIs match pages that
    /// Tools also opens.
    /// </summary>
    internal static System.Collections.Generic.List<PerformanceEntry> Library() { return new System.Collections.Generic.List<PerformanceEntry> {
        Guide("intel-apo","CPU Intel: verificar suporte ao Application Optimization","CPU e placa-mãe","Permite avaliar perfis de jogos suportados pelo Intel APO em sistemas elegíveis.","Exige processador, Windows 11, BIOS e Intel DTT compatíveis; nem todo Intel tem suporte. Um driver ou firmware incorreto pode causar instabilidade.","Consulte a lista oficial e a página do fabricante do PC; use o controle por jogo no aplicativo Intel. Não instale pacote de outro modelo.","https://www.intel.com/content/www/us/en/support/articles/000095419/processors.html","link",""),
        Guide("rss","Ethernet: revisar Receive Side Scaling (RSS)","Rede","Distribui processamento de recepção quando placa, driver e carga oferecem suporte.","Orientação técnica de Windows Server; não é prescrição para todo PC gamer ou Wi-Fi. Mudanças podem interromper a conexão.","Leia a documentação, confirme suporte do adaptador e compare vazão, CPU e latência antes/depois. Preserve o valor original; use as propriedades oficiais do driver.","https://learn.microsoft.com/en-us/windows-hardware/drivers/network/introduction-to-receive-side-scaling","link",""),
        Guide("checksum","Ethernet: preservar ou revisar checksum offload","Rede","Transfere cálculos de checksum à placa de rede compatível.","Driver e hardware determinam o resultado. Desligar indiscriminadamente pode aumentar trabalho da CPU; mudanças podem desconectar a rede.","Confira o manual do adaptador e teste somente um parâmetro por vez, guardando seu valor. Restaure se o problema persistir.","https://learn.microsoft.com/en-us/windows-hardware/drivers/network/performance-in-network-adapters","link",""),
        Guide("interrupt","Ethernet: comparar moderação de interrupções","Rede","Permite investigar o compromisso entre interrupções, CPU e latência local.","A documentação trata cargas de servidor sensíveis a latência; não reduz a distância até o servidor do jogo. Desligar pode aumentar uso da CPU e piorar vazão.","Em placa compatível e conexão local, guarde o valor original, teste a carga real e reverta se não houver melhora repetível. O programa somente abre a documentação.",NetworkSource,"link",""),
        Guide("buffers","Ethernet: buffers de recepção sob carga","Rede","Ajuda a investigar descartes na recepção em adaptadores que expõem buffers.","Recomendação técnica de servidor não se transfere automaticamente a jogos. Mais buffers usam recursos; o driver pode gerenciar isso sozinho.","Só ajuste ao identificar descartes ou gargalo de recepção. Consulte o fabricante, registre o valor e compare a mesma carga; não force um número universal.",NetworkSource,"link",""),
        Guide("delivery","Rede: limitar banda da Otimização de Entrega","Rede","Permite reservar banda durante downloads automáticos do Windows.","Limites baixos atrasam atualizações. Não limitam downloads iniciados manualmente nem todo o tráfego do PC.","Abra Opções avançadas, escolha um limite apropriado à conexão e use o monitor de atividade. Para reverter, remova o limite na mesma página.","https://support.microsoft.com/en-us/windows/deployment/updates-lifecycle/delivery-optimization-in-windows","settings","ms-settings:delivery-optimization-advanced"),
        Guide("onedrive-bandwidth","Rede: limitar banda da sincronização OneDrive","Rede","Permite controlar o tráfego do OneDrive sem desativar a sincronização.","Exige OneDrive instalado. Limites podem atrasar envio e disponibilidade de arquivos em outros dispositivos.","Abra as configurações do OneDrive e ajuste a taxa de upload/download conforme a documentação. Anote os valores para reverter.","https://support.microsoft.com/en-us/onedrive/change-the-onedrive-sync-app-upload-or-download-rate","link",""),
        Guide("storage-sense","Disco: agendar o Sensor de Armazenamento","Armazenamento","Ajuda a manter espaço livre por critérios escolhidos pelo usuário.","Requer suporte do Windows. Exclusões posteriores não são desfeitas ao desligar o agendamento; revise Lixeira, Downloads e conteúdo de nuvem.","Escolha frequência e retenção no Windows antes de ativar. O BelmeLix abre a página, sem excluir nada ou ativar limpeza sozinho.","https://support.microsoft.com/en-US/Windows/Experience/Storage-FileManagement/manage-drive-space-with-storage-sense","settings","ms-settings:storagepolicies"),
        Guide("save-locations","Disco: distribuir novos conteúdos entre unidades","Armazenamento","Permite gravar novos conteúdos em outra unidade quando o volume do sistema está cheio.","Requer outra unidade adequada e disponível. Não move conteúdo existente nem garante menor tempo de carregamento.","Escolha destinos em Onde o novo conteúdo é salvo. Para reverter, escolha a unidade anterior; arquivos já criados permanecem no destino onde foram salvos.","https://support.microsoft.com/en-us/windows/experience/storage-filemanagement/free-up-drive-space-in-windows","settings","ms-settings:savelocations"),
        Guide("ssd-firmware","SSD Samsung: verificar firmware e diagnóstico oficial","Armazenamento","Permite conferir saúde, compatibilidade e correções oferecidas pelo fabricante.","Recursos variam por modelo; SSDs OEM e de outros fabricantes podem ter suporte limitado. Atualizar firmware exige backup, energia estável e pode não permitir downgrade.","Confira o modelo e as notas do firmware na página oficial. O app apenas abre a documentação; não instala utilitário, aplica firmware ou executa Secure Erase.","https://semiconductor.samsung.com/consumer-storage/magician/","link","")
    }; }
}
/// <summary>
/// Holds one preference's data. Code carries the "expanded-" prefix. Get and Set are the
/// SystemParametersInfoW action codes, and GetName and SetName are their printable names.
/// UiParameter tells Write to pass the new value in uiParam; when it is false, the value goes in
/// pvParam as a BOOL.
/// </summary>
internal sealed class ExpandedNativeSpec { internal string Code, Title, Group, Description, GetName, SetName; internal uint Get, Set; internal bool UiParameter; }
internal static class ExpandedNativeSettings {
    /// <summary>
    /// SetLastError is enabled so Read and Write can report the Windows error code through
    /// Marshal.GetLastWin32Error right after a failed call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint="SystemParametersInfoW", SetLastError=true)] private static extern bool Spi(uint action, uint param, IntPtr value, uint flags);
    /// <summary>
    /// Derives both API names from one stem, so "FONTSMOOTHING" yields SPI_GETFONTSMOOTHING and
    /// SPI_SETFONTSMOOTHING. The Code gets the nine-character prefix that Append later strips.
    /// </summary>
    private static ExpandedNativeSpec Spec(string code,string title,string group,string description,string api,uint get,uint set,bool ui){return new ExpandedNativeSpec{Code="expanded-"+code,Title=title,Group=group,Description=description,GetName="SPI_GET"+api,SetName="SPI_SET"+api,Get=get,Set=set,UiParameter=ui};}
    /// <summary>
    /// Every native call goes through here, so on a non-Windows platform Read and Write throw
    /// PlatformNotSupportedException before touching user32.
    /// </summary>
    private static bool Invoke(uint action,uint param,IntPtr value,uint flags){ if(!App.IsWindows)throw new PlatformNotSupportedException("Preferência disponível no Windows."); return Spi(action,param,value,flags); }
    /// <summary>
    /// Uses an ordinal match against the prefixed codes, so a short code such as "font-smoothing"
    /// returns false. Because no spec Code is null, null input also returns false.
    /// </summary>
    internal static bool IsCode(string code) { return Specifications.Any(delegate(ExpandedNativeSpec s) { return string.Equals(s.Code, code, StringComparison.Ordinal); }); }
    /// <summary>
    /// An unknown code raises ArgumentException. SingleOrDefault would throw
    /// InvalidOperationException if two specs ever shared a Code, which Append's duplicate check
    /// also catches.
    /// </summary>
    private static ExpandedNativeSpec Find(string code){var s=Specifications.SingleOrDefault(x=>x.Code==code);if(s==null)throw new ArgumentException("Preferência expandida inválida.");return s;}
    /// <summary>
    /// Six specs set UiParameter to true: font smoothing, icon title wrap, keyboard preference,
    /// snap to default button, show sounds and menu drop alignment. The other twelve send the value
    /// through pvParam. Each Get/Set pair follows the constant names built by Spec.
    /// </summary>
    internal static readonly ExpandedNativeSpec[] Specifications = new[]{
        Spec("font-smoothing","Suavizar bordas das fontes","Texto e acessibilidade","Liga ou desliga o antialiasing de fontes. Desligar pode reduzir a legibilidade.","FONTSMOOTHING",0x004A,0x004B,true),
        Spec("drop-shadow","Sombras de menus e janelas compatíveis","Aparência","Controla sombras de componentes que usam o estilo CS_DROPSHADOW. Não controla toda sombra do compositor.","DROPSHADOW",0x1024,0x1025,false),
        Spec("flat-menu","Menus planos em aplicativos clássicos","Aparência","Controla a aparência de menus nativos clássicos. Temas modernos podem ignorar o efeito.","FLATMENU",0x1022,0x1023,false),
        Spec("icon-wrap","Quebrar linha nos nomes dos ícones","Aparência","Permite títulos de ícones em várias linhas nas visualizações que respeitam a preferência.","ICONTITLEWRAP",0x0019,0x001A,true),
        Spec("keyboard-cues","Sublinhar letras de atalhos nos menus","Texto e acessibilidade","Mostra permanentemente as letras de acesso por teclado nos menus compatíveis.","KEYBOARDCUES",0x100A,0x100B,false),
        Spec("keyboard-preference","Solicitar controles acessíveis por teclado","Texto e acessibilidade","Informa aos aplicativos que você prefere usar o teclado. Não remapeia teclas.","KEYBOARDPREF",0x0044,0x0045,true),
        Spec("menu-fade","Esmaecimento dos menus","Aparência","Ligado usa esmaecimento; desligado usa deslizamento. Só produz efeito quando a animação de menus está ativa.","MENUFADE",0x1012,0x1013,false),
        Spec("tooltip-fade","Esmaecimento das dicas","Aparência","Ligado usa esmaecimento; desligado usa deslizamento. Depende de animação de dicas e do aplicativo.","TOOLTIPFADE",0x1018,0x1019,false),
        Spec("hot-tracking","Destacar itens ao passar o ponteiro","Aparência","Controla realce de itens em componentes nativos compatíveis, sem selecioná-los.","HOTTRACKING",0x100E,0x100F,false),
        Spec("mouse-sonar","Localizar o ponteiro ao pressionar Ctrl","Mouse e teclado","Mostra círculos ao soltar Ctrl para localizar o ponteiro.","MOUSESONAR",0x101C,0x101D,false),
        Spec("mouse-vanish","Ocultar ponteiro durante a digitação","Mouse e teclado","Oculta o ponteiro ao digitar; movimentar o mouse o mostra novamente.","MOUSEVANISH",0x1020,0x1021,false),
        Spec("click-lock","Trava de clique para arrastar","Mouse e teclado","Permite arrastar sem manter o botão pressionado após segurá-lo brevemente. Pode alterar sua interação com seleções.","MOUSECLICKLOCK",0x101E,0x101F,false),
        Spec("snap-default","Mover ponteiro para o botão padrão","Mouse e teclado","Move o ponteiro para o botão padrão de caixas de diálogo compatíveis. O salto pode causar cliques inesperados.","SNAPTODEFBUTTON",0x005F,0x0060,true),
        Spec("show-sounds","Solicitar representação visual dos sons","Texto e acessibilidade","Pede aos aplicativos compatíveis que apresentem informação sonora também visualmente. Não ativa legendas de qualquer conteúdo.","SHOWSOUNDS",0x0038,0x0039,true),
        Spec("reduce-overlap","Reduzir conteúdo de fundo sobreposto","Texto e acessibilidade","Solicita menos elementos de fundo que prejudiquem o contraste em aplicativos compatíveis.","DISABLEOVERLAPPEDCONTENT",0x1040,0x1041,false),
        Spec("focus-follows-mouse","Ativar janela ao passar o ponteiro","Mouse e teclado","Muda o foco para a janela sob o mouse. Pode direcionar digitação a outra janela; use se prefere esse comportamento.","ACTIVEWINDOWTRACKING",0x1000,0x1001,false),
        Spec("focus-raises-window","Trazer para frente ao ativar pelo ponteiro","Mouse e teclado","Com ativação por ponteiro ligada, traz a janela ativada para frente. Desligado preserva a ordem; depende da preferência anterior.","ACTIVEWNDTRKZORDER",0x100C,0x100D,false),
        Spec("menu-align-right","Alinhar menus suspensos à direita","Aparência","Alinha menus nativos à direita do item correspondente. Aplicativos com menus próprios podem ignorar a preferência.","MENUDROPALIGNMENT",0x001B,0x001C,true)
    };
    /// <summary>
    /// Allocates four bytes of unmanaged memory and zeroes them, then lets the GET action write its
    /// BOOL there through pvParam with uiParam 0. Any nonzero result maps to "1", so a stored 2
    /// reads back as "1", matching the values Write accepts. A failed call throws Win32Exception
    /// with the last Windows error. The buffer is freed in finally, even when that exception is
    /// thrown.
    /// </summary>
    internal static string Read(string code){var s=Find(code);var p=Marshal.AllocHGlobal(4);try{Marshal.WriteInt32(p,0);if(!Invoke(s.Get,0,p,0))throw new Win32Exception(Marshal.GetLastWin32Error(),"Não foi possível ler "+s.Title);return Marshal.ReadInt32(p)==0?"0":"1";}finally{Marshal.FreeHGlobal(p);}}
    /// <summary>
    /// Only "0" and "1" are accepted, and they map to 0 and 1. For a UiParameter spec the value
    /// goes in uiParam with a null pvParam, so font-smoothing "0" calls action 0x004B with uiParam
    /// 0. For the other specs the value is passed as the pointer itself, so drop-shadow "1" calls
    /// 0x1025 with pvParam 1. Both calls use flags 0x0003, and a false return throws
    /// Win32Exception.
    /// </summary>
    internal static void Write(string code,string value){var s=Find(code);if(value!="0"&&value!="1")throw new ArgumentException("Preferência booleana inválida.");uint v=(uint)(value=="1"?1:0);if(!Invoke(s.Set,s.UiParameter?v:0,s.UiParameter?IntPtr.Zero:new IntPtr((int)v),0x0003))throw new Win32Exception(Marshal.GetLastWin32Error(),"O Windows recusou "+s.Title);}
}
/// <summary>
/// Used is clamped to zero, so Total 500 with Available 600 gives 0 rather than a negative size.
/// Read keeps only fixed and removable drives. Each drive is added before its readiness check, so
/// an unready drive still appears with "Unidade indisponível" and zero sizes. If an exception
/// occurs before the entry exists, such as a failing DriveType read, a name-only entry is added
/// with the message from ErrorHelp.For. Such a drive is listed even though its type was never
/// confirmed.
/// </summary>
internal sealed class StorageVolume { internal string Name,Label,Format,Error; internal long Total,Available; internal long Used{get{return Math.Max(0,Total-Available);}} internal static System.Collections.Generic.List<StorageVolume> Read(){var list=new System.Collections.Generic.List<StorageVolume>();foreach(DriveInfo drive in DriveInfo.GetDrives()){StorageVolume v=null;try{if(drive.DriveType!=DriveType.Fixed&&drive.DriveType!=DriveType.Removable)continue;v=new StorageVolume{Name=drive.Name};list.Add(v);if(!drive.IsReady){v.Error="Unidade indisponível";continue;} v.Total=drive.TotalSize;v.Available=drive.AvailableFreeSpace;v.Label=drive.VolumeLabel;v.Format=drive.DriveFormat;}catch(Exception e){if(v==null){v=new StorageVolume{Name=drive.Name};list.Add(v);}v.Error=ErrorHelp.For(e).FriendlyError;}}return list;}}
