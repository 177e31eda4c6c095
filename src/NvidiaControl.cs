/*
 * Reads per-card telemetry by running nvidia-smi with a CSV query. It also sets power limits and
 * locked clocks per card. Probe turns each output row into a map with short keys. Apply checks
 * every value in a profile against the probed cards before it runs any nvidia-smi command, then
 * records the profile in oc-applied.json. HiveOcTests reads PLIMIT, CLOCK and MEM from a
 * HiveOS-style file, applies them and probes again to compare each card.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Bravato.Client;

namespace Bravato.Client {
public sealed class NvidiaControl {
 /// <summary>
 /// Order matches the query columns: index, name, temperature, fan, power draw, power limit and its
 /// min and max, graphics clock, memory clock.
 /// </summary>
 static readonly string[] Keys={"i","name","t","f","p","pl","pl_min","pl_max","core","mem"};
 readonly string root;
 public NvidiaControl(string root){this.root=root;}
 static string Smi(string args) {
  Process p;try{p=Process.Start(new ProcessStartInfo("nvidia-smi",args){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true});}catch(Win32Exception ex){throw new IOException("未找到 nvidia-smi，请安装 NVIDIA 显卡驱动："+ex.Message);}
  // A non-zero exit becomes an IOException carrying stderr and stdout.
  using(p){string output=p.StandardOutput.ReadToEnd(),error=p.StandardError.ReadToEnd();p.WaitForExit();if(p.ExitCode!=0)throw new IOException("nvidia-smi "+args+" 失败："+(error+output).Trim());return output;}
 }
 public static List<Dictionary<string,object>> Probe() {
  var gpus=new List<Dictionary<string,object>>();
  foreach(string line in Smi("--query-gpu=index,name,temperature.gpu,fan.speed,power.draw,power.limit,power.min_limit,power.max_limit,clocks.gr,clocks.mem --format=csv,noheader,nounits").Split('\n')) {
   // Rows with fewer than ten cells are skipped, including the empty piece after the final
   // newline.
   string[] cells=line.Split(',');if(cells.Length<Keys.Length)continue;var row=new Dictionary<string,object>();
   // Readings such as "[N/A]" are left out.
   for(int k=0;k<Keys.Length;k++){double value;string cell=cells[k].Trim();if(k==1)row["name"]=cell;else if(double.TryParse(cell,NumberStyles.Float,CultureInfo.InvariantCulture,out value))row[Keys[k]]=value;}
   gpus.Add(row);
  }
  return gpus;
 }
 /// <summary>A HiveOS-style list holds one value per card, the last repeating: "120 150" gives 120, 150, 150…</summary>
 internal static double Value(Dictionary<string,object> profile,string key,int gpu,int count) {
  string[] list=J.S(profile,key,"").Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);double value;
  // More values than cards is an error: "100 110 120" for two cards throws.
  if(list.Length>count)throw new InvalidDataException("GPU"+count+" 不存在，"+key+" 给出了 "+list.Length+" 个值");
  // A card past the end of the list takes the last value: with "120 150", GPU3 reads index
  // min(3,1)=1, giving 150.
  if(list.Length==0||!double.TryParse(list[Math.Min(gpu,list.Length-1)],NumberStyles.Float,CultureInfo.InvariantCulture,out value))throw new InvalidDataException("GPU"+gpu+" 的 "+key+" 无效："+J.S(profile,key,""));
  return value;
 }
 public int Apply(Dictionary<string,object> profile,bool readOnly) {
  // Only pl, core and mem are accepted; any other key throws before a probe.
  foreach(string key in profile.Keys)if(key!="pl"&&key!="core"&&key!="mem")throw new InvalidDataException("不支持的超频参数："+key);
  var gpus=Probe();if(gpus.Count==0)throw new InvalidDataException("未检测到 NVIDIA 显卡");var commands=new List<string>();
  for(int g=0;g<gpus.Count;g++)foreach(string key in profile.Keys) {
   double value=Value(profile,key,g,gpus.Count);string gpu="GPU"+J.I(gpus[g],"i",g);
   // The power limit must lie within the card's reported range. A missing bound reads as NaN, so
   // that comparison fails and the value is rejected.
   if(key=="pl"&&!(value>=J.D(gpus[g],"pl_min",double.NaN)&&value<=J.D(gpus[g],"pl_max",double.NaN)))throw new InvalidDataException(gpu+" 功耗限制 "+value+" W 超出范围 "+J.S(gpus[g],"pl_min","?")+"-"+J.S(gpus[g],"pl_max","?")+" W");
   // A clock of 0 means leave unchanged. Any other clock must be 100-5000 MHz.
   if(key!="pl"&&value!=0&&(value<100||value>5000))throw new InvalidDataException(gpu+" 的 "+key+" 频率 "+value+" MHz 超出范围 100-5000");
   // Produces e.g. "-i 0 -pl 120" or "-i 1 -lgc 1500"; clocks of 0 produce no command.
   if(key=="pl"||value!=0)commands.Add("-i "+J.I(gpus[g],"i",g)+(key=="pl"?" -pl ":key=="core"?" -lgc ":" -lmc ")+value.ToString(CultureInfo.InvariantCulture));
  }
  // With readOnly it only validates. Otherwise commands run in order; a failure stops the
  // remaining ones, and oc-applied.json is not written.
  if(!readOnly){foreach(string args in commands)Smi(args);J.Atomic(Path.Combine(root,"oc-applied.json"),J.Write(profile),true);}
  return gpus.Count;
 }
}
}

namespace Bravato.Overclock {
public static class HiveOcTests {
 public static int Run(string file,NvidiaControl control) {
  var profile=new Dictionary<string,object>();
  // Accepts KEY=value with optional quotes, e.g. CLOCK="1500 0". Empty values are skipped.
  foreach(string line in File.ReadAllLines(file)){Match m=Regex.Match(line,@"^\s*(PLIMIT|CLOCK|MEM)\s*=\s*""?([^""]*)""?\s*$");if(m.Success&&m.Groups[2].Value.Trim()!="")profile[m.Groups[1].Value=="PLIMIT"?"pl":m.Groups[1].Value=="CLOCK"?"core":"mem"]=m.Groups[2].Value.Trim();}
  (control??new NvidiaControl(Path.GetDirectoryName(Path.GetFullPath(file)))).Apply(profile,false);
  var gpus=NvidiaControl.Probe();int failed=0;
  for(int g=0;g<gpus.Count;g++) {
   // A card passes when each non-zero target is within 1 of the new reading; a missing reading is
   // NaN and fails.
   string problem="";foreach(string key in profile.Keys){double want=NvidiaControl.Value(profile,key,g,gpus.Count);if(want!=0&&!(Math.Abs(J.D(gpus[g],key,double.NaN)-want)<=1))problem+=key+" 应为 "+want+"，实为 "+J.S(gpus[g],key,"无读数")+"；";}
   if(problem!="")failed++;Console.WriteLine("GPU"+J.I(gpus[g],"i",g)+(problem==""?" 通过":" 失败："+problem));
  }
  // Returns 1 when any card failed, else 0.
  return failed==0?0:1;
 }
}
}
