/*
 * xUnit checks of the client's base pieces: the --wire and --decode switches, Wire frame reading,
 * persisted Settings, migration from an old program folder, controller address parsing, symlink
 * refusal and the diskless setup dialog. Most tests get a fresh data folder from T.Root. They run
 * the program in this process through T.Main or as a separate mono process, then inspect the files
 * it leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bravato.Client;
using Xunit;

public class FoundationTests {
 [Fact] public void WireSwitchesRoundTripAndTruncatedFrameGoesToFatalLog() {
  // The message holds a nested array and non-ASCII text, so the round trip covers both.
  string root=T.Root(),msg=root+"/msg.json",bin=root+"/msg.bin",back=root+"/back.json";File.WriteAllText(msg,"{\"type\":\"hello\",\"n\":[1,2],\"s\":\"矿机\"}");
  Assert.Equal(0,T.Main(root,"--wire",msg,"--out",bin));Assert.Equal(0,T.Main(root,"--decode",bin,"--out",back));
  // The decoded file is compared with the input after it has passed through J.Read and J.Write,
  // not with the raw text.
  Assert.Equal(J.Write(J.Read(File.ReadAllText(msg))),T.Read(root,"back.json"));
  // Keeping only the first 9 bytes leaves an incomplete frame; decoding it must exit with 1 and
  // record the exception type in fatal.log.
  File.WriteAllBytes(bin,File.ReadAllBytes(bin).Take(9).ToArray());Assert.Equal(1,T.Main(root,"--decode",bin,"--out",back));
  Assert.Contains("InvalidDataException",T.Read(root,"fatal.log"));
 }
 [Fact] public void WireReadRefusesOversizedFramesAndEndsAtClosedStream() {
  // The stream holds one whole frame followed by the first 6 bytes of a copy, so the second read
  // starts a frame it cannot finish.
  var frame=Wire.Encode(new Dictionary<string,object>{{"cmd","stop"}});var stream=new MemoryStream(frame.Concat(frame.Take(6)).ToArray());
  // A partial frame must throw EndOfStreamException, while an empty stream must yield null rather
  // than an exception.
  Assert.Equal("stop",J.S(Wire.Read(stream),"cmd",""));Assert.Throws<EndOfStreamException>(()=>Wire.Read(stream));Assert.Null(Wire.Read(new MemoryStream()));
  // This five-byte input must be refused with InvalidDataException instead of being read as a
  // frame.
  Assert.Throws<InvalidDataException>(()=>Wire.Read(new MemoryStream(new byte[]{0,16,0,1,0})));
 }
 [Fact] public void SettingsUpdateRoundTripsAndKeepsOneClientId() {
  // A new Settings on an empty folder is expected to create a 32-character client_id.
  string root=T.Root();var first=new Settings(root);string id=J.S(first.Snapshot(),"client_id","");Assert.Equal(32,id.Length);
  // A second Settings on the same folder must see both the earlier id and the updated worker, so
  // both have reached disk.
  first.Update(d=>d["worker"]="rig-1");var again=new Settings(root).Snapshot();Assert.Equal(id,J.S(again,"client_id",""));Assert.Equal("rig-1",J.S(again,"worker",""));
 }
 [Fact] public void StartFromOldProgramFolderMigratesSettingsAndCores() {
  // The program folder gets its own copy of the executable and the cores under exts, the layout
  // the migration reads from.
  string program=T.Root(),root=T.Root();File.Copy(T.Exe,program+"/Bravato.exe");Process.Start("cp","-r "+T.Stubs+"/cores "+program+"/exts").WaitForExit();
  File.WriteAllText(program+"/bravato.config","{\"client_id\":\"old\",\"mining\":true,\"pool\":\"p1\",\"local_port\":9290}");
  // The wait has no timeout, so with --seconds 0 the process is expected to exit on its own.
  using(Process p=Process.Start(new ProcessStartInfo("mono",program+"/Bravato.exe --headless --offline --seconds 0 --data "+root){UseShellExecute=false}))p.WaitForExit();
  var s=T.Json(root,"bravato.config");Assert.Equal("old",J.S(s,"client_id",""));Assert.Equal("p1",J.S(s,"pool",""));Assert.True(J.B(s,"migrated",false));Assert.True(J.B(s,"resume_migration",false));
  // Cores are expected to be copied under the data folder's exts, with cores_directory pointing
  // there and the migrated core named in headless.log.
  Assert.Equal(root+"/exts",J.S(s,"cores_directory",""));Assert.True(File.Exists(root+"/exts/cpuhash/core.json"));Assert.Contains("已迁移旧核心：cpuhash",T.Read(root,"headless.log"));
 }
 [Fact] public void ParseControllerDefaultsPortAndRefusesBadInput() {
  // An empty address is expected to give an empty host and the default port 9169.
  string host;int port;ClientPortal.ParseController("",out host,out port);Assert.Equal("",host);Assert.Equal(9169,port);
  ClientPortal.ParseController("ctl.local:9200",out host,out port);Assert.Equal("ctl.local",host);Assert.Equal(9200,port);
  // 99999 lies beyond the 65535 TCP port range and the second address has no host; both must
  // throw.
  foreach(string bad in new[]{"1.2.3.4:99999",":9169"})Assert.Throws<InvalidDataException>(()=>ClientPortal.ParseController(bad,out host,out port));
 }
 [Fact] public void NoLinksRefusesSymlinkedFolders() {
  string root=T.Root();Directory.CreateDirectory(root+"/real");CoreStorage.NoLinks(root+"/real/core.json");
  // The same target reached through a symbolic link to its folder must be refused, though the
  // direct path passed.
  Process.Start("ln","-s "+root+"/real "+root+"/link").WaitForExit();Assert.Throws<InvalidDataException>(()=>CoreStorage.NoLinks(root+"/link/core.json"));
 }
 [Fact] public void DisklessSetupShowsRefusalOfBadController() {
  string file=Path.Combine(T.Root(),"diskless.json");bool? autorun=null;
  // A controller address with an out-of-range port is typed into the control named controller
  // before save is clicked.
  using(var dialog=new DisklessSetupDialog(file,on=>autorun=on)){dialog.Show();var controls=dialog.Controls.Cast<Control>();controls.First(c=>c.Name=="controller").Text="1.2.3.4:99999";((Button)controls.First(c=>c.Name=="save")).PerformClick();
   // The refusal must show as text on the dialog, with no file written and the autorun callback
   // never called.
   Assert.Contains(controls,c=>c.Text.StartsWith("设置未保存：群控地址无效"));Assert.False(File.Exists(file));Assert.Null(autorun);}
 }
}
