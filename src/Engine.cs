/*
 * Runs a named mining core and watches it from the UI timer. Catalog finds and checks the core's
 * folder. Engine queues commands from any thread and runs them in Poll. Launch writes a job file
 * and starts this program again with --adapter-host and the job path. AdapterHost starts the core
 * from that job, reads its "GPUn speed" output and rewrites the status file every two seconds.
 * Poll reads that file back, lets RecoveryPolicy choose whether to restart, pause or reboot, and
 * publishes a copy through Runtime(). Deleting the job file, or the parent exiting, makes the host
 * kill the core and return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Bravato.Client {
// cores_directory\NAME\core.json: {"exe","args","unit"}; args may hold {pool} {wallet} {worker}.
public sealed class Catalog {
 readonly Settings settings;
 public Action<string> Log=delegate{};
 public Catalog(Settings settings){this.settings=settings;}
 /// <summary>
 /// The cores folder is cores_directory from the settings, or exts under the data root when that
 /// key is absent.
 /// </summary>
 string Cores(){return J.S(settings.Snapshot(),"cores_directory",Path.Combine(settings.Root,"exts"));}
 public Dictionary<string,object> Find(string name) {
  // The name must start with a word character and may then hold only word characters, dots and
  // hyphens, so it cannot contain a path separator: "xmrig-6.2" passes, while "../x" and "a/b"
  // throw.
  if(name==null||!Regex.IsMatch(name,@"^\w[\w.\-]*\z"))throw new InvalidDataException("挖矿核心名称无效："+name);
  // NoLinks runs before the existence check, so a core.json reached through a link or mount point
  // is rejected even if it exists.
  string folder=Path.Combine(Cores(),name),file=Path.Combine(folder,"core.json");CoreStorage.NoLinks(file);if(!File.Exists(file))throw new InvalidDataException("未找到挖矿核心："+name);
  // Parser errors (ArgumentException) are rewrapped with the core name. J.Map's own
  // InvalidDataException for JSON that is not an object passes through unchanged.
  Dictionary<string,object> core;try{core=J.Map(J.Read(File.ReadAllText(file,Encoding.UTF8)));}catch(ArgumentException ex){throw new InvalidDataException("挖矿核心配置无效："+name+"，"+ex.Message);}
  if(J.S(core,"exe","")=="")throw new InvalidDataException("挖矿核心配置缺少 exe："+name);
  // exe is resolved against the core folder. Path.Combine discards the folder when exe is rooted,
  // so an absolute exe is used as given, and the result is link-checked again.
  core["exe"]=Path.GetFullPath(Path.Combine(folder,J.S(core,"exe","")));CoreStorage.NoLinks(J.S(core,"exe",""));return core;
 }
 /// <summary>
 /// Copies each core folder from exts beside the executable into the configured cores folder. A
 /// folder whose name already exists there is skipped, so earlier copies are never overwritten. The
 /// token is checked only between folders.
 /// </summary>
 public void MigrateLegacyCores(CancellationToken token) {
  string legacy=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"exts"),cores=Cores();if(!Directory.Exists(legacy))return;
  foreach(string folder in Directory.GetDirectories(legacy)){token.ThrowIfCancellationRequested();string target=Path.Combine(cores,Path.GetFileName(folder));if(Directory.Exists(target))continue;Copy(folder,target);Log("已迁移旧核心："+Path.GetFileName(folder));}
 }
 /// <summary>
 /// Recursive copy. File.Copy is called without overwrite, so it throws if a destination file
 /// already exists.
 /// </summary>
 static void Copy(string from,string to){Directory.CreateDirectory(to);foreach(string file in Directory.GetFiles(from))File.Copy(file,Path.Combine(to,Path.GetFileName(file)));foreach(string folder in Directory.GetDirectories(from))Copy(folder,Path.Combine(to,Path.GetFileName(folder)));}
}

public sealed class AdapterHost {
 /// <summary>
 /// Loops every two seconds. It returns 1 once the core has exited and 0 once it is orphaned,
 /// writing a final status first in both cases.
 /// </summary>
 public int Run(string jobFile) {
  var job=J.Map(J.Read(File.ReadAllText(jobFile,Encoding.UTF8)));var speeds=new SortedDictionary<int,double>();string started=DateTime.UtcNow.ToString("o"),sample="";
  var core=Process.Start(new ProcessStartInfo(J.S(job,"exe",""),J.S(job,"args","")){UseShellExecute=false,RedirectStandardOutput=true,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(J.S(job,"exe",""))});
  // Output events arrive on another thread, hence the lock. A line such as "GPU1 42.5" stores 42.5
  // for index 1, replacing that card's last reading, and stamps the sample time. Parsing uses the
  // invariant culture, so a dot is the decimal separator.
  core.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){Match m=Regex.Match(e.Data??"",@"GPU(\d+)\s+([0-9.]+)");if(m.Success)lock(speeds){speeds[int.Parse(m.Groups[1].Value)]=double.Parse(m.Groups[2].Value,CultureInfo.InvariantCulture);sample=DateTime.UtcNow.ToString("o");}};core.BeginOutputReadLine();
  for(;;Thread.Sleep(2000)) {
   // Orphaned means the job file was deleted (the stop request from Engine.Halt) or the parent pid
   // is no longer alive. Kill's InvalidOperationException for a process that has just ended is
   // ignored.
   bool exited=core.HasExited,orphaned=!File.Exists(jobFile)||!Alive(J.I(job,"parent",0));if(orphaned&&!exited)try{core.Kill();}catch(InvalidOperationException){}
   var status=new Dictionary<string,object>{{"running",!exited&&!orphaned},{"unit",J.S(job,"unit","H/s")},{"started_at",started},{"updated_at",DateTime.UtcNow.ToString("o")}};
   if(exited)status["error"]="核心进程已退出";
   // Speeds are attached to probed rows whose "i" matches a parsed index. If nvidia-smi fails with
   // IOException, the status is written without "gpus".
   try{var gpus=NvidiaControl.Probe();lock(speeds)foreach(var row in gpus){double speed;if(speeds.TryGetValue(J.I(row,"i",-1),out speed))row["s"]=speed;}status["gpus"]=gpus;}catch(IOException){}
   // ready needs at least one parsed speed line. speed is the sum over indices: GPU0 10 and GPU1
   // 12.5 give 22.5.
   lock(speeds){status["ready"]=sample!=""&&!exited&&!orphaned;status["speed"]=speeds.Values.Sum();status["sample_at"]=sample;}
   J.Atomic(J.S(job,"status",""),J.Write(status),true);if(exited)return 1;if(orphaned)return 0;
  }
 }
 /// <summary>
 /// GetProcessById throws ArgumentException when no process has that id, which counts as not alive.
 /// </summary>
 static bool Alive(int pid){try{using(Process p=Process.GetProcessById(pid))return !p.HasExited;}catch(ArgumentException){return false;}}
}

public sealed class Engine : IDisposable {
 readonly Settings settings;readonly Catalog catalog;readonly bool preview;
 /// <summary>
 /// The commands lock also guards runtime, so Runtime() and the end of Poll never see a
 /// half-swapped snapshot.
 /// </summary>
 readonly Queue<Dictionary<string,object>> commands=new Queue<Dictionary<string,object>>();readonly RuntimeState state=new RuntimeState();readonly RecoveryPolicy policy=new RecoveryPolicy();
 Dictionary<string,object> runtime=new Dictionary<string,object>{{"running",false}};List<Dictionary<string,object>> idleGpus;
 /// <summary>
 /// wanted is the user's intent to mine and survives restarts. launched times the startup grace;
 /// probed and refreshed throttle GPU probes and worker refreshes.
 /// </summary>
 Process host;bool wanted;string lastError="";DateTime launched,probed,refreshed;
 public Action<string,int> Log=delegate{};public Action RestartApplication=delegate{};public Action<string> UpgradeApplication=delegate{};
 public Engine(Settings settings,Catalog catalog,bool preview){this.settings=settings;this.catalog=catalog;this.preview=preview;}
 string Job{get{return Path.Combine(settings.Root,"adapter-job.json");}}
 string Status{get{return Path.Combine(settings.Root,"runtime.json");}}
 /// <summary>
 /// Commands are only queued here; they run on the thread that calls Poll.
 /// </summary>
 public void Submit(Dictionary<string,object> command){lock(commands)commands.Enqueue(command);}
 /// <summary>
 /// Returns a JSON round-trip copy, so callers may add keys (Network adds "type") without touching
 /// the engine's snapshot.
 /// </summary>
 public Dictionary<string,object> Runtime(){lock(commands)return J.Clone(runtime);}
 public void Poll() {
  // Each command is dequeued under the lock but executed outside it, so Submit is never blocked. A
  // failing command is logged and the rest of the queue still runs.
  for(;;){Dictionary<string,object> command;lock(commands){if(commands.Count==0)break;command=commands.Dequeue();}try{Execute(command);}catch(Exception ex){Log(RuntimeMessages.Explain(ex.Message),3);}}
  DateTime now=DateTime.UtcNow;bool alive=host!=null&&!host.HasExited;
  // With no host the result is simply not running. Otherwise the exit code is passed only after
  // the host has exited.
  var r=host==null?new Dictionary<string,object>{{"running",false}}:state.Read(Status,alive,alive?(int?)null:host.ExitCode,now);
  // The last argument is the startup grace: the host is alive, has not reported ready, and was
  // launched under 30 s ago, e.g. 10 s after Launch with no speed line yet.
  string action=policy.Evaluate(settings.Snapshot(),r,wanted,alive&&!J.B(r,"ready",false)&&(now-launched).TotalSeconds<30,now);
  // The policy returns "restart", "pause", "" or any other text. Other text is logged and used as
  // the reboot reason.
  try{if(action=="restart"){Log("挖矿核心未在运行，正在重启（第 "+policy.Attempts+" 次）",2);Launch();}else if(action=="pause"){Halt();Log("挖矿核心多次重启仍失败，已暂停挖矿",3);}else if(action!=""){Log(action,2);SystemActions.Reboot(action);}}catch(Exception ex){Log(RuntimeMessages.Explain(ex.Message),3);}
  // An error is logged only when it differs from the previous poll, so an error that persists is
  // logged once rather than every second.
  string error=J.S(r,"error","");if(error!=""&&error!=lastError)Log(RuntimeMessages.Explain(error),3);lastError=error;
  // While no host runs, GPUs are probed at most every 5 s and the result is cached. A failed probe
  // clears the cache, so no gpus are shown.
  if(!alive){if((now-probed).TotalSeconds>=5){probed=now;try{idleGpus=NvidiaControl.Probe();}catch(IOException){idleGpus=null;}}if(idleGpus!=null)r["gpus"]=idleGpus;}
  r["wanted"]=wanted;lock(commands)runtime=r;
  // refreshed starts at DateTime's default value, so the first Poll refreshes the worker and later
  // ones do so every 60 s.
  if((now-refreshed).TotalSeconds>=60){refreshed=now;DisklessClient.RefreshWorker(settings,J.B(r,"running",false));}
 }
 void Execute(Dictionary<string,object> command) {
  switch(J.S(command,"cmd","")) {
   case "start":Start();break;
   case "stop":Halt();settings.Update(d=>d["mining"]=false);Log("已停止挖矿",1);break;
   // The worker is validated before anything is written, so a bad name leaves all settings
   // unchanged. Only keys present in the command overwrite stored values.
   case "task":if(J.Get(command,"worker")!=null)Settings.ValidateWorkerName(J.S(command,"worker",""));settings.Update(d=>{foreach(string key in new[]{"core","pool","wallet","worker"})if(J.Get(command,key)!=null)d[key]=J.S(command,key,"");});Log("已收到挖矿任务："+J.S(command,"core","")+" "+J.S(command,"pool",""),1);Start();break;
   case "restart":RestartApplication();break;
   case "upgrade":DisklessClient.RequireStandardUpdate();UpgradeApplication(J.S(command,"stage",""));break;
   case "reboot":SystemActions.Reboot(J.S(command,"reason","群控要求重启电脑"));break;
   default:Log("未知命令："+J.Write(command),2);break;
  }
 }
 void Start() {
  if(preview){Log("预览模式不启动挖矿核心",2);return;}
  // Clears resume_migration, marks mining as wanted and resets the policy's attempt count before
  // the first launch.
  settings.Update(d=>{d["mining"]=true;d.Remove("resume_migration");});wanted=true;policy.Reset();Launch();Log("开始挖矿",1);
 }
 void Launch() {
  // Halt(true) stops any previous host but keeps wanted, so a policy restart does not cancel the
  // intent to mine.
  Halt(true);var s=settings.Snapshot();var core=catalog.Find(J.S(s,"core",""));
  // The worker falls back to the machine name when none is configured.
  string args=J.S(core,"args","").Replace("{pool}",J.S(s,"pool","")).Replace("{wallet}",J.S(s,"wallet","")).Replace("{worker}",J.S(s,"worker",Environment.MachineName));
  // Removes the last run's status so it cannot be read as the new host's state.
  File.Delete(Status);
  // The parent pid lets the host detect that this process is gone and stop the core.
  J.Atomic(Job,J.Write(new Dictionary<string,object>{{"exe",J.S(core,"exe","")},{"args",args},{"unit",J.S(core,"unit","H/s")},{"status",Status},{"parent",Process.GetCurrentProcess().Id}}),true);
  host=Process.Start(new ProcessStartInfo(Program.Executable,"--adapter-host "+J.Quote(Job)){UseShellExecute=false});launched=DateTime.UtcNow;
 }
 // Deleting the job file asks the helper to stop its core; it is killed after 5 s.
 void Halt(bool keepWanted=false) {
  // wanted becomes false unless keepWanted is set.
  wanted&=keepWanted;if(host==null)return;File.Delete(Job);
  // The host gets up to 5000 ms to notice the deleted job file before it is killed. It is disposed
  // and cleared either way.
  if(!host.WaitForExit(5000))try{host.Kill();}catch(InvalidOperationException){}host.Dispose();host=null;
 }
 public void Dispose(){Halt();}
}
}
