/*
 * Keeps the client's settings as one JSON object in bravato.config under the data root. Each read
 * parses the file again. Update reads, changes and rewrites it under a static lock, so threads in
 * this process do not overwrite each other's changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Bravato.Client {
public sealed class Settings {
 /// <summary>
 /// Static, so all Settings instances share one lock.
 /// </summary>
 static readonly object gate=new object();
 public readonly string Root;
 string ConfigFile{get{return Path.Combine(Root,"bravato.config");}}
 public Settings(string root) {
  Root=root;string legacy=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"bravato.config");
  // An existing config is kept as it is.
  lock(gate){if(File.Exists(ConfigFile))return;Dictionary<string,object> d;
   // A config in the program folder is migrated once into a new data folder, mining state included.
   if(File.Exists(legacy)&&!Path.GetFullPath(legacy).Equals(Path.GetFullPath(ConfigFile),StringComparison.OrdinalIgnoreCase)){d=J.Map(J.Read(J.ReadShared(legacy)));d["migrated"]=true;d["resume_migration"]=J.B(d,"mining",false);d["cores_directory"]=Path.Combine(root,"exts");}
   else d=new Dictionary<string,object>{{"client_id",Guid.NewGuid().ToString("N")}};
   // A new data folder without a legacy config starts with only a random client_id.
   J.Atomic(ConfigFile,J.Write(d),true);}
 }
 public Dictionary<string,object> Snapshot(){lock(gate)return J.Map(J.Read(J.ReadShared(ConfigFile)));}
 public void Update(Action<Dictionary<string,object>> change){lock(gate){var d=Snapshot();change(d);J.Atomic(ConfigFile,J.Write(d),true);}}
 public bool Migrated{get{return J.B(Snapshot(),"migrated",false);}}
 public bool ResumeMigration{get{return J.B(Snapshot(),"resume_migration",false);}}
 /// <summary>
 /// 1-32 characters from letters, digits, _, . and -: "rig_01" passes, "rig 01" and null throw.
 /// </summary>
 public static void ValidateWorkerName(string name){if(name==null||!Regex.IsMatch(name,@"^[A-Za-z0-9_.\-]{1,32}\z"))throw new InvalidDataException("矿工名须为 1-32 位字母、数字、-、_ 或 .："+name);}
}
}
