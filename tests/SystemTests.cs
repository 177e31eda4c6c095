/*
 * xUnit checks of the system commands: pagefile and computer-name changes, the system menu items,
 * restarting the client with a token, the refused client update and the self-test. Results are
 * checked through the files named by --result or --out and through values read back from the local
 * machine registry. These tests therefore change settings on the machine that runs them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Bravato.Client;
using Microsoft.Win32;
using Xunit;

public class SystemTests {
 /// <summary>
 /// Reads one value under HKEY_LOCAL_MACHINE.
 /// </summary>
 static object Value(string key,string name){using(RegistryKey k=Registry.LocalMachine.OpenSubKey(key))return k.GetValue(name);}
 [Fact] public void PagefileIsWrittenAndProbedAndBadInputIsRefused() {
  // Drive d: with 16 GB is expected to need a reboot.
  string root=T.Root();Assert.Equal(0,T.Main(root,"--set-pagefile","d:","--size-gb","16","--result",root+"/r.json"));
  Assert.Equal(true,T.Json(root,"r.json")["reboot_required"]);Assert.Equal(0,T.Main(root,"--probe-vmem","--out",root+"/v.json"));
  // The probe reports the drive in upper case and 16 GB as 16 × 1024 = 16384 MB for both sizes.
  Assert.Equal(@"[{""path"":""D:\\pagefile.sys"",""initial_mb"":16384,""maximum_mb"":16384}]",J.Write(T.Json(root,"v.json")["paging_files"]));
  // A non-numeric size, 257 GB and a drive spec without a colon must each exit with 1.
  foreach(var bad in new[]{new[]{"C:","x"},new[]{"C:","257"},new[]{"CD","4"}})Assert.Equal(1,T.Main(root,"--set-pagefile",bad[0],"--size-gb",bad[1]));
 }
 [Fact] public void ComputerNameIsWrittenAndBadNamesAreRefused() {
  string root=T.Root();Assert.Equal(0,T.Main(root,"--set-computer-name","RIG-07","--result",root+"/r.json"));Assert.Equal("RIG-07",J.S(T.Json(root,"r.json"),"computer_name",""));
  // The new name must also be stored as NV Hostname under the Tcpip parameters.
  Assert.Equal("RIG-07",Value(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters","NV Hostname"));
  // An all-digit name and a 16-character name must both be refused.
  foreach(string bad in new[]{"1234","ABCDEFGHIJKLMNOP"})Assert.Equal(1,T.Main(root,"--set-computer-name",bad));
 }
 [Fact] public void SystemMenuItemsSetTheirValuesAndUnknownItemIsRefused() {
  string root=T.Root();Assert.Equal(0,T.Main(root,"--system-menu","disable-update","--result",root+"/r.json"));Assert.Equal(1,Value(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU","NoAutoUpdate"));
  Assert.Equal(0,T.Main(root,"--system-menu","enable-error-report"));Assert.Equal(0,Value(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting","Disabled"));
  // With no --result given, the item is recorded in system-menu-result.json in the data folder;
  // reboot-now is not an accepted item.
  Assert.Equal("enable-error-report",J.S(T.Json(root,"system-menu-result.json"),"item",""));Assert.Equal(1,T.Main(root,"--system-menu","reboot-now"));
 }
 [Fact] public void RestartClientWaitsThenStartsAgainAndRefusesWrongToken() {
  // The restart must wait on the id of this sleep process, which runs for 2 seconds.
  string root=T.Root("{'local_port':9291}");Process old=Process.Start("sleep","2");
  File.WriteAllText(root+"/restart.json",J.Write(new System.Collections.Generic.Dictionary<string,object>{{"token","t1"},{"pid",old.Id},{"running",false},{"args","--data "+root+" --offline --headless --seconds 1"}}));
  // Any token other than t1 must fail; the right one must wait for the sleep to end, so more than
  // 1.5 seconds pass.
  Assert.Equal(1,T.Run("--restart-client t2 --data "+root));var clock=Stopwatch.StartNew();Assert.Equal(0,T.Run("--restart-client t1 --data "+root));Assert.True(clock.Elapsed.TotalSeconds>1.5);
  // The restarted client is expected to remove restart.json.
  Assert.True(T.Until(()=>!File.Exists(root+"/restart.json"),20));
 }
 [Fact] public void ClientUpdateIsRefusedByThisEdition() {
  // Client updates must be refused with exit 1 and UpdateMessage in fatal.log.
  string root=T.Root();Assert.Equal(1,T.Main(root,"--apply-client-update",root));Assert.Contains(DisklessClient.UpdateMessage,T.Read(root,"fatal.log"));
 }
 [Fact] public void SelfTestPassesEveryCheck() {
  string root=T.Root();Assert.Equal(0,T.Main(root,"--self-test",root+"/out.txt"));string[] lines=File.ReadAllLines(root+"/out.txt");
  // Seven check lines plus a summary make 8 lines, and the last one reports 7 passed.
  Assert.Equal(8,lines.Length);Assert.Equal("7 passed, 0 failed",lines[7]);
 }
}
