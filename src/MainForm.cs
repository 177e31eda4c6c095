/*
 * Builds the client's window around one Engine. A one-second timer calls Engine.Poll on the UI
 * thread and paints the returned snapshot into the GPU grid, total speed and status line. The
 * toggle button and the two settings screens write through Settings or submit engine commands.
 * Network and LocalHttp are created only outside visual mode and feed the same command queue.
 * VisualPreview and RenderAll inspect the built window and save images of each tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Client {
public sealed class OriginalForm : LightForm {
 public OriginalForm(string name) {
  // Only the name frmStartLoading is accepted. It shows a borderless splash with the caption and a
  // starting message.
  if(name!="frmStartLoading")throw new ArgumentException("未知窗体："+name);
  Name=name;OriginalChrome=true;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;ShowInTaskbar=false;ClientSize=new Size(360,120);
  Controls.Add(new Label{Text=DisklessClient.Caption+"\r\n\r\n正在启动…",TextAlign=ContentAlignment.MiddleCenter,Dock=DockStyle.Fill,Font=new Font("微软雅黑",14,FontStyle.Regular,GraphicsUnit.Pixel)});
 }
}

public sealed class MainForm : LightForm {
 readonly Settings settings;readonly Engine engine;readonly Network network;readonly LocalHttp local;
 readonly TabControl tabs=new TabControl{Dock=DockStyle.Fill};readonly GpuGrid grid=new GpuGrid{Name="grid",Bounds=new Rectangle(10,10,600,180)};
 readonly Label total=new Label{Name="total",Bounds=new Rectangle(10,200,300,24)},status=new Label{Name="status",Bounds=new Rectangle(10,228,600,24)},version=new Label{Name="version",Text=DisklessClient.VersionLabel,ForeColor=Color.RoyalBlue,Cursor=Cursors.Hand,Bounds=new Rectangle(450,270,160,24),TextAlign=ContentAlignment.MiddleRight},note=new Label{Name="note",Bounds=new Rectangle(20,176,590,24)};
 readonly Button toggle=new LightButton{Name="toggle",Text="开始挖矿",Bounds=new Rectangle(10,266,110,30)};
 readonly CheckBox autorun=new CheckBox{Name="autorun",Text="开机自动运行客户端",Bounds=new Rectangle(20,16,300,24)},autostart=new CheckBox{Name="autostart",Text="启动后自动挖矿",Bounds=new Rectangle(20,46,300,24)};
 readonly TextBox rebootSpeed=new LightTextBox{Name="rebootSpeed",Bounds=new Rectangle(260,80,120,24)},rebootInterval=new LightTextBox{Name="rebootInterval",Bounds=new Rectangle(260,110,120,24)},log=new TextBox{Name="logBox",Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White};
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=1000};
 public MainForm(Settings settings,bool visualMode,bool resume,bool updatedNotice) {
  this.settings=settings;OriginalChrome=true;Text=DisklessClient.Caption;Font=new Font("微软雅黑",12,FontStyle.Regular,GraphicsUnit.Pixel);ClientSize=new Size(640,360);StartPosition=FormStartPosition.CenterScreen;
  TabPage mining=Page("mining","挖矿"),options=Page("settings","设置");Page("log","日志").Controls.Add(log);Controls.Add(tabs);
  mining.Controls.AddRange(new Control[]{grid,total,status,toggle,version});
  options.Controls.AddRange(new Control[]{autorun,autostart,new Label{Text="低算力重启阈值（低于即重启电脑）",Bounds=new Rectangle(20,82,240,24)},rebootSpeed,new Label{Text="定时重启电脑（小时，0 为关闭）",Bounds=new Rectangle(20,112,240,24)},rebootInterval,note});
  var connection=new LightButton{Name="connection",Text="群控与矿工名…",Bounds=new Rectangle(20,142,130,28)};var save=new LightButton{Name="save",Text="保存设置",Bounds=new Rectangle(160,142,100,28)};options.Controls.AddRange(new Control[]{connection,save});
  // Reboot settings load with the invariant culture, so the boxes show 0 when unset and Save can
  // parse them back.
  var s=settings.Snapshot();autorun.Checked=J.B(s,"autorun",false);autostart.Checked=J.B(s,"autostart",false);rebootSpeed.Text=J.D(s,"RebootSpeed",0).ToString(CultureInfo.InvariantCulture);rebootInterval.Text=J.D(s,"RebootInterval2",0).ToString(CultureInfo.InvariantCulture);
  var catalog=new Catalog(settings);engine=new Engine(settings,catalog,visualMode);
  // Engine messages go to the log tab and, once Network exists, are queued for the controller as
  // well.
  engine.Log=delegate(string m,int level){AddLog(m);if(network!=null)network.SendLog(m,level);};catalog.Log=m=>AddLog(m);
  // The new instance is told whether mining was wanted, so it can resume mining after the restart.
  engine.RestartApplication=delegate{ClientRestart.Schedule(settings.Root,J.B(engine.Runtime(),"wanted",false),false,0,false);Close();};
  engine.UpgradeApplication=delegate(string stage){ClientUpdate.Launch(stage,settings.Root,J.B(engine.Runtime(),"wanted",false),false,0);Close();};
  // Sends stop when mining is wanted and start otherwise, then ticks at once so the command runs
  // without waiting for the timer.
  toggle.Click+=delegate{engine.Submit(new Dictionary<string,object>{{"cmd",J.B(engine.Runtime(),"wanted",false)?"stop":"start"}});Tick();};
  version.Click+=delegate{LightMessageBox.Show(DisklessClient.UpdateMessage,Text,MessageBoxButtons.OK,MessageBoxIcon.Information);};
  connection.Click+=delegate{using(var dialog=new ClientConnectionDialog(settings))dialog.ShowDialog(this);};save.Click+=delegate{Save();};
  if(!visualMode){network=new Network(settings,engine){Log=(m,level)=>AddLog(m)};local=new LocalHttp(settings,engine);
   // On first show: start the controller link and the local HTTP endpoint, copy legacy cores on a
   // background thread, and queue a start when resuming or when autostart is set.
   Shown+=delegate{network.Start();local.Start();new Thread(()=>{try{catalog.MigrateLegacyCores(CancellationToken.None);}catch(Exception ex){AddLog("旧核心迁移未完成："+ex.Message);}}){IsBackground=true}.Start();if(resume||J.B(s,"autostart",false))engine.Submit(new Dictionary<string,object>{{"cmd","start"}});};}
  // Removes the migrated flag once the update notice has been shown.
  if(updatedNotice)Shown+=delegate{settings.Update(d=>d.Remove("migrated"));LightMessageBox.Show("已更新到 v"+Program.Version,Text,MessageBoxButtons.OK,MessageBoxIcon.Information);};
  timer.Tick+=delegate{Tick();};Shown+=delegate{Tick();timer.Start();};
  // Engine is disposed last; its Halt stops the helper process.
  FormClosed+=delegate{timer.Dispose();if(network!=null)network.Dispose();if(local!=null)local.Dispose();engine.Dispose();};
 }
 TabPage Page(string name,string text){var page=new TabPage(text){Name=name,BackColor=Color.White};tabs.TabPages.Add(page);return page;}
 /// <summary>
 /// Log lines from other threads are marshalled to the UI thread before being appended.
 /// </summary>
 void AddLog(string m){if(InvokeRequired){BeginInvoke((Action<string>)AddLog,m);return;}log.AppendText(DateTime.Now.ToString("HH:mm:ss ")+m+Environment.NewLine);}
 void Tick() {
  engine.Poll();var r=engine.Runtime();string error=J.S(r,"error","");
  // After the JSON round trip in Runtime, gpus is an object[] of maps, so the cast fails to null
  // and gives an empty grid when it is missing.
  grid.Unit=J.S(r,"unit","H/s");grid.Rows=((J.Get(r,"gpus") as object[])??new object[0]).OfType<Dictionary<string,object>>().ToList();grid.Invalidate();
  total.Text="总算力："+J.D(r,"speed",0).ToString("0.00")+" "+grid.Unit;toggle.Text=J.B(r,"wanted",false)?"停止挖矿":"开始挖矿";
  // Status priority: error in red, then status_warning, then mining if ready, starting if running,
  // otherwise idle.
  status.ForeColor=error!=""?Color.Firebrick:Color.Black;status.Text=error!=""?RuntimeMessages.Explain(error):J.S(r,"status_warning","")!=""?J.S(r,"status_warning",""):J.B(r,"ready",false)?"正在挖矿":J.B(r,"running",false)?"正在启动挖矿核心…":"未在挖矿";
 }
 void Save() {
  double speed,hours;note.ForeColor=Color.Firebrick;
  // Both fields must parse with the invariant culture or nothing is saved: "1,5" is rejected.
  if(!double.TryParse(rebootSpeed.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out speed)||!double.TryParse(rebootInterval.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out hours)){note.Text="设置未保存：重启阈值和间隔须为数字";return;}
  // The autorun registry entry is written first, so if it throws, the other settings are not
  // stored.
  try{SystemActions.SetAutorun(autorun.Checked,settings.Root);settings.Update(d=>{d["autorun"]=autorun.Checked;d["autostart"]=autostart.Checked;d["RebootSpeed"]=speed;d["RebootInterval2"]=hours;});note.ForeColor=Color.ForestGreen;note.Text="设置已保存";}
  catch(Exception ex){note.Text="设置未保存："+ex.Message;}
 }
 // Mono drops exceptions thrown in BeginInvoke; from a timer they leave Application.Run as on Windows.
 public new void BeginInvoke(Action action){var once=new System.Windows.Forms.Timer{Interval=1};once.Tick+=delegate{once.Dispose();action();};once.Start();}
 /// <summary>
 /// Selects a tab by name, e.g. "log"; an unknown name throws.
 /// </summary>
 public void ReviewPage(string name){TabPage page=tabs.TabPages[name];if(page==null)throw new ArgumentException("没有这个页面："+name);tabs.SelectedTab=page;}
 public void RenderAll(string dir) {
  Directory.CreateDirectory(dir);
  // Copied from the screen once painted: Mono's DrawToBitmap leaves out the child controls.
  foreach(TabPage page in tabs.TabPages){tabs.SelectedTab=page;Tick();Refresh();Application.DoEvents();using(var image=new Bitmap(ClientSize.Width,ClientSize.Height))using(Graphics g=Graphics.FromImage(image)){g.CopyFromScreen(PointToScreen(Point.Empty),Point.Empty,ClientSize);image.Save(Path.Combine(dir,page.Name+".png"),ImageFormat.Png);}}
 }
}

public sealed class ClientConnectionDialog : LightForm {
 readonly Settings settings;readonly TextBox controller=new LightTextBox{Name="controller",Bounds=new Rectangle(100,20,280,26)},worker=new LightTextBox{Name="worker",Bounds=new Rectangle(100,56,280,26)};
 readonly Label result=new Label{Name="result",Bounds=new Rectangle(20,92,360,40)};
 public ClientConnectionDialog(Settings settings) {
  this.settings=settings;OriginalChrome=true;Text="群控与矿工名";Font=new Font("微软雅黑",12,FontStyle.Regular,GraphicsUnit.Pixel);ClientSize=new Size(400,180);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
  // The controller text shows ":port" only when a host is set and the port differs from 9169.
  var s=settings.Snapshot();int port=J.I(s,"controller_port",9169);controller.Text=J.S(s,"DefaultSvrIp","")+(J.S(s,"DefaultSvrIp","")==""||port==9169?"":":"+port);worker.Text=J.S(s,"worker",Environment.MachineName);
  // The worker name is trimmed before validation. Errors show in red in the result label, and
  // nothing is saved.
  var save=new LightButton{Name="save",Text="保存",Bounds=new Rectangle(180,138,94,28)};save.Click+=delegate{try{Save(settings,controller.Text,worker.Text.Trim());result.ForeColor=Color.ForestGreen;result.Text="已保存";}catch(Exception ex){result.ForeColor=Color.Firebrick;result.Text="设置未保存："+ex.Message;}};
  var close=new LightButton{Text="关闭",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(286,138,94,28)};
  Controls.AddRange(new Control[]{new Label{Text="群控 IP",Bounds=new Rectangle(20,23,80,24)},controller,new Label{Text="矿工名",Bounds=new Rectangle(20,59,80,24)},worker,result,save,close});AcceptButton=save;CancelButton=close;
 }
 // Both values are checked before either is saved; null leaves a value as it is.
 static void Save(Settings settings,string controller,string worker) {
  // Parses and validates first, so a bad worker name throws before the controller address is
  // stored.
  string host="";int port=0;if(controller!=null)ClientPortal.ParseController(controller,out host,out port);if(worker!=null)Settings.ValidateWorkerName(worker);
  // An empty host turns on auto_detect_server, so the network loop finds the controller by
  // broadcast.
  settings.Update(d=>{if(controller!=null){d["DefaultSvrIp"]=host;d["controller_port"]=port;d["auto_detect_server"]=host=="";}if(worker!=null)d["worker"]=worker;});
 }
 public static void Startup(Settings settings,string[] args,bool interactive,bool freshDefaults) {
  // Values from --controller and --worker are saved without showing the dialog.
  string controller=Program.Arg(args,"--controller",null),worker=Program.Arg(args,"--worker",null);if(controller!=null||worker!=null)Save(settings,controller,worker);
  // The dialog appears only when interactive and the settings are freshly created.
  if(interactive&&freshDefaults)using(var dialog=new ClientConnectionDialog(settings))dialog.ShowDialog();
 }
}

public static class VisualPreview {
 /// <summary>
 /// An empty file name skips the audit. Otherwise the count of visible controls and the list of
 /// problems are written as JSON.
 /// </summary>
 public static void Audit(Form form,string file){if(file=="")return;var problems=new List<object>();int count=0;Walk(form,problems,ref count);J.Atomic(file,J.Write(new Dictionary<string,object>{{"controls",count},{"problems",problems}}),true);}
 static void Walk(Control parent,List<object> problems,ref int count) {
  foreach(Control c in parent.Controls) {
   // A hidden control is skipped together with its children. Text is measured wrapped at the
   // control's width.
   if(!c.Visible)continue;count++;Size need=TextRenderer.MeasureText(c.Text,c.Font,new Size(c.Width,int.MaxValue),TextFormatFlags.WordBreak);
   // "outside" means the bounds leave the parent's client area. "clipped" means the measured text
   // is wider or taller than the control; text boxes and tab pages are exempt.
   string problem=!parent.ClientRectangle.Contains(c.Bounds)?"outside":c.Text!=""&&!(c is TextBoxBase)&&!(c is TabPage)&&(need.Width>c.Width||need.Height>c.Height)?"clipped":null;
   if(problem!=null)problems.Add(new Dictionary<string,object>{{"control",c.Name!=""?c.Name:c.Text},{"problem",problem}});Walk(c,problems,ref count);
  }
 }
}
}
