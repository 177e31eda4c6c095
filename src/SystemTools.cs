/*
 * System-side helpers for the client and its command-line modes. ClientRestart hands off to a new
 * process through restart.json and a token. Schedule writes the file and starts a waiter;
 * WaitAndLaunch waits for the old pid and starts the client with --resume-client. Consume deletes
 * the file once and reports whether mining was on. Wire frames the controller messages. Registry
 * changes for the page file, computer name and policy report through result JSON files. SelfTest
 * writes a pass or fail line per check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Bravato.Client {
public static class ClientPortal {
 /// <summary>"" gives host "" and port 9169; "h" or "h:p" otherwise.</summary>
 public static void ParseController(string text,out string host,out int port) {
  text=(text??"").Trim();host="";port=9169;if(text=="")return;int colon=text.LastIndexOf(':');host=colon<0?text:text.Substring(0,colon);
  // A non-numeric or out-of-range port, or a host name that is not valid, throws.
  if(colon>=0&&(!int.TryParse(text.Substring(colon+1),out port)||port<1||port>65535)||Uri.CheckHostName(host)==UriHostNameType.Unknown)throw new InvalidDataException("群控地址无效："+text);
 }
}

public static class CoreStorage {
 /// <summary>
 /// Walks from the full path up to the drive root and checks only parts that exist, so a file not
 /// yet created still has its folders checked.
 /// </summary>
 public static void NoLinks(string path){for(string p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("路径不能经过链接或挂载点："+p);}
}

public static class SystemActions {
 /// <summary>
 /// The value sits under the current user's Run key; turning it off when it is absent raises no
 /// error.
 /// </summary>
 public static void SetAutorun(bool on,string root){using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){if(on)key.SetValue(DisklessClient.AutorunName,J.Quote(Program.Executable)+DisklessClient.AutorunArguments(root));else key.DeleteValue(DisklessClient.AutorunName,false);}}
 /// <summary>
 /// Schedules a restart in 60 seconds with the reason as the shutdown comment.
 /// </summary>
 public static void Reboot(string reason){Process.Start(new ProcessStartInfo("shutdown.exe","/r /t 60 /c "+J.Quote(reason)){UseShellExecute=false}).Dispose();}
}

// A frame is a 4-byte big-endian length N, then N bytes of UTF-8 JSON.
public static class Wire {
 /// <summary>
 /// The length goes in network byte order: a 10-byte body is preceded by 00 00 00 0A.
 /// </summary>
 public static byte[] Encode(Dictionary<string,object> map){byte[] body=Encoding.UTF8.GetBytes(J.Write(map)),frame=new byte[body.Length+4];BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).CopyTo(frame,0);body.CopyTo(frame,4);return frame;}
 static int Length(byte[] head){return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head,0));}
 /// <summary>
 /// Decodes a whole datagram, whose header must equal the body length exactly.
 /// </summary>
 public static object Decode(byte[] frame){if(frame.Length<4||Length(frame)!=frame.Length-4)throw new InvalidDataException("消息帧长度不符");return J.Read(Encoding.UTF8.GetString(frame,4,frame.Length-4));}
 public static Dictionary<string,object> Read(Stream stream) {
  // A clean end of stream before a header returns null, the normal end of a session. Lengths above
  // 1 MiB or below zero throw.
  byte[] head=Fill(stream,4);if(head==null)return null;int n=Length(head);if(n<0||n>1<<20)throw new InvalidDataException("消息帧过大："+n);
  byte[] body=Fill(stream,n);if(body==null)throw new EndOfStreamException("消息帧不完整");return J.Map(J.Read(Encoding.UTF8.GetString(body)));
 }
 /// <summary>
 /// Read may return fewer bytes than asked, so it loops; a return of 0 means the stream ended, and
 /// null is returned.
 /// </summary>
 static byte[] Fill(Stream stream,int n){var b=new byte[n];for(int at=0,k;at<n;at+=k)if((k=stream.Read(b,at,n-at))<=0)return null;return b;}
}

public static class VirtualMemory {
 const string Key=@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
 public static Dictionary<string,object> Read() {
  var files=new List<object>();bool automatic=false;
  // Each PagingFiles entry reads "path initial max" in MB; missing sizes become 0.
  using(RegistryKey key=Registry.LocalMachine.OpenSubKey(Key))foreach(string line in (key==null?null:key.GetValue("PagingFiles") as string[])??new string[0]) {
   string[] p=line.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);if(p.Length==0)continue;
   // "?:\pagefile.sys" is the system-managed page file on every drive.
   automatic|=p[0].StartsWith("?");files.Add(new Dictionary<string,object>{{"path",p[0]},{"initial_mb",p.Length>1?int.Parse(p[1]):0},{"maximum_mb",p.Length>2?int.Parse(p[2]):0}});
  }
  return new Dictionary<string,object>{{"paging_files",files},{"automatic",automatic}};
 }
 public static int Apply(string root,string drive,int gb,string result) {
  // Accepts a drive such as "d:" and 1-256 GB.
  if(!Regex.IsMatch(drive??"",@"^[A-Za-z]:\z"))throw new ArgumentException("盘符无效："+drive);if(gb<1||gb>256)throw new ArgumentException("虚拟内存须为 1-256 GB："+gb);
  // Replaces every entry with one fixed-size file on that drive: 16 GB writes "D:\pagefile.sys
  // 16384 16384".
  drive=drive.ToUpperInvariant();using(RegistryKey key=Registry.LocalMachine.CreateSubKey(Key))key.SetValue("PagingFiles",new[]{drive+@"\pagefile.sys "+gb*1024+" "+gb*1024},RegistryValueKind.MultiString);
  J.Atomic(result==""?Path.Combine(root,"pagefile-result.json"):result,J.Write(new Dictionary<string,object>{{"drive",drive},{"size_gb",gb},{"reboot_required",true}}),true);return 0;
 }
}

public static class ComputerIdentity {
 public static int Apply(string name,string result) {
  // 1-15 letters, digits or hyphens, not all digits: "RIG-07" passes, "2024" fails.
  if(!Regex.IsMatch(name??"",@"^[A-Za-z0-9\-]{1,15}\z")||Regex.IsMatch(name,@"^[0-9]+\z"))throw new ArgumentException("计算机名须为 1-15 位字母、数字或 -，且不能全是数字："+name);
  using(RegistryKey key=Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName"))key.SetValue("ComputerName",name);
  // Sets the TCP/IP host name to the same value as the computer name; both take effect after a
  // reboot.
  using(RegistryKey key=Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))key.SetValue("NV Hostname",name);
  if(result!="")J.Atomic(result,J.Write(new Dictionary<string,object>{{"computer_name",name},{"reboot_required",true}}),true);return 0;
 }
}

public static class OriginalSystemMenu {
 public static int Apply(string root,string item,string result) {
  string path,name;
  switch(item){case "disable-update":case "enable-update":path=@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";name="NoAutoUpdate";break;case "disable-error-report":case "enable-error-report":path=@"SOFTWARE\Microsoft\Windows\Windows Error Reporting";name="Disabled";break;default:throw new ArgumentException("未知的系统菜单项："+item);}
  // disable- items write 1 and enable- items write 0.
  using(RegistryKey key=Registry.LocalMachine.CreateSubKey(path))key.SetValue(name,item.StartsWith("disable-")?1:0,RegistryValueKind.DWord);
  J.Atomic(result==""?Path.Combine(root,"system-menu-result.json"):result,J.Write(new Dictionary<string,object>{{"item",item},{"applied",true}}),true);return 0;
 }
}

public static class ClientRestart {
 static void Start(string args){Process.Start(new ProcessStartInfo(Program.Executable,args){UseShellExecute=false}).Dispose();}
 public static void Schedule(string root,bool running,bool headless,int seconds,bool updated) {
  // The relaunch arguments keep --offline if the current process had it, and add --headless with a
  // duration when asked.
  string token=Guid.NewGuid().ToString("N"),args="--data "+J.Quote(root)+(Array.IndexOf(Environment.GetCommandLineArgs(),"--offline")>=0?" --offline":"")+(headless?" --headless --seconds "+seconds:"")+(updated?" --updated-client":"");
  J.Atomic(Path.Combine(root,"restart.json"),J.Write(new Dictionary<string,object>{{"token",token},{"pid",Process.GetCurrentProcess().Id},{"running",running},{"args",args}}),true);
  // The waiter gets only the token and data folder; everything else is read back from
  // restart.json.
  Start("--restart-client "+token+" --data "+J.Quote(root));
 }
 public static int WaitAndLaunch(string token,string root) {
  var job=J.Map(J.Read(File.ReadAllText(Path.Combine(root,"restart.json"),Encoding.UTF8)));if(token==""||J.S(job,"token","")!=token)throw new InvalidDataException("重启令牌无效");
  // Waits up to 300 × 200 ms = 60 s for the old process. A pid that no longer exists is not waited
  // for.
  try{using(Process old=Process.GetProcessById(J.I(job,"pid",0)))for(int i=0;i<300&&!old.HasExited;i++)Thread.Sleep(200);}catch(ArgumentException){}
  // The appended token lets the new instance match restart.json through Consume.
  Start(J.S(job,"args","")+" --resume-client "+token);return 0;
 }
 public static bool Consume(string token,string root) {
  string file=Path.Combine(root,"restart.json");if(token==""||!File.Exists(file))return false;
  // A matching token deletes the file, so it is used only once. A mismatch leaves it in place.
  var job=J.Map(J.Read(File.ReadAllText(file,Encoding.UTF8)));if(J.S(job,"token","")!=token)return false;File.Delete(file);return J.B(job,"running",false);
 }
}

public static class ClientUpdate {
 /// <summary>
 /// Copies the staged files over the program folder, overwriting; subfolders are not copied.
 /// </summary>
 public static int Apply(string stage){DisklessClient.RequireStandardUpdate();foreach(string file in Directory.GetFiles(stage))File.Copy(file,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,Path.GetFileName(file)),true);return 0;}
 public static void Launch(string stage,string root,bool running,bool headless,int seconds) {
  DisklessClient.RequireStandardUpdate();
  // Waits for the copy process to finish, so the restart runs the new files.
  using(Process p=Process.Start(new ProcessStartInfo(Program.Executable,"--apply-client-update "+J.Quote(stage)){UseShellExecute=false}))p.WaitForExit();
  ClientRestart.Schedule(root,running,headless,seconds,true);
 }
}

public static class SelfTest {
 public static int Run(string path) {
  var lines=new List<string>();int failed=0;DateTime t=DateTime.UtcNow;string root="self-test-"+Guid.NewGuid().ToString("N");
  // A check that throws counts as failed.
  Action<string,Func<bool>> check=delegate(string name,Func<bool> test){bool ok;try{ok=test();}catch(Exception){ok=false;}if(!ok)failed++;lines.Add((ok?"通过 ":"失败 ")+name);};
  check("NormalizeMac 拒绝组播地址",()=>DisklessClient.NormalizeMac("01-00-5E-00-00-01")=="");
  check("SelectMac 优先全局地址",()=>DisklessClient.SelectMac(new[]{"02AABBCCDDEE","00AABBCCDDEE"},new string[0])=="00AABBCCDDEE");
  check("AnnounceStartup 0/1/30/70 秒",()=>!DisklessClient.AnnounceStartup(root,"c",t)&&DisklessClient.AnnounceStartup(root,"c",t.AddSeconds(1))&&!DisklessClient.AnnounceStartup(root,"c",t.AddSeconds(30))&&DisklessClient.AnnounceStartup(root,"c",t.AddSeconds(70)));
  check("Worker 取 IP 末段",()=>DisklessClient.Worker("bravato-","192.168.1.159","001122334455")=="bravato-159");
  check("RecoveryPolicy 先重启后暂停",()=>{var policy=new RecoveryPolicy();string seen="";foreach(int s in new[]{0,5,20,80,140})seen+=policy.Evaluate(new Dictionary<string,object>(),new Dictionary<string,object>{{"running",false}},true,false,t.AddSeconds(s))+";";return seen==";restart;restart;restart;pause;";});
  check("RuntimeMessages",()=>RuntimeMessages.Explain(null)=="挖矿核心已退出"&&RuntimeMessages.Explain("核心宿主已退出")=="挖矿辅助进程已退出");
  check("Wire 往返",()=>J.I(J.Map(Wire.Decode(Wire.Encode(new Dictionary<string,object>{{"n",7}}))),"n",0)==7);
  // The last line gives the passed and failed counts. Exit code 0 means every check passed.
  lines.Add((lines.Count-failed)+" passed, "+failed+" failed");J.Atomic(path,string.Join(Environment.NewLine,lines)+Environment.NewLine,true);return failed==0?0:1;
 }
}
}
