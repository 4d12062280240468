/*
 * Turns Windows settings into FeatureDefinition objects, resolves them by id, filters them for
 * display, and drives apply and the two kinds of restore. Restore clones each feature's first
 * catalog item, fills it with either documented defaults or the stored first-seen values, and
 * applies everything as one transaction. FeatureOriginalStore keeps one JSON file per feature,
 * tied to the user's SID. Each stored registry value is the earliest "before" found in the app's
 * history for that target, or the current value when history has none. An existing file is only
 * added to, never rewritten from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
internal static class FeatureCatalog{
 /// <summary>
 /// Built on first use from WindowsSettings and reused after that.
 /// </summary>
 private static List<FeatureDefinition> definitions;
 private static Dictionary<string,FeatureDefinition> byId;
 /// <summary>
 /// The list instance byId was built from, so Resolve can tell when the index is stale.
 /// </summary>
 private static List<FeatureDefinition> indexed;
 /// <summary>
 /// On the first call indexed is null, so the check short-circuits before the null byId is read.
 /// The index is rebuilt when the list instance or its count changes, keeps the first definition
 /// for a duplicated id, and throws for a null or unknown id.
 /// </summary>
 internal static List<FeatureDefinition> All(){return definitions??(definitions=WindowsSettings.All().Select(s=>new FeatureDefinition{Setting=s}).ToList());}internal static FeatureDefinition Resolve(string id){var all=All();if(!ReferenceEquals(indexed,all)||byId.Count!=all.Count){var next=new Dictionary<string,FeatureDefinition>(StringComparer.Ordinal);foreach(var item in all)if(!next.ContainsKey(item.FeatureId))next[item.FeatureId]=item;byId=next;indexed=all;}FeatureDefinition feature;if(id==null||!byId.TryGetValue(id,out feature))throw new ArgumentException("Feature desconhecida: "+id);return feature;}
 /// <summary>
 /// Returns null when the catalog id belongs to no setting.
 /// </summary>
 internal static FeatureDefinition ForCatalogId(string id){var s=WindowsSettings.ForCatalogId(id);return s==null?null:Resolve(s.Id);}
 /// <summary>
 /// Features with risk "avançado" or "experimental" are hidden unless advanced is shown.
 /// Incompatible features are hidden unless requested. Because OwnerId is always an alias and
 /// IndexOf of an empty string is 0, an empty search matches every remaining feature.
 /// </summary>
 internal static bool Visible(FeatureDefinition feature,string search,bool showAdvanced,bool showIncompatible,Machine machine){if(feature==null)return false;var hidden=feature.Risk=="avançado"||feature.Risk=="experimental";if(!showAdvanced&&hidden)return false;if(!showIncompatible&&feature.Compatibility(machine)!=null)return false;return WindowsSettings.Matches(feature.Setting,search)||feature.Aliases.Any(a=>a.IndexOf((search??"").Trim(),StringComparison.OrdinalIgnoreCase)>=0);}
 /// <summary>
 /// Returns null, meaning no block, for an item that belongs to no feature.
 /// </summary>
 internal static string Compatibility(Item item,Machine machine){if(item==null)return "Configuração ausente.";var f=ForCatalogId(item.Id);return f==null?null:f.Compatibility(machine);}
 /// <summary>
 /// Two deletes are equal whatever their data; otherwise both must be writes with the same Kind and
 /// Data. A null on either side is never equal.
 /// </summary>
 internal static bool Same(RegOp a,RegOp b){return a!=null&&b!=null&&a.Delete==b.Delete&&(a.Delete||(a.Kind==b.Kind&&a.Data==b.Data));}
 /// <summary>
 /// Builds a key of hive\key, then a NUL character, then the value name, upper-cased invariantly.
 /// Targets compare case-insensitively, and the NUL keeps the value name apart from the key path.
 /// </summary>
 internal static string Target(RegOp op){return ((op.Hive??"")+"\\"+(op.Key??"")+"\0"+(op.Name??"")).ToUpperInvariant();}
 internal static RegOp Copy(RegOp op){return new RegOp{Hive=op.Hive,Key=op.Key,Name=op.Name,Data=op.Data,Kind=op.Kind,Delete=op.Delete};}
 /// <summary>
 /// Collects every choice's operations for choice settings, or both the on and off operations
 /// otherwise, keeping the first operation for each target key.
 /// </summary>
 internal static RegOp[] Targets(FeatureDefinition feature){IEnumerable<RegOp> ops=feature.Setting.IsChoice?feature.Setting.Choices.SelectMany(c=>c.Ops):WindowsSettings.OpsFor(feature.Setting,true).Concat(WindowsSettings.OpsFor(feature.Setting,false));return ops.GroupBy(Target).Select(g=>g.First()).ToArray();}
 /// <summary>
 /// Empty entries are dropped; zero ids or more than 512 are rejected. Duplicates are removed
 /// before resolving, and any unknown id throws.
 /// </summary>
 internal static FeatureDefinition[] ResolveMany(string ids){var p=(ids??"").Split(new[]{','},StringSplitOptions.RemoveEmptyEntries);if(p.Length==0||p.Length>512)throw new ArgumentException("Selecione as funções.");return p.Distinct().Select(Resolve).ToArray();}
 /// <summary>
 /// Administrator rights are needed when any target writes HKEY_LOCAL_MACHINE or the setting is
 /// flagged Administrator.
 /// </summary>
 internal static bool NeedsAdmin(string ids){return ResolveMany(ids).Any(f=>Targets(f).Any(o=>o.Hive=="HKEY_LOCAL_MACHINE")||f.Setting.Administrator);}
 /// <summary>
 /// The compatibility check uses a fresh hardware scan. After applying the single item, the feature
 /// state is read again and a mismatch throws.
 /// </summary>
 internal static void Apply(string id,bool enabled){var f=Resolve(id);var c=f.Compatibility(App.ScanHardware());if(c!=null)throw new InvalidOperationException(c);App.ApplyMany(new[]{f.DesiredItemId(enabled)});if(!f.Verify(enabled))throw new InvalidOperationException("A leitura após aplicar não confirmou o estado solicitado.");}
 internal static void RestoreOriginal(string ids){Restore(ResolveMany(ids),false);}internal static void RestoreWindowsDefault(string ids){Restore(ResolveMany(ids),true);}
 /// <summary>
 /// Natives are restored to the saved "before" value, with the live value recorded as the new
 /// "before" so the restore itself can be undone. On Windows without the administrator, when a
 /// setting needs it, the elevated copy restores them.
 /// </summary>
 static void Restore(FeatureDefinition[] features,bool defaults){var ids=string.Join(",",features.Select(f=>f.FeatureId));var copy=WorkRequest.InCopy(NeedsAdmin(ids),defaults?"Restaurar padrão":"Restaurar original",defaults?"Restaurar padrões documentados":"Restaurar primeiro estado original",ids,null);if(copy!=null){App.ThrowIfNotApplied(copy);return;}var machine=App.ScanHardware();var items=new List<Item>();foreach(var f in features){var block=f.Compatibility(machine);if(block!=null)throw new InvalidOperationException(f.DisplayName+": "+block);NativeSaved[] natives=new NativeSaved[0];RegOp[] values;if(defaults){if(!f.HasWindowsDefault)throw new InvalidOperationException("Padrão documentado indisponível: "+f.DisplayName);values=f.Setting.WindowsDefault.Select(Copy).ToArray();}else{var original=FeatureOriginalStore.Read(f.FeatureId);if(original==null)throw new InvalidOperationException("Backup original indisponível: "+f.DisplayName);values=original.Values.Select(Copy).ToArray();natives=(original.NativeValues??new NativeSaved[0]).Select(v=>new NativeSaved{Code=v.Code,Before=NativeSettings.Read(v.Code),After=v.Before}).ToArray();}
 // CatalogIds[0] is the enabled id for switches and the first choice otherwise; its item serves as
 // the template.
 var baseItem=App.ById(f.CatalogIds[0]);if(baseItem==null)throw new InvalidOperationException("Comando original não encontrado.");
 // The JSON round trip gives an independent copy, so the catalog item is never altered. Expected
 // copies what App.Capture reports for each target now, before anything is written.
 var i=App.Json.Deserialize<Item>(App.Json.Serialize(baseItem));i.ActionCode="feature-restore";i.Name=i.ReviewTitle=(defaults?"Padrão Windows: ":"Restaurar original: ")+f.DisplayName;i.Operations=values;i.Expected=values.Select(o=>Copy(App.Capture(o).Before)).ToArray();i.RestoreNative=natives;i.DesiredNative=null;items.Add(i);}
 // All features go through one transaction. The earlier return covers the case where
 // WorkRequest.InCopy produced a result, which is checked instead.
 App.ThrowIfNotApplied(App.ApplyTransaction(items,"Nativo",defaults?"Restaurar padrões documentados":"Restaurar primeiro estado original",null,null,null,null));}
}
/// <summary>
/// Persisted backup. On read, Schema must be 1, FeatureId and UserSid must match, and Values must
/// be non-null with no null entries.
/// </summary>
public sealed class FeatureOriginal{public int Schema{get;set;}public string FeatureId{get;set;}public string UserSid{get;set;}public string CapturedAt{get;set;}public string Origin{get;set;}public RegOp[] Values{get;set;}public NativeSaved[] NativeValues{get;set;}}
internal static class FeatureOriginalStore{
 internal static string DirectoryPath{get{return Path.Combine(App.DataRoot,"feature-originals-v1");}}
 /// <summary>
 /// Resolve throws for unknown ids, so only ids of known features are ever turned into file names.
 /// </summary>
 static string PathFor(string id){FeatureCatalog.Resolve(id);return Path.Combine(DirectoryPath,id+".json");}
 /// <summary>
 /// A missing file gives null. Stored natives and values are narrowed to what the setting still
 /// targets, keeping the first entry for each code or target key.
 /// </summary>
 internal static FeatureOriginal Read(string id){var stored=ReadStored(id);if(stored==null)return null;var feature=FeatureCatalog.Resolve(id);var current=new HashSet<string>(feature.Setting.NativeOn.Select(v=>v.Code),StringComparer.Ordinal);stored.NativeValues=(stored.NativeValues??new NativeSaved[0]).Where(v=>v!=null&&current.Contains(v.Code)).GroupBy(v=>v.Code).Select(g=>g.First()).ToArray();var targets=new HashSet<string>(FeatureCatalog.Targets(feature).Select(FeatureCatalog.Target),StringComparer.Ordinal);stored.Values=stored.Values.Where(v=>v!=null&&targets.Contains(FeatureCatalog.Target(v))).GroupBy(FeatureCatalog.Target).Select(g=>g.First()).ToArray();return stored;}
 /// <summary>
 /// A file that is present but malformed, from another schema, or from another account throws
 /// instead of being treated as absent.
 /// </summary>
 static FeatureOriginal ReadStored(string id){var path=PathFor(id);if(!File.Exists(path))return null;var o=App.Json.Deserialize<FeatureOriginal>(AtomicStore.Read(path));if(o==null||o.Schema!=1||o.FeatureId!=id||o.UserSid!=App.Sid||o.Values==null||o.Values.Any(v=>v==null))throw new InvalidOperationException("Backup original inválido ou pertence a outra conta: "+id);return o;}
 /// <summary>
 /// Scans history in the caller's order and returns the first saved "before" for the same target
 /// key. The record id is noted once; with no match, the current value is used.
 /// </summary>
 static RegOp RegistryOriginal(RegOp target,Record[] history,List<string> usedRecords){var key=FeatureCatalog.Target(target);foreach(var r in history){var saved=(r.Values??new List<SavedValue>()).FirstOrDefault(v=>v!=null&&v.Before!=null&&FeatureCatalog.Target(v.Before)==key);if(saved!=null){if(usedRecords!=null&&!usedRecords.Contains(r.Id))usedRecords.Add(r.Id);return FeatureCatalog.Copy(saved.Before);}}return FeatureCatalog.Copy(App.Capture(target).Before);}
 /// <summary>
 /// Same scan for a native code, falling back to the current native reading.
 /// </summary>
 static string NativeOriginal(string code,Record[] history){foreach(var r in history){var saved=(r.NativeValues??new List<NativeSaved>()).FirstOrDefault(x=>x.Code==code);if(saved!=null)return saved.Before;}return NativeSettings.Read(code);}
 /// <summary>
 /// Features are deduplicated across items. History is read lazily at most once: only this SID's
 /// records where changes started, ordered by Time with ordinal comparison.
 /// </summary>
 internal static void CaptureBefore(IEnumerable<Item> items){var features=items.Select(i=>FeatureCatalog.ForCatalogId(i.Id)).Where(f=>f!=null).GroupBy(f=>f.FeatureId).Select(g=>g.First()).ToArray();if(features.Length==0)return;Directory.CreateDirectory(DirectoryPath);Record[] historyRead=null;Func<Record[]> readHistory=()=>historyRead??(historyRead=App.History().Where(r=>r.UserSid==App.Sid&&r.ChangesStarted).OrderBy(r=>r.Time,StringComparer.Ordinal).ToArray());
  // The lock on path + ".first" serialises captures of the same feature, so two callers cannot
  // both write a first backup.
  foreach(var feature in features){var path=PathFor(feature.FeatureId);using(AtomicStore.Acquire(path+".first")){if(File.Exists(path)){// backup já existe: complementa o que falta, sem reescrever
    // Adds only native codes and registry targets missing from the file, records them in Origin
    // with a UTC timestamp, and writes only when something was added.
    var stored=ReadStored(feature.FeatureId);var saved=(stored.NativeValues??new NativeSaved[0]).ToList();var targetsComp=feature.Setting.NativeOn.Select(v=>v.Code).Distinct().Where(code=>!saved.Any(s=>s!=null&&s.Code==code)).Select(code=>new NativeSaved{Code=code,Before=NativeOriginal(code,readHistory())}).ToArray();var stored2=new HashSet<string>(stored.Values.Select(FeatureCatalog.Target),StringComparer.Ordinal);var valuesComp=FeatureCatalog.Targets(feature).Where(o=>!stored2.Contains(FeatureCatalog.Target(o))).Select(o=>FeatureOriginalStore.RegistryOriginal(o,readHistory(),null)).ToArray();if(targetsComp.Length>0||valuesComp.Length>0){if(targetsComp.Length>0){saved.AddRange(targetsComp);stored.NativeValues=saved.ToArray();stored.Origin=(stored.Origin??"")+" · complemento nativo "+DateTime.UtcNow.ToString("o")+": "+string.Join(", ",targetsComp.Select(a=>a.Code));}if(valuesComp.Length>0){stored.Values=stored.Values.Concat(valuesComp).ToArray();stored.Origin=(stored.Origin??"")+" · complemento de valores "+DateTime.UtcNow.ToString("o")+": "+string.Join(", ",valuesComp.Select(v=>v.Name));}AtomicStore.Write(path,App.Json.Serialize(stored));}continue;}
  var history=readHistory();
  var fromHistory=new List<string>();var values=FeatureCatalog.Targets(feature).Select(o=>FeatureOriginalStore.RegistryOriginal(o,history,fromHistory)).ToArray();
  // Counts targets that no history record covers; those took their current value.
  var unknown=FeatureCatalog.Targets(feature).Count(o=>!history.Any(r=>(r.Values??new List<SavedValue>()).Any(v=>v!=null&&v.Before!=null&&FeatureCatalog.Target(v.Before)==FeatureCatalog.Target(o))));var natives=feature.Setting.NativeOn.Select(v=>v.Code).Distinct().Select(code=>new NativeSaved{Code=code,Before=NativeOriginal(code,history)}).ToArray();
  // Example: 5 targets, 2 not covered, records A and B give "Por valor: 3 do histórico (A, B), 2
  // nunca alterados…".
  var origin=fromHistory.Count==0?"Primeiro uso desta feature":"Por valor: "+(FeatureCatalog.Targets(feature).Length-unknown)+" do histórico ("+string.Join(", ",fromHistory)+")"+(unknown>0?", "+unknown+" nunca alterados pelo app (valor atual)":"");
  AtomicStore.Write(path,App.Json.Serialize(new FeatureOriginal{Schema=1,FeatureId=feature.FeatureId,UserSid=App.Sid,CapturedAt=DateTime.UtcNow.ToString("o"),Origin=origin,Values=values,NativeValues=natives}));}}}}
/// <summary>
/// Critical starts as true for every new setting.
/// </summary>
public class SecuritySetting{public string Id,Name,Description,Group,Code,Property,On,Off,Default,Source;public RegOp Registry;public bool Inverted,Boolean,Service,Policy,Critical=true;public string ReadOnlyReason;public override string ToString(){return Name;}}
/// <summary>
/// Dictionaries start empty and Edition starts as an empty string, so readers need no null checks.
/// </summary>
public class SecuritySnapshot{public string ReadAt;public Dictionary<string,string>Values=new Dictionary<string,string>(),Status=new Dictionary<string,string>(),Errors=new Dictionary<string,string>();public bool PoliciesSupported;public string Edition="";}
public class SecurityChange{public string Id{get;set;}public string Target{get;set;}public string Before{get;set;}public string Desired{get;set;}}
public class SecurityRequest{public string Id{get;set;}public string Sid{get;set;}public string Created{get;set;}public bool Confirmed{get;set;}public bool CriticalConfirmed{get;set;}public string Name{get;set;}public List<SecurityChange> Changes{get;set;}}
