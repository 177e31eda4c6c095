/*
 * Main either runs one command-line tool and returns its exit code, or starts the client. In
 * client mode it resolves a data root, takes a named mutex for that root, and runs either a
 * headless polling loop or the main window. The headless loop sends engine, network and catalog
 * logs into one file, and it stops on a time limit, an exit file, or a restart or upgrade request.
 * RecoveryPolicy keeps timers between calls and turns settings and runtime snapshots into a
 * recovery action. RuntimeState supplies those snapshots by reading the core host's status file
 * and falling back to the last good copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Client {
public static class Program {
 public const string Version = "5.0.34";
 public static string Executable { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
 /// <summary>
 /// Returns the token that follows the first occurrence of key. If the key is absent or is the last
 /// argument, it returns fallback. For example, {"--out"} gives fallback and {"--out","a.json"}
 /// gives "a.json". A following switch would also be taken as the value.
 /// </summary>
 public static string Arg(string[] args,string key,string fallback="") { int i=Array.IndexOf(args,key);return i>=0&&i+1<args.Length?args[i+1]:fallback; }
 [STAThread] public static int Main(string[] args) {
  // ThrowException mode lets UI-thread exceptions propagate out of Application.Run, so they reach
  // the catch at the end of Main and are written to fatal.log.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  // The full path is normalised here. The mutex name below is built from this string, so "." and
  // an absolute path to the same folder lead to the same instance.
  string root=Path.GetFullPath(Arg(args,"--data",DisklessClient.Enabled?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalnezoDiskless"):AppDomain.CurrentDomain.BaseDirectory)); try {
   // The tool switches are tested in this order and the first match wins. They all return before
   // the mutex is created, so they can run beside a live client.
   if(Array.IndexOf(args,"--diskless-setup")>=0) {if(!DisklessClient.Enabled)throw new InvalidOperationException("请使用无盘专用客户端");using(DisklessSetupDialog d=new DisklessSetupDialog())d.ShowDialog();return 0;}
   if(Array.IndexOf(args,"--apply-client-update")>=0)return ClientUpdate.Apply(Arg(args,"--apply-client-update",""));
   if(Array.IndexOf(args,"--restart-client")>=0)return ClientRestart.WaitAndLaunch(Arg(args,"--restart-client",""),root);
   if(Array.IndexOf(args,"--probe-gpu")>=0) {J.Atomic(Arg(args,"--out",Path.Combine(root,"gpu-probe.json")),J.Write(NvidiaControl.Probe()),true);return 0;}
   if(Array.IndexOf(args,"--probe-vmem")>=0) {J.Atomic(Arg(args,"--out",Path.Combine(root,"vmem-probe.json")),J.Write(VirtualMemory.Read()),true);return 0;}
   // Passes the parsed file to Apply with the second argument true and writes the returned count
   // as validated_gpus.
   if(Array.IndexOf(args,"--validate-oc")>=0) {var v=J.Map(J.Read(File.ReadAllText(Arg(args,"--validate-oc",""),Encoding.UTF8)));int n=new NvidiaControl(root).Apply(v,true);J.Atomic(Arg(args,"--out",""),J.Write(new Dictionary<string,object>{{"read_only",true},{"validated_gpus",n}}),true);return 0;}
   if(Array.IndexOf(args,"--set-computer-name")>=0)return ComputerIdentity.Apply(Arg(args,"--set-computer-name",""),Arg(args,"--result",""));
   if(Array.IndexOf(args,"--system-menu")>=0)return OriginalSystemMenu.Apply(root,Arg(args,"--system-menu",""),Arg(args,"--result",""));
   // A missing or non-numeric --size-gb throws, which the catch turns into exit code 1.
   if(Array.IndexOf(args,"--set-pagefile")>=0) {int gb;if(!int.TryParse(Arg(args,"--size-gb",""),out gb))throw new ArgumentException("虚拟内存大小无效");return VirtualMemory.Apply(root,Arg(args,"--set-pagefile",""),gb,Arg(args,"--result",""));}
   if(Array.IndexOf(args,"--adapter-host")>=0)return new AdapterHost().Run(Arg(args,"--adapter-host",""));
   if(Array.IndexOf(args,"--oc-test")>=0)return Bravato.Overclock.HiveOcTests.Run(Arg(args,"--oc-test",""),null);
   if(Array.IndexOf(args,"--self-test")>=0)return SelfTest.Run(Arg(args,"--self-test",Path.Combine(root,"test-results.txt")));
   if(Array.IndexOf(args,"--wire")>=0) {var obj=J.Map(J.Read(File.ReadAllText(Arg(args,"--wire",""),Encoding.UTF8)));File.WriteAllBytes(Arg(args,"--out",""),Wire.Encode(obj));return 0;}
   if(Array.IndexOf(args,"--decode")>=0){J.Atomic(Arg(args,"--out",""),J.Write(Wire.Decode(File.ReadAllBytes(Arg(args,"--decode","")))),true); return 0;}
   // The visual modes (offline, render and ui-page) skip diskless boot resolution. Otherwise root
   // is replaced by the boot's root, so the mutex and settings use that folder.
   DisklessClient.Boot disklessBoot=null;if(DisklessClient.Enabled&&Array.IndexOf(args,"--offline")<0&&Array.IndexOf(args,"--render")<0&&Array.IndexOf(args,"--ui-page")<0){disklessBoot=DisklessClient.Resolve(args);root=disklessBoot.Root;}
   // This is checked before any Settings object is constructed for this root.
   bool freshDefaults=!DisklessClient.Enabled&&!File.Exists(Path.Combine(root,"bravato.config"));
   // Consume always runs, even when --resume-update is present, because it is the left operand of
   // ||.
   bool updatedClient=ClientRestart.Consume(Arg(args,"--resume-client",""),root)||Array.IndexOf(args,"--resume-update")>=0;
   // Non-diskless headless runs return here without taking the mutex. Diskless headless runs take
   // the mutex and are initialised before the same path at the next headless check.
   if(!DisklessClient.Enabled&&Array.IndexOf(args,"--headless")>=0){var startup=new Settings(root);ClientConnectionDialog.Startup(startup,args,false,false);return Headless(root,args,updatedClient||startup.ResumeMigration);}
   // Diskless instances are keyed by the data folder's name. Other instances are keyed by a digest
   // of the lower-cased root, so two spellings that differ only in case share one mutex.
   bool created;string scope=DisklessClient.Enabled?"Local\\DalnezoDiskless-"+Path.GetFileName(root):"Local\\BravatoReplica-"+J.Digest(root.ToLowerInvariant());using(var mutex=new Mutex(true,scope,out created)) {
    // A second instance returns exit code 2. It shows no dialog when it was started headless or
    // for a diskless check.
    if(!created) {if(Array.IndexOf(args,"--headless")<0&&Array.IndexOf(args,"--diskless-check")<0)LightMessageBox.Show("此客户端已在运行。","轻松矿工",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);return 2;}
    // Diskless initialisation happens only after this process owns the mutex.
    if(disklessBoot!=null)disklessBoot.Initialize();
    if(Array.IndexOf(args,"--diskless-check")>=0){if(!DisklessClient.Enabled)throw new InvalidOperationException("请使用无盘专用客户端");var snapshot=new Settings(root).Snapshot();J.Atomic(Arg(args,"--out",Path.Combine(root,"diskless-check.json")),J.Write(new Dictionary<string,object>{{"client_id",J.S(snapshot,"client_id","")},{"worker",J.S(snapshot,"worker","")},{"data_directory",root},{"cores_directory",J.S(snapshot,"cores_directory","")},{"controller",J.S(snapshot,"DefaultSvrIp","")},{"auto_discover",J.B(snapshot,"auto_detect_server",false)}}),true);return 0;}
    if(Array.IndexOf(args,"--headless")>=0){var startup=new Settings(root);ClientConnectionDialog.Startup(startup,args,false,false);return Headless(root,args,updatedClient||startup.ResumeMigration);}
    // DoEvents lets the splash paint before settings load and before the startup dialog blocks the
    // thread.
    OriginalForm splash=null;if(Array.IndexOf(args,"--offline")<0&&Array.IndexOf(args,"--render")<0&&Array.IndexOf(args,"--ui-page")<0){splash=new OriginalForm("frmStartLoading");splash.Show();splash.Refresh();Application.DoEvents();}
    // The third MainForm argument asks for a resume. The fourth is true only when settings were
    // migrated or the updated-client switch is present, and no resume was requested. The review
    // and render steps are posted with BeginInvoke from Shown, so they run after the window is
    // visible. Render closes the form when it finishes, which ends Application.Run and releases
    // the mutex.
    var settings=new Settings(root);bool visualMode=Array.IndexOf(args,"--offline")>=0||Array.IndexOf(args,"--render")>=0||Array.IndexOf(args,"--ui-page")>=0;if(!visualMode)ClientConnectionDialog.Startup(settings,args,true,freshDefaults);using(var form=new MainForm(settings,visualMode,updatedClient||settings.ResumeMigration,(settings.Migrated||Array.IndexOf(args,"--updated-client")>=0)&&!updatedClient&&!settings.ResumeMigration)) {if(splash!=null)form.Shown+=delegate{splash.Close();splash.Dispose();};string review=Arg(args,"--ui-page","");if(review!="")form.Shown+=delegate{form.BeginInvoke((Action)delegate{form.ReviewPage(review);VisualPreview.Audit(form,Arg(args,"--ui-audit",""));});};string render=Arg(args,"--render","");if(render!="")form.Shown+=delegate{form.BeginInvoke((Action)delegate{form.RenderAll(render);form.Close();});};Application.Run(form);}mutex.ReleaseMutex();return 0;
   }
  } catch(Exception ex){try{Directory.CreateDirectory(root);File.AppendAllText(Path.Combine(root,"fatal.log"),DateTime.Now.ToString("o")+" "+ex+Environment.NewLine,Encoding.UTF8);}catch{} bool quiet=false;foreach(string key in new[]{"--headless","--oc-test","--self-test","--probe-gpu","--validate-oc","--wire","--decode","--adapter-host","--set-pagefile","--set-computer-name","--system-menu","--probe-vmem","--restart-client","--render","--apply-client-update","--diskless-check"})if(Array.IndexOf(args,key)>=0)quiet=true;if(!quiet)LightMessageBox.Show(ex.Message,"轻松矿工",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
 }
 /// <summary>
 /// Runs the engine without a window and returns 0 on every normal exit. Restart and upgrade
 /// requests are handed to ClientRestart or ClientUpdate only after the using blocks unwind.
 /// </summary>
 static int Headless(string root,string[] args,bool resume) {
  // Locking gate serialises appends to headless.log across threads. The restarting flag means 0
  // for keep running, 1 for restart and 2 for upgrade. A failed legacy-core migration is only
  // logged. The default duration is int.MaxValue seconds for diskless and 3600 otherwise. An
  // unparsable --seconds yields 0, so the loop does not run and the method returns almost at once.
  // Each loop pass polls the engine and then sleeps 100 ms.
  var settings=new Settings(root);var catalog=new Catalog(settings);using(var engine=new Engine(settings,catalog,false))using (var network=new Network(settings,engine))using(var local=new LocalHttp(settings,engine)){object gate=new object();int restarting=0;string updateStage=null;Action<string,int>log=delegate(string m,int k){lock(gate)File.AppendAllText(Path.Combine(root,"headless.log"),DateTime.Now.ToString("o")+" "+m+Environment.NewLine,Encoding.UTF8);};engine.Log=delegate(string m,int k){log(m,k);network.SendLog(m,k);};network.Log=log;catalog.Log=delegate(string m){log(m,1);};engine.RestartApplication=delegate{Interlocked.Exchange(ref restarting,1);};engine.UpgradeApplication=delegate(string stage){updateStage=stage;Interlocked.Exchange(ref restarting,2);};try{catalog.MigrateLegacyCores(CancellationToken.None);}catch(Exception ex){log("旧核心迁移未完成："+ex.Message,3);}network.Start();local.Start();if(resume||settings.ResumeMigration)engine.Submit(new Dictionary<string,object>{{"cmd","start"}});int seconds;int.TryParse(Arg(args,"--seconds",DisklessClient.Enabled?"2147483647":"3600"),out seconds);DateTime until=DateTime.UtcNow.AddSeconds(seconds);while(DateTime.UtcNow<until&&!File.Exists(Path.Combine(root,"exit"))&&Interlocked.CompareExchange(ref restarting,0,0)==0){engine.Poll();Thread.Sleep(100);}if(restarting==2){ClientUpdate.Launch(updateStage,root,J.B(engine.Runtime(),"running",false),true,seconds);return 0;}if(restarting!=0){ClientRestart.Schedule(root,J.B(engine.Runtime(),"running",false),true,seconds,false);engine.Log("正在重启客户端",1);}return 0;}}
}

// 记录挖矿核心的连续运行时间、低算力累计时间和有限重启次数。停止挖矿时全部清零，核心连续运行 10 分钟后清零重启次数。
public sealed class RecoveryPolicy {
 /// <summary>
 /// DateTime.MinValue marks a timer that is not running.
 /// </summary>
 DateTime miningSince=DateTime.MinValue,lowSince=DateTime.MinValue,failedSince=DateTime.MinValue,lastAttempt=DateTime.MinValue;
 /// <summary>
 /// threshold starts at -1, so the first RebootSpeed read always counts as a change and clears the
 /// low-speed timer.
 /// </summary>
 string session="";double threshold=-1;int attempts;bool powerRequested;
 public int Attempts { get { return attempts; } }
 public void Reset() {miningSince=lowSince=failedSince=lastAttempt=DateTime.MinValue;session="";threshold=-1;attempts=0;powerRequested=false;}
 /// <summary>
 /// Returns "" for no action, "restart", "pause", or a reboot message. After a reboot message,
 /// powerRequested makes every later call return "" until wanted turns false and Reset runs.
 /// </summary>
 public string Evaluate(Dictionary<string,object> settings,Dictionary<string,object> runtime,bool wanted,bool busy,DateTime now) {
  if(!wanted){Reset();return "";}
  if(miningSince==DateTime.MinValue)miningSince=now;
  if(busy||powerRequested)return "";
  // The interval is measured from the first call with wanted true. With RebootInterval2 = 24, the
  // message appears on the first call 24 hours after that.
  double fixedHours=J.D(settings,"RebootInterval2",0);if(fixedHours>0&&(now-miningSince).TotalHours>=fixedHours){powerRequested=true;return "定时重启电脑：已连续运行 "+fixedHours+" 小时";}
  // A running core whose status cannot be read clears both failure and low-speed timers, so a read
  // gap counts as neither.
  if(J.B(runtime,"running",false)&&J.B(runtime,"status_unavailable",false)){lowSince=failedSince=DateTime.MinValue;return "";}
  // Before each restart it waits 5, 15, then 60 seconds, counted from the first failure or from
  // the last attempt. For a failure at t=0, restarts happen at t≥5, t≥20 and t≥80. From t≥140
  // every call returns "pause".
  if(!J.B(runtime,"running",false)||!J.B(runtime,"ready",false)) {lowSince=DateTime.MinValue;if(failedSince==DateTime.MinValue)failedSince=now;int wait=attempts==0?5:attempts==1?15:60;var since=lastAttempt==DateTime.MinValue?failedSince:lastAttempt;if((now-since).TotalSeconds<wait)return "";if(attempts>=3)return "pause";lastAttempt=now;attempts++;return "restart";}
  failedSince=DateTime.MinValue;string id=J.S(runtime,"started_at","");if(session!=id){session=id;lowSince=DateTime.MinValue;}
  // The attempt count clears only when started_at parses as a time at least 10 minutes old.
  DateTime start;if(DateTime.TryParse(session,out start)&&(now-start.ToUniversalTime()).TotalMinutes>=10){attempts=0;lastAttempt=DateTime.MinValue;}
  double point=J.D(settings,"RebootSpeed",0);if(point!=threshold){threshold=point;lowSince=DateTime.MinValue;}
  // A sample counts only when sample_at lies between 1 second ahead of now and 15 seconds behind
  // it.
  bool samplePresent=J.Get(runtime,"speed")!=null,current=false;DateTime sampled;if(samplePresent&&DateTime.TryParse(J.S(runtime,"sample_at",""),out sampled))current=(now-sampled.ToUniversalTime()).TotalSeconds>=-1&&(now-sampled.ToUniversalTime()).TotalSeconds<=15;
  if(point<=0||!current||J.D(runtime,"speed",0)>=point){lowSince=DateTime.MinValue;return "";}
  // The reboot fires when speed stays below the threshold on 180 seconds of consecutive current
  // samples.
  if(lowSince==DateTime.MinValue)lowSince=now;if((now-lowSince).TotalSeconds<180)return "";
  powerRequested=true;return "低算力重启电脑：总算力低于 "+point+" 已持续 3 分钟";
 }
}

// 统一处理核心宿主状态文件的陈旧数据与宿主自然退出。状态短暂缺失时沿用最近一次状态并标记为暂不可用，缺失满 30 秒或状态陈旧时给出明确提示。
public sealed class RuntimeState {
 readonly object gate=new object();
 string current="";DateTime unavailableSince=DateTime.MinValue;Dictionary<string,object> last;
 public Dictionary<string,object> Read(string path,bool alive,int? exitCode,DateTime now) {
  lock(gate){
   // A new path drops the cached snapshot, so a new host never inherits the old host's status.
   if(current!=path){current=path;last=null;unavailableSince=DateTime.MinValue;}
   bool loaded=false;Dictionary<string,object> map=null;
   try{
    map=J.Read(J.ReadShared(path)) as Dictionary<string,object>;
    // A map without a running key is treated like unreadable data. Only the listed exception types
    // fall back to the cache; any other exception propagates to the caller.
    if(map==null||J.Get(map,"running")==null)throw new InvalidDataException("核心状态数据不完整");
    last=J.Clone(map);loaded=true;
   }catch(IOException){}catch(InvalidDataException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}
   // Callers receive a clone and can modify it without touching the cached copy.
   if(!loaded)map=last==null?new Dictionary<string,object>():J.Clone(last);
   // For a dead host, running is forced to false. An error is added only if none is present and
   // the host was running or ready, or it exited with a non-zero code. A null exit code counts as
   // 0.
   if(!alive){bool wasInUse=J.B(map,"running",false)||J.B(map,"ready",false);map["running"]=false;if(J.S(map,"error","")==""&&(wasInUse||exitCode.GetValueOrDefault()!=0))map["error"]="挖矿辅助进程已退出"+(exitCode.HasValue?"（代码 "+exitCode.Value+"）":"");unavailableSince=DateTime.MinValue;return map;}
   // If updated_at is missing or cannot be parsed, the data is never treated as stale.
   DateTime updated;bool stale=loaded&&DateTime.TryParse(J.S(map,"updated_at",""),out updated)&&(now-updated.ToUniversalTime()).TotalSeconds>30;
   // This reports running with status_unavailable, which RecoveryPolicy does not count as a
   // failure. Clearing sample_at stops the speed from being used as current. The warning appears
   // at once for stale data, and after 30 seconds for unreadable data.
   if(!loaded||stale){if(unavailableSince==DateTime.MinValue)unavailableSince=now;map["running"]=true;map["status_unavailable"]=true;map["sample_at"]="";if(stale||(now-unavailableSince).TotalSeconds>=30)map["status_warning"]="暂时无法读取核心状态，挖矿辅助进程仍在运行，正在重试读取";return map;}
   unavailableSince=DateTime.MinValue;return map;
  }
 }
}
}
