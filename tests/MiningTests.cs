/*
 * xUnit checks of mining: a headless client driven over its local HTTP API, restarts of a failing
 * core, the low-hashrate reboot rule, the adapter host, the restart command and core lookup in
 * Catalog. Each test that starts a client uses its own local_port and kills the process in
 * finally, so a failed assertion does not leave it running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Bravato.Client;
using Xunit;

public class MiningTests {
 /// <summary>
 /// Shared config fragment in single quotes, which T.Root turns into double quotes before writing
 /// bravato.config.
 /// </summary>
 const string Core="'core':'cpuhash','pool':'stratum+tcp://127.0.0.1:3333','wallet':'w1'";
 /// <summary>
 /// Any upload that completes counts as 202; an HTTP error status is read from the WebException's
 /// response.
 /// </summary>
 static int Post(int port,string path,string body){var web=new WebClient();try{web.UploadString("http://127.0.0.1:"+port+path,body);return 202;}catch(WebException ex){return (int)((HttpWebResponse)ex.Response).StatusCode;}}
 /// <summary>
 /// The client counts as mining once runtime.json reports running, ready, a positive speed and
 /// exactly two GPUs.
 /// </summary>
 static bool Mining(string root){var r=T.Json(root,"runtime.json");return J.B(r,"running",false)&&J.B(r,"ready",false)&&J.D(r,"speed",0)>0&&((object[])r["gpus"]).Length==2;}
 [Fact] public void HeadlessClientMinesThroughLocalApiUntilExitFile() {
  string root=T.Root("{"+Core+",'local_port':9281}");
  using(Process client=T.Start("--headless --offline --seconds 60 --data "+root)) {
   // A 404 for an unknown path shows the API is listening; a JSON array body must get 400 and a
   // start command 202.
   try{Assert.True(T.Until(()=>Post(9281,"/nothing","{}")==404,15));Assert.Equal(400,Post(9281,"/command","[1]"));Assert.Equal(202,Post(9281,"/command","{\"cmd\":\"start\"}"));
    Assert.True(T.Until(()=>J.B(J.Map(J.Read(new WebClient().DownloadString("http://127.0.0.1:9281/status"))),"running",false),10));
    Assert.True(T.Until(()=>Mining(root),30));Assert.Contains("开始挖矿",T.Read(root,"headless.log"));
    // An empty file named exit in the data folder is expected to end the client, which must then
    // mark runtime.json as not running.
    File.WriteAllText(root+"/exit","");Assert.True(client.WaitForExit(20000));Assert.True(T.Until(()=>!J.B(T.Json(root,"runtime.json"),"running",true),10));}
   finally{if(!client.HasExited)client.Kill();}
  }
 }
 [Fact] public void FailingCoreIsRestartedAfterFiveSeconds() {
  // Pool fail makes the core exit, and CORES becomes the stubs cores path; Poll drives the engine,
  // so the wait calls it each round until the first restart message appears.
  string root=T.Root("{'core':'cpuhash','pool':'fail','cores_directory':'CORES'}");List<string> log;
  using(Engine engine=T.Engine(root,out log)){engine.Submit(new Dictionary<string,object>{{"cmd","start"}});Assert.True(T.Until(()=>{engine.Poll();lock(log)return log.Contains("挖矿核心未在运行，正在重启（第 1 次）");},20));Assert.Contains("挖矿核心已退出",log);}
  // A status file with no fields is expected to read as status_unavailable.
  File.WriteAllText(root+"/s.json","{}");Assert.True(J.B(new RuntimeState().Read(root+"/s.json",true,null,DateTime.UtcNow),"status_unavailable",false));
 }
 [Fact] public void LowHashrateForThreeMinutesRequestsRebootThroughShutdown() {
  // RebootSpeed 100 against a sampled speed of 50 keeps the speed below the threshold at every
  // sample.
  var policy=new RecoveryPolicy();var settings=new Dictionary<string,object>{{"RebootSpeed",100}};DateTime t=DateTime.UtcNow;
  // at(s) evaluates a sample taken s seconds after start.
  Func<int,string> at=s=>policy.Evaluate(settings,new Dictionary<string,object>{{"running",true},{"ready",true},{"speed",50},{"started_at",t.ToString("o")},{"sample_at",t.AddSeconds(s).ToString("o")}},true,false,t.AddSeconds(s));
  // Nothing at 0 or 179 seconds, a reboot request at 180 and nothing again at 181, so this policy
  // instance does not repeat the request on each later sample.
  Assert.Equal("",at(0));Assert.Equal("",at(179));Assert.StartsWith("低算力重启电脑",at(180));Assert.Equal("",at(181));
  // The reason is the data folder path, which makes the expected shutdown.log line unique to this
  // run.
  string root=T.Root("{}");List<string> log;using(Engine engine=T.Engine(root,out log)){engine.Submit(new Dictionary<string,object>{{"cmd","reboot"},{"reason",root}});engine.Poll();}
  // shutdown must be called with /r /t 60 /c and the reason, a restart after 60 seconds carrying
  // the reason as its comment.
  Assert.True(T.Until(()=>T.Read(T.Stubs,"shutdown.log").Contains("/r /t 60 /c "+root),10));
 }
 [Fact] public void AdapterHostRunsCoreUntilJobFileIsDeleted() {
  string root=T.Root(),job=root+"/job.json";
  // The job names the miner, its arguments, the hash unit, where to write status and the test
  // process as parent.
  File.WriteAllText(job,J.Write(new Dictionary<string,object>{{"exe",T.Stubs+"/cores/cpuhash/miner"},{"args","-o p -u w.r -d 1"},{"unit","kH/s"},{"status",root+"/status.json"},{"parent",Process.GetCurrentProcess().Id}}));
  using(Process host=T.Start("--adapter-host "+job)) {
   // The status must be ready, with a speed for the second GPU and none for the first.
   Assert.True(T.Until(()=>{var s=T.Json(root,"status.json");return J.B(s,"ready",false)&&J.D(J.Map(((object[])s["gpus"])[1]),"s",0)>0&&J.Get(J.Map(((object[])s["gpus"])[0]),"s")==null;},20));
   // Deleting the job file must stop the host with exit code 0 and a final not-running status.
   File.Delete(job);Assert.True(host.WaitForExit(10000));Assert.Equal(0,host.ExitCode);Assert.False(J.B(T.Json(root,"status.json"),"running",true));
  }
 }
 [Fact] public void RestartCommandStartsClientAgainStillMining() {
  string root=T.Root("{"+Core+",'local_port':9282}");
  using(Process client=T.Start("--headless --offline --seconds 60 --data "+root)) {
   // Start is retried until the API answers 202, which also covers the wait for the client to come
   // up.
   try{Assert.True(T.Until(()=>Post(9282,"/command","{\"cmd\":\"start\"}")==202,15));Assert.True(T.Until(()=>Mining(root),30));
    // restart must end this process; a new one is expected to take over the same data folder.
    Assert.Equal(202,Post(9282,"/command","{\"cmd\":\"restart\"}"));Assert.True(client.WaitForExit(20000));
    // Splitting the log on that text gives 3 parts when it occurs twice, once per process, and the
    // new process must be mining too.
    Assert.True(T.Until(()=>T.Read(root,"headless.log").Split(new[]{"开始挖矿"},StringSplitOptions.None).Length==3&&Mining(root),40));}
   finally{if(!client.HasExited)client.Kill();File.WriteAllText(root+"/exit","");}
  }
 }
 [Fact] public void CatalogRefusesBadOrMissingCores() {
  string root=T.Root("{'cores_directory':'CORES'}");var catalog=new Catalog(new Settings(root));
  // A valid core resolves to the miner path inside the stubs cores folder.
  Assert.Equal(T.Stubs+"/cores/cpuhash/miner",J.S(catalog.Find("cpuhash"),"exe",""));
  Directory.CreateDirectory(T.Stubs+"/cores/broken");File.WriteAllText(T.Stubs+"/cores/broken/core.json","{exe:");
  // A name that climbs out of the cores folder, an unknown name and a core.json that does not
  // parse must each throw InvalidDataException.
  foreach(string bad in new[]{"../cpuhash","missing","broken"})Assert.Throws<InvalidDataException>(()=>catalog.Find(bad));
 }
}
