/*
 * xUnit checks of the windows and UI commands: the main form with and without a running core, its
 * settings page, the connection dialog, headless controller and worker options, page rendering to
 * PNG and the layout audit. Tests find controls by name, click buttons and check texts and
 * settings. Their waits pump Application.DoEvents so the form keeps processing messages while the
 * test thread polls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Bravato.Client;
using Microsoft.Win32;
using Xunit;

public class WindowTests {
 /// <summary>
 /// Searches all nested controls and takes the first match; no match throws.
 /// </summary>
 static Control Find(Control root,string name){return root.Controls.Find(name,true)[0];}
 static void Click(Control root,string name){((Button)Find(root,name)).PerformClick();}
 [Fact] public void OfflineWindowShowsCardsPreviewsStartAndSavesSettings() {
  var settings=new Settings(T.Root("{}"));
  // The grid is filled while messages are pumped, so the wait runs Application.DoEvents until both
  // cards appear.
  using(var form=new MainForm(settings,true,false,false)){form.Show();var grid=(GpuGrid)Find(form,"grid");Assert.True(T.Until(()=>grid.Rows.Count==2,10,Application.DoEvents));
   // In this form the toggle must not start mining: the button keeps its start text, the log
   // explains why and no adapter-job.json is written.
   Click(form,"toggle");Assert.Equal("开始挖矿",Find(form,"toggle").Text);Assert.Contains("预览模式不启动挖矿核心",Find(form,"logBox").Text);Assert.False(File.Exists(settings.Root+"/adapter-job.json"));
   // A non-numeric reboot speed must block the whole save.
   form.ReviewPage("settings");Find(form,"rebootSpeed").Text="abc";Click(form,"save");Assert.StartsWith("设置未保存",Find(form,"note").Text);Assert.Null(J.Get(settings.Snapshot(),"RebootSpeed"));
   Find(form,"rebootSpeed").Text="50.5";Find(form,"rebootInterval").Text="12";((CheckBox)Find(form,"autorun")).Checked=true;Click(form,"save");
   // The rebootInterval box is stored under RebootInterval2, and 50.5 shows that decimals are
   // kept.
   var s=settings.Snapshot();Assert.Equal(50.5,J.D(s,"RebootSpeed",0));Assert.Equal(12,J.D(s,"RebootInterval2",0));Assert.True(J.B(s,"autorun",false));
   // Autorun is expected as a Run value holding the quoted executable path.
   using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))Assert.Equal(J.Quote(Program.Executable),key.GetValue(DisklessClient.AutorunName));}
 }
 [Fact] public void ConnectionDialogSavesControllerAndWorkerAndRefusesBadWorker() {
  var settings=new Settings(T.Root("{}"));
  // The controller is valid but the worker has a space, so nothing may be saved.
  using(var dialog=new ClientConnectionDialog(settings)){dialog.Show();Find(dialog,"controller").Text="10.0.0.7:9300";Find(dialog,"worker").Text="bad worker";Click(dialog,"save");
   Assert.StartsWith("设置未保存：矿工名",Find(dialog,"result").Text);Assert.Null(J.Get(settings.Snapshot(),"DefaultSvrIp"));
   Find(dialog,"worker").Text="rig-3";Click(dialog,"save");var s=settings.Snapshot();Assert.Equal("10.0.0.7",J.S(s,"DefaultSvrIp",""));Assert.Equal(9300,J.I(s,"controller_port",0));Assert.Equal("rig-3",J.S(s,"worker",""));}
 }
 [Fact] public void RenderWritesEveryPage() {
  // Each page image must be larger than 1000 bytes.
  string root=T.Root();Assert.Equal(0,T.Run("--render "+root+"/out --data "+root));foreach(string page in new[]{"mining","settings","log"})Assert.True(new FileInfo(Path.Combine(root,"out",page+".png")).Length>1000);
 }
 [Fact] public void UiPageWritesAuditAndReportsUnknownPage() {
  string root=T.Root();
  // The window keeps running after it writes, so the process is killed once the audit or the error
  // appears.
  foreach(string page in new[]{"settings","nope"})using(Process p=T.Start("--ui-page "+page+" --ui-audit "+root+"/a.json --data "+root)){try{Assert.True(T.Until(()=>T.Read(root,page=="nope"?"fatal.log":"a.json")!="",30));}finally{if(!p.HasExited)p.Kill();}}
  // The settings page is expected to hold 11 audited controls and no problems.
  Assert.Equal("{\"controls\":11,\"problems\":[]}",T.Read(root,"a.json"));Assert.Contains("没有这个页面：nope",T.Read(root,"fatal.log"));
 }
 [Fact] public void HeadlessStartSavesControllerAndWorkerAndRefusesBadWorker() {
  // A --controller given as host:port is split into DefaultSvrIp and controller_port in the saved
  // config.
  string root=T.Root("{'local_port':9287}");Assert.Equal(0,T.Main(root,"--headless","--offline","--seconds","1","--controller","127.0.0.1:9200","--worker","rig-3"));
  var s=T.Json(root,"bravato.config");Assert.Equal("127.0.0.1",J.S(s,"DefaultSvrIp",""));Assert.Equal(9200,J.I(s,"controller_port",0));Assert.Equal("rig-3",J.S(s,"worker",""));
  // A worker name with a space must fail with exit 1.
  root=T.Root();Assert.Equal(1,T.Main(root,"--headless","--offline","--seconds","1","--worker","rig 3"));Assert.Contains("矿工名",T.Read(root,"fatal.log"));
 }
 [Fact] public void WindowMinesWithStandInCoreAndExplainsCoreFailure() {
  var settings=new Settings(T.Root("{'core':'cpuhash','pool':'p','wallet':'w','cores_directory':'CORES','local_port':9288}"));
  using(var form=new MainForm(settings,false,false,false)){form.Show();var grid=(GpuGrid)Find(form,"grid");
   // Mining counts as up once both rows show a positive s value.
   Click(form,"toggle");Assert.True(T.Until(()=>grid.Rows.Count==2&&grid.Rows.TrueForAll(r=>J.D(r,"s",0)>0),30,Application.DoEvents));Assert.Equal("正在挖矿",Find(form,"status").Text);
   Click(form,"toggle");Assert.Equal("未在挖矿",Find(form,"status").Text);
   // Setting pool to fail before the next start makes the core exit, and the status must say so.
   settings.Update(d=>d["pool"]="fail");Click(form,"toggle");Assert.True(T.Until(()=>Find(form,"status").Text=="挖矿核心已退出",20,Application.DoEvents));}
 }
 [Fact] public void ReviewPageRefusesUnknownPageAndAuditFindsProblems() {
  // An unknown page name must throw ArgumentException.
  string root=T.Root();using(var form=new MainForm(new Settings(root),true,false,false))Assert.Throws<ArgumentException>(()=>form.ReviewPage("nope"));
  // far spans 180 to 230 across and 90 to 110 down, past the 200 by 100 client area; tight is 30
  // by 15 for a long text; fine is large enough for its text.
  using(var form=new Form{ClientSize=new Size(200,100)}){form.Controls.Add(new Label{Name="far",Text="x",Bounds=new Rectangle(180,90,50,20)});form.Controls.Add(new Label{Name="tight",Text="一段放不下的很长的文字",Bounds=new Rectangle(0,0,30,15)});form.Controls.Add(new Label{Name="fine",Text="ok",Bounds=new Rectangle(0,40,100,30)});form.Show();
   // The report must list only far as outside and tight as clipped.
   VisualPreview.Audit(form,root+"/a.json");Assert.Equal("{\"controls\":3,\"problems\":[{\"control\":\"far\",\"problem\":\"outside\"},{\"control\":\"tight\",\"problem\":\"clipped\"}]}",T.Read(root,"a.json"));}
 }
}
