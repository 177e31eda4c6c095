/*
 * Derives a per-machine identity for diskless-booted clients from a physical adapter's MAC
 * address, then keeps each machine's data in its own local folder and seeds its settings from a
 * template shared across the image. Resolve reads the template, picks the MAC through HardwareMac,
 * and builds the data root from DataRoot and Identity. It returns a Boot whose Initialize runs
 * Seed. Later, RefreshWorker renames the worker when the name built from its IP changes.
 * ValidateTemplate, SaveTemplate and the setup dialog write that template, and AnnounceStartup
 * with TaskReceived share a lock-guarded table that limits startup announcements.
 */
namespace Bravato.Client {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Drawing;
  using System.IO;
  using System.Linq;
  using System.Management;
  using System.Net;
  using System.Net.NetworkInformation;
  using System.Net.Sockets;
  using System.Text;
  using System.Web.Script.Serialization;
  using System.Windows.Forms;
  using Microsoft.Win32;

  public static class DisklessClient {
    /// <summary>
    /// Enabled is a readonly true, so every switch below takes its diskless branch, and
    /// RequireStandardUpdate always throws with UpdateMessage.
    /// </summary>
    public static readonly bool Enabled=true;
    public const string UpdateMessage="无盘专用版请由管理员更新镜像或共享目录中的完整程序包，再重启客户端；普通客户端升级包不适用。";
    public static string Caption{get{return Enabled?"轻松矿工 - Windows 无盘专用版":"轻松矿工 - 为用户创造价值";}}
    public static string VersionLabel{get{return "v"+Program.Version+(Enabled?" 无盘专用":" 检查更新");}}
    public static string AutorunName{get{return Enabled?"DalnezoDisklessClient":"BravatoClientReplica";}}
    /// <summary>
    /// In diskless mode the autorun command carries no --data argument, so Resolve rebuilds the
    /// data root on each start from the template and the MAC.
    /// </summary>
    public static string AutorunArguments(string root) {return Enabled?"":" --data "+J.Quote(root);}
    public static void RequireStandardUpdate(){if(Enabled)throw new InvalidOperationException(UpdateMessage);}

    /// <summary>
    /// Guards both greetings and taskReceived; every read or write of either happens inside this
    /// lock.
    /// </summary>
    private static readonly object announceGate=new object();
    private static readonly Dictionary<string,Greeting> greetings=new Dictionary<string,Greeting>();
    /// <summary>
    /// Roots compare case-insensitively here, while the greetings keys use the default
    /// case-sensitive comparer.
    /// </summary>
    private static readonly HashSet<string> taskReceived=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private sealed class Greeting{public int Count;public DateTime Sent;}
    /// <summary>
    /// Once a root is marked, AnnounceStartup returns false for it with any controller.
    /// </summary>
    public static void TaskReceived(string root) {
      lock(announceGate)taskReceived.Add(root);
    }
    public static bool AnnounceStartup(string root,string controller){return AnnounceStartup(root,controller,DateTime.UtcNow);}
    /// <summary>
    /// For each root|controller key, the first call only records Count=1 and returns false. The
    /// second call returns true and stamps Sent. The third returns true only if at least 65 seconds
    /// have passed since then, and every later call returns false. So a key announces at most
    /// twice.
    /// </summary>
    public static bool AnnounceStartup(string root,string controller,DateTime now) {
      lock(announceGate){
        if(taskReceived.Contains(root))return false;
        string key=root+"|"+controller;
        Greeting greeting;
        if(!greetings.TryGetValue(key,out greeting)) {greetings[key]=new Greeting{Count=1};return false;}
        if(greeting.Count>=3||(greeting.Count==2&&(now-greeting.Sent).TotalSeconds<65))return false;
        greeting.Count++;greeting.Sent=now;return true;
      }
    }

    /// <summary>
    /// Strips colons and dashes and uppercases, e.g. "00:1a:2b:3c:4d:5e" becomes "001A2B3C4D5E". It
    /// returns "" for null, a length other than 12, non-hex input, all zeros, all F, or a multicast
    /// address whose first byte has its low bit set, such as "01005E000001".
    /// </summary>
    public static string NormalizeMac(string value){
      string raw=(value??"").Replace(":","").Replace("-","").ToUpperInvariant();
      bool valid=raw.Length==12&&raw.All(Uri.IsHexDigit);
      bool zero=true,broadcast=true;
      foreach(char c in raw){zero=zero&&c=='0';broadcast=broadcast&&c=='F';}
      return valid&&!zero&&!broadcast&&(Convert.ToByte(raw.Substring(0,2),16)&1)==0?raw:"";
    }

    /// <summary>
    /// The device id depends only on the normalized MAC, so a machine keeps it across reimaging.
    /// DataRoot accepts an id only if it is 32 hex characters.
    /// </summary>
    public static string Identity(string mac) {
      mac=NormalizeMac(mac);
      if(mac=="")throw new InvalidDataException("未找到有效网卡 MAC，无法生成无盘设备编号");
      return J.Digest("dalnezo-diskless-v1:"+mac);
    }

    // Physical ground truth beats spoofable adapter names. Prefer globally
    // administered, present, physical adapters in deterministic MAC order.
    public static string SelectMac(IEnumerable<string> present,IEnumerable<string> physical) {
      // Candidates are deduplicated and sorted ordinally, so the chosen MAC does not depend on the
      // order in which adapters are enumerated.
      string[] candidates=present.Select(NormalizeMac).Where(x=>x!="").Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
      HashSet<string> physicalSet=new HashSet<string>(physical.Select(NormalizeMac).Where(x=>x!=""),StringComparer.Ordinal);
      // Fallbacks run in this order: the first candidate WMI also lists as physical, then the
      // first with the locally-administered bit 0x02 clear (a "02…" MAC is skipped), then any
      // candidate, then "". A WMI MAC missing from the present list is never returned.
      return candidates.FirstOrDefault(physicalSet.Contains)
        ?? candidates.FirstOrDefault(x=>(Convert.ToByte(x.Substring(0,2),16)&2)==0)
        ?? candidates.FirstOrDefault()
        ?? "";
    }

    /// <summary>
    /// Keeps Ethernet and Wi-Fi adapter types, then drops any whose description or name contains a
    /// virtual, VPN or tunnel keyword, in any case. HardwareMac and Address share this filter, so
    /// the chosen MAC and the IP read for it come from the same adapters.
    /// </summary>
    private static NetworkInterface[] Adapters() {
      return NetworkInterface.GetAllNetworkInterfaces()
        .Where(n=>n.NetworkInterfaceType==NetworkInterfaceType.Ethernet||n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211||n.NetworkInterfaceType==NetworkInterfaceType.GigabitEthernet||n.NetworkInterfaceType==NetworkInterfaceType.FastEthernetFx||n.NetworkInterfaceType==NetworkInterfaceType.FastEthernetT)
        .Where(n=>!new[]{"virtual","hyper-v","vmware","virtualbox","tap-","vpn","tunnel"}.Any(word=>(n.Description+" "+n.Name).IndexOf(word,StringComparison.OrdinalIgnoreCase)>=0))
        .ToArray();
    }

    private static string HardwareMac() {
      List<string> firmware=new List<string>();
      try {
        using(ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True")) {
          s.Options.Timeout=TimeSpan.FromSeconds(5);
          // Each ManagementObject is disposed after its MACAddress is read. A null value becomes
          // "", which SelectMac then discards.
          using(ManagementObjectCollection items=s.Get())foreach(ManagementObject item in items) using(item)firmware.Add(Convert.ToString(item["MACAddress"]));
        }
      // WMI report is a cross-check, not a second candidate. A stopped agent
      // is unavailable rather than proof of a MAC mismatch.
      } catch(ManagementException){} catch(System.Runtime.InteropServices.COMException){} catch(UnauthorizedAccessException){}
      string selected=SelectMac(Adapters().Select(n=>n.GetPhysicalAddress().ToString()),firmware);
      // The constructor path stops here when no filtered adapter has a usable MAC.
      if(selected=="")throw new IOException("未检测到可用的物理网卡。请确认网卡驱动已就绪，再启动无盘客户端。");
      return selected;
    }

    /// <summary>
    /// The mac must already be normalized, because it is compared to normalized adapter MACs as raw
    /// strings. This returns the first IPv4 address that is not loopback, not 169.254.x.x
    /// link-local and not 0.x, or "" if there is none.
    /// </summary>
    private static string Address(string mac) {
      foreach(NetworkInterface adapter in Adapters().Where(n=>NormalizeMac(n.GetPhysicalAddress().ToString())==mac)) {
        foreach(UnicastIPAddressInformation item in adapter.GetIPProperties().UnicastAddresses) {
          IPAddress address=item.Address; byte[] b=address.GetAddressBytes();
          if(address.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(address)&&!(b[0]==169&&b[1]==254)&&b[0]!=0)return address.ToString();
        }
      }
      return "";
    }

    public static string Worker(string prefix,string address,string mac) {
      IPAddress parsed; string last=IPAddress.TryParse(address,out parsed)&&parsed.AddressFamily==AddressFamily.InterNetwork?parsed.GetAddressBytes()[3].ToString():NormalizeMac(mac).Substring(6).ToLowerInvariant();
      string name=prefix+last;
      Settings.ValidateWorkerName(name);
      if(name.Contains('.'))throw new InvalidDataException("无盘矿工名前缀不能包含点");
      return name;
    }

    /// <summary>
    /// The id is checked first because it becomes a folder name. The directory must expand to a
    /// drive-letter path such as C:\…, so relative and UNC paths fail, and a mapped network drive
    /// is rejected after that.
    /// </summary>
    public static string DataRoot(string directory,string id) {
      if(id.Length!=32||!id.All(Uri.IsHexDigit))throw new InvalidDataException("无盘设备编号无效");
      string expanded=Environment.ExpandEnvironmentVariables(directory??"");
      if(!Path.IsPathRooted(expanded)||expanded.StartsWith(@"\\")||expanded.Length<3||expanded[1]!=':'||expanded[2]!='\\')throw new InvalidDataException("无盘数据目录须为本机绝对路径，不能使用共享目录");
      string full=Path.GetFullPath(expanded);
      if(new DriveInfo(Path.GetPathRoot(full)).DriveType==DriveType.Network)throw new InvalidDataException("无盘数据目录不能使用映射网络盘，请使用每台机器的本地写缓存盘");
      CoreStorage.NoLinks(full);
      // The id is appended unless it is already the last segment (case-insensitive), so a root
      // that is already resolved passes through unchanged.
      if(!Path.GetFileName(full.TrimEnd('\\')).Equals(id,StringComparison.OrdinalIgnoreCase))return Path.Combine(full,id);
      return full;
    }

    public static string TemplateFile{get{return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"diskless.json");}}
    /// <summary>
    /// A missing file yields an empty map, so every default applies. Otherwise the file must be at
    /// most 16384 bytes and a JSON object with only the three known keys.
    /// </summary>
    public static Dictionary<string,object> ReadTemplate(string file) {
      if(!File.Exists(file))return new Dictionary<string,object>();
      if(new FileInfo(file).Length>16384)throw new InvalidDataException("diskless.json 文件过大");
      var value=J.Read(File.ReadAllText(file,Encoding.UTF8)) as Dictionary<string,object>;
      if(value==null)throw new InvalidDataException("diskless.json 须为 JSON 对象");
      foreach(string key in value.Keys) if(!new[]{"controller","data_directory","worker_prefix"}.Contains(key))throw new InvalidDataException("diskless.json 不支持配置项："+key);
      return value;
    }
    public static Dictionary<string,object> ValidateTemplate(string controller,string directory,string prefix) {
      string host;int port;ClientPortal.ParseController(controller,out host,out port);
      // These calls exist only for their exceptions. A 32-hex dummy id and a sample address and
      // MAC run the directory and prefix rules without a real device.
      DataRoot(directory,new string('a',32));Worker(prefix,"192.168.1.159","001122334455");
      // The port is written only when it differs from 9169, and an empty host stays empty so the
      // client auto-detects the controller.
      return new Dictionary<string,object>{{"controller",host==""?"":host+(port==9169?"":":"+port)},{"data_directory",directory.Trim()},{"worker_prefix",prefix}};
    }
    /// <summary>
    /// Revalidates whatever map it is given, so only the three normalized keys reach the file.
    /// </summary>
    public static void SaveTemplate(string file,Dictionary<string,object> value) {
      var safe=ValidateTemplate(J.S(value,"controller",""),J.S(value,"data_directory",""),J.S(value,"worker_prefix","bravato-"));
      J.Atomic(file,J.Write(safe),true);
    }

    /// <summary>
    /// Identity and Worker run before anything touches disk, so an invalid MAC or prefix leaves the
    /// root unchanged.
    /// </summary>
    public static void Seed(string root,string mac,string address,Dictionary<string,object> template) {
      string host;int port;ClientPortal.ParseController(J.S(template,"controller",""),out host,out port);
      string id=Identity(mac),prefix=J.S(template,"worker_prefix","bravato-"),worker=Worker(prefix,address,mac),path=Path.Combine(root,"bravato.config");
      Directory.CreateDirectory(root);
      string probe=Path.Combine(root,".write-"+Guid.NewGuid().ToString("N"));
      // A probe file with a random name fails fast on a read-only root, and finally removes it
      // even when the write throws.
      try { File.WriteAllText(probe,""); } finally { if(File.Exists(probe))File.Delete(probe); }
      // An existing config must carry this machine's id and MAC, which stops two machines from
      // sharing one data folder.
      if(File.Exists(path)){var old=J.Map(J.Read(File.ReadAllText(path,Encoding.UTF8)));if(J.S(old,"client_id","")!=id||J.S(old,"diskless_mac","")!=NormalizeMac(mac))throw new InvalidDataException("无盘数据目录属于另一台设备，请使用该设备独立的数据目录");}
      Settings settings=new Settings(root);
      settings.Update(delegate(Dictionary<string,object>d){
        // first is true until diskless_client has been set, so the one-time defaults below apply
        // once per root.
        bool first=!J.B(d,"diskless_client",false);
        string route=host+":"+port;
        // Controller settings are reset on first run or when host:port changes. An empty host
        // gives route ":9169"-style strings and turns on auto-detect.
        if(first||J.S(d,"diskless_route","")!=route) { d["DefaultSvrIp"]=host;d["controller_port"]=port;d["auto_detect_server"]=host=="";d["qk_user"]="";d["portal_enabled"]=false; }
        // The worker is replaced only when it still equals the last generated name, so a name set
        // by hand survives reseeding.
        if(first||J.S(d,"worker","")==J.S(d,"diskless_generated_worker","")) { d["worker"]=worker;d["UseComputerName"]=false; }
        if(first){d["autostart"]=false;d["autorun"]=AutorunRegistered();}
        d["client_id"]=id;d["diskless_client"]=true;d["diskless_mac"]=NormalizeMac(mac);d["diskless_route"]=route;d["diskless_worker_prefix"]=prefix;d["diskless_generated_worker"]=worker;d["cores_directory"]=Path.Combine(root,"exts");
      });
    }

    /// <summary>
    /// True only when the HKCU Run value exactly matches the quoted executable path, ignoring case.
    /// A missing key or an access error returns false.
    /// </summary>
    public static bool AutorunRegistered() {
      try {
        using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
          return key!=null&&Convert.ToString(key.GetValue("DalnezoDisklessClient")).Equals(J.Quote(Program.Executable),StringComparison.OrdinalIgnoreCase);
        }
      } catch(System.Security.SecurityException) {return false;} catch(UnauthorizedAccessException) {return false;}
    }

    public sealed class Boot {
      public string Root,Mac,Ip;
      public Dictionary<string,object> Template;
      /// <summary>
      /// Resolve only computes values, and Seed, which writes to disk, runs when this is called.
      /// </summary>
      public void Initialize(){DisklessClient.Seed(Root,Mac,Ip,Template);}
    }
    public static Boot Resolve(string[] args) {
      Dictionary<string,object> template=ReadTemplate(TemplateFile);
      // The data folder comes from --data, then the template, then
      // ProgramData\DalnezoDiskless\devices, with the device id appended.
      string mac=HardwareMac(),root=DataRoot(Program.Arg(args,"--data",J.S(template,"data_directory",Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalnezoDiskless","devices"))),Identity(mac));
      // Ip may be "" if DHCP has not finished, in which case Worker falls back to the MAC suffix.
      return new Boot{Root=root,Mac=mac,Ip=Address(mac),Template=template};
    }

    public static void RefreshWorker(Settings settings,bool running) {
      // Renaming only while the miner is stopped keeps a running worker's reported name unchanged.
      if(!Enabled||running)return;
      var old=settings.Snapshot();
      if(!J.B(old,"diskless_client",false)||J.S(old,"worker","")!=J.S(old,"diskless_generated_worker",""))return;
      string ip=Address(J.S(old,"diskless_mac",""));if(ip=="")return;
      string name=Worker(J.S(old,"diskless_worker_prefix","bravato-"),ip,J.S(old,"diskless_mac",""));
      if(name==J.S(old,"worker",""))return;
      // The check inside Update compares with the snapshot value, so a rename made between
      // Snapshot and Update is not overwritten.
      settings.Update(next=>{ if(J.S(next,"worker","")==J.S(old,"worker","")) { next["worker"]=name;next["diskless_generated_worker"]=name; } });
    }
  }

  public sealed class DisklessSetupDialog : Bravato.Ui.LightForm {
    private readonly string templateFile;
    private readonly Action<bool> setAutorun;
    private readonly TextBox controller=new Bravato.Ui.LightTextBox(),directory=new Bravato.Ui.LightTextBox(),prefix=new Bravato.Ui.LightTextBox();
    private readonly CheckBox autorun=new CheckBox();
    private readonly Label result=new Label();
    /// <summary>
    /// The parameterless constructor binds the shared template path and the system autorun setter,
    /// while the other constructor takes both explicitly.
    /// </summary>
    public DisklessSetupDialog():this(DisklessClient.TemplateFile,delegate(bool value){SystemActions.SetAutorun(value,"");}){}
    public DisklessSetupDialog(string file,Action<bool> startup) {
      templateFile=file;setAutorun=startup;
      this.OriginalChrome=true;
      Text="无盘部署设置";AutoScaleMode=AutoScaleMode.None;Font=new Font("微软雅黑", 12, FontStyle.Regular, GraphicsUnit.Pixel);ClientSize=new Size(550,410);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
      this.Controls.Add(new Label {Text="在制作镜像时设置一次，再保存镜像。其余矿机自动生成各自的设备编号。",Bounds=new Rectangle(20,22,510,40)});
      Field("群控 IP",controller,66);controller.Name="controller";
      this.Controls.Add(new Label {Text="通常留空，自动寻找同网段群控。跨网段时填写固定 IP。",ForeColor=Color.DimGray,Bounds=new Rectangle(122,98,405,25)});
      Field("缓存目录",directory,133);directory.Name="directory";directory.Width=314;
      Bravato.Ui.LightButton locate=new Bravato.Ui.LightButton {Text="选择",Bounds=new Rectangle(447,132,75,28)};
      locate.Click+=delegate{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="选择终端独立可写的缓存目录，不能选共享目录"}){if(dialog.ShowDialog(this)==DialogResult.OK)directory.Text=dialog.SelectedPath;}};
      this.Controls.Add(locate);
      this.Controls.Add(new Label {Text="默认即可；也可选择终端独立的写缓存盘。",ForeColor=Color.DimGray,Bounds=new Rectangle(122,165,405,25)});
      Field("矿工名前缀",prefix,200);prefix.Name="prefix";
      this.Controls.Add(new Label {Text="默认 bravato-，例如 bravato-159；末段取自本机 IP。",ForeColor=Color.DimGray,Bounds=new Rectangle(122,232,405,25)});
      autorun.Text="登录 Windows 后自动运行客户端";autorun.Name="autorun";autorun.SetBounds(122,266,400,25);autorun.Checked=true;
      this.Controls.Add(autorun);
      result.SetBounds(20,299,510,55);result.ForeColor=Color.DimGray;result.Text="需要 Windows 自动登录，或在无盘平台配置终端登录任务。";this.Controls.Add(result);
      Bravato.Ui.LightButton help=new Bravato.Ui.LightButton {Text="查看教程",Bounds=new Rectangle(20,366,90,28)};help.Click+=delegate{Process.Start(new ProcessStartInfo("https://miner-help.example/diskless.html"){UseShellExecute=true});};this.Controls.Add(help);
      Bravato.Ui.LightButton save=new Bravato.Ui.LightButton {Text="保存设置",Name="save",Bounds=new Rectangle(324,366,94,28)};save.Click+=delegate{Save();};this.Controls.Add(save);AcceptButton=save;
      Bravato.Ui.LightButton closeButton=new Bravato.Ui.LightButton {Text="关闭",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(430,366,94,28)};this.Controls.Add(closeButton);CancelButton=closeButton;
      var template=DisklessClient.ReadTemplate(file);
      // The fields show the saved template, falling back to the same defaults Resolve and Seed
      // use.
      controller.Text=J.S(template,"controller","");directory.Text=J.S(template,"data_directory","%ProgramData%\\DalnezoDiskless\\devices");prefix.Text=J.S(template,"worker_prefix","bravato-");
    }
    /// <summary>
    /// The label sits 3 pixels lower than the box so its text lines up with the box's text.
    /// </summary>
    private void Field(string text,TextBox box,int y){Controls.Add(new Label {Text=text,Bounds=new Rectangle(20,y+3,100,25)});box.SetBounds(122,y,400,26);Controls.Add(box);}
    /// <summary>
    /// saved becomes true only after the template is written, so the error text tells a failed save
    /// apart from a save followed by a failed autorun.
    /// </summary>
    private void Save(){bool saved=false;try {
      var value=DisklessClient.ValidateTemplate(controller.Text.Trim(),directory.Text.Trim(),prefix.Text.Trim());
      DisklessClient.SaveTemplate(templateFile,value);saved=true;
      setAutorun(autorun.Checked);
      result.ForeColor=Color.ForestGreen;result.Text="已保存，下次启动客户端生效。请在无盘平台保存镜像。\r\n随后到群控开启自动下发任务，并用“一键切换”设置挖矿。";
    } catch(Exception ex) {result.ForeColor=Color.Firebrick;result.Text=(saved?"配置已保存，开机启动未设置：":"设置未保存：")+ex.Message;}}
  }
}
