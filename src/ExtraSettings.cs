/*
 * Manages one optional setting that switches Windows memory compression on or off through
 * PowerShell MMAgent cmdlets. It also parses two manually entered registry DWORD values. Items and
 * Library describe the compression toggle, and Read and Write report or set its state as "0" or
 * "1". Manual turns a payload into registry items through Target, and ManualRows reports the
 * current value of both manual fields as tab-separated rows. ExtremeGroup holds a titled group of
 * item ids with a selection flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Microsoft.Win32;
using System.IO;

internal static class ExtraSettings {
 internal const string Compression="extra-memory-compression";
 internal static List<Item> Items(){return new List<Item>{new Item{Id=Compression,Name="RAM: desativar compressão de memória (teste A/B)",ReviewTitle="RAM: desativar compressão de memória (teste A/B)",Category="-4 - Avançado: perde recursos",Path="Windows / MMAgent",Mode="Nativo",Type="Nativo",Native=true,ActionCode=Compression,Available=true,ManualAllowed=true,MaxEligible=false,DefaultSelected=false,ReviewLevel="Opcional",Review=new[]{"Executa Disable-MMAgent -MemoryCompression e consulta Get-MMAgent depois.","Pode aumentar o consumo de RAM, paginação e travamentos. Teste antes/depois; não é um ganho universal. Requer administrador e pode exigir reiniciar."},Notes=new string[0],Conflicts=new string[0],SameTargets=new string[0],Operations=new RegOp[0],Asset="",Hash="",Text="",Url="https://learn.microsoft.com/en-us/powershell/module/mmagent/disable-mmagent",Blocked=""}};}
 /// <summary>
 /// Reuses the single entry from Items, so Effect and Tradeoff come from its two Review lines, in
 /// that order.
 /// </summary>
 internal static PerformanceEntry Library(){Item i=Items()[0];return new PerformanceEntry{Id=i.Id,Target=i.Id,Title=i.Name,Category="Avançado: perde recursos",Action="native",Mode="Opcional com backup",Effect=i.Review[0],Tradeoff=i.Review[1],Steps="Guarda o estado anterior, aplica e confere via MMAgent. Desfazer restaura o estado anterior.",Source=i.Url};}
 /// <summary>
 /// The script writes "1" when compression is on and "0" when it is off. If the exit code is
 /// non-zero and the output mentions access denial or CimException, an UnauthorizedAccessException
 /// is thrown. Any other failure throws with the raw output. Trimmed output other than "0" or "1"
 /// is also rejected.
 /// </summary>
 internal static string Read(){CommandResult r=AppRemoval.PowerShell("$m=Get-MMAgent -ErrorAction Stop; if($null -eq $m.MemoryCompression){throw 'Estado MMAgent indisponível'}; [Console]::Write($(if($m.MemoryCompression){'1'}else{'0'}))");if(r.ExitCode!=0){string err=r.Output??"";if(err.IndexOf("Acesso negado",StringComparison.OrdinalIgnoreCase)>=0||err.IndexOf("Access denied",StringComparison.OrdinalIgnoreCase)>=0||err.IndexOf("CimException",StringComparison.OrdinalIgnoreCase)>=0){throw new UnauthorizedAccessException("O Windows só mostra este estado para administrador. Abra o app como administrador para ler; aplicar pede permissão normalmente.");}throw new Exception(err);}string v=r.Output.Trim();if(v!="0"&&v!="1")throw new Exception("MMAgent retornou estado inesperado.");return v;}
 /// <summary>
 /// When enabling, SysMain state is remembered before the cmdlet runs. When disabling, the restore
 /// runs only after the cmdlet succeeds, because a failing exit throws first.
 /// </summary>
 internal static void Write(string value){if(value!="0"&&value!="1")throw new Exception("Estado de compressão inválido.");if(value=="1")SystemTuning.RememberSysMainForCompression();CommandResult r=AppRemoval.PowerShell((value=="0"?"Disable":"Enable")+"-MMAgent -MemoryCompression -ErrorAction Stop");if(r.ExitCode!=0)throw new Exception(r.Output);if(value=="0")SystemTuning.RestoreSysMainAfterCompression();}
 /// <summary>
 /// Only these two ids map to a registry target. Any other id throws, so Manual also rejects
 /// unknown field names here.
 /// </summary>
 internal static RegOp Target(string id){if(id=="responsiveness")return new RegOp{Hive="HKEY_LOCAL_MACHINE",Key=@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",Name="SystemResponsiveness",Kind="DWord"}; if(id=="priority")return new RegOp{Hive="HKEY_LOCAL_MACHINE",Key=@"SYSTEM\CurrentControlSet\Control\PriorityControl",Name="Win32PrioritySeparation",Kind="DWord"}; throw new Exception("Campo manual desconhecido.");}
 /// <summary>
 /// For example, "responsiveness=20,priority=38" yields two items with Data "20" and "38". Each
 /// part must be name=decimal. The limit is 100 for responsiveness and 63 for any other name. An
 /// empty payload, more than two parts, or a repeated field throws.
 /// </summary>
 internal static List<Item> Manual(string payload){List<Item> l=new List<Item>();string[] parts=payload.Split(',');if(parts.Length>2)throw new Exception("Seleção manual inválida.");foreach(string part in parts){string[] kv=part.Split('=');uint n;if(kv.Length!=2||!uint.TryParse(kv[1],out n)||n>(kv[0]=="responsiveness"?100u:63u))throw new Exception("Informe um valor decimal válido: 0–100 para SystemResponsiveness, 0–63 para Win32PrioritySeparation.");RegOp r=Target(kv[0]);if(l.Any(i=>i.Id=="manual-"+kv[0]))throw new Exception("Campo repetido.");r.Data=n.ToString(CultureInfo.InvariantCulture);l.Add(new Item{Id="manual-"+kv[0],Name=r.Name,ReviewTitle=r.Name+" = "+n,ActionCode="manualregistry",Native=true,Operations=new[]{r},Available=true});}return l;}
 /// <summary>
 /// A deleted value is shown with empty data. A read failure becomes a row carrying the message, so
 /// the other field is still reported.
 /// </summary>
 internal static string ManualRows(){string s="";foreach(string id in new[]{"responsiveness","priority"}){RegOp r=Target(id);try{RegOp b=App.Capture(r).Before;s+=TabSeparated.Row(new[]{"manual",id,b.Delete?"":b.Data,ChangeAudit.Value(b)});}catch(Exception ex){s+=TabSeparated.Row(new[]{"manual",id,"","Não foi possível ler: "+ex.Message});}}return s;}
}
internal class ExtremeGroup {
 internal string Id,Title,Effect,Tradeoff;
 internal bool Selected;
 internal string[] Items;
 /// <summary>
 /// A null item list becomes empty, and Selected is forced false when there are no items.
 /// </summary>
 internal ExtremeGroup(string id,string title,string effect,string tradeoff,bool selected,params string[] items){Id=id;Title=title;Effect=effect;Tradeoff=tradeoff;Items=items??new string[0];Selected=selected&&Items.Length>0;}
 internal bool Empty(){return Items.Length==0;}
}
