/*
 * xUnit checks of GPU handling through the nvidia-smi in the stubs folder on PATH: probing both
 * cards, validating overclock values without writing them, applying a Hive-style nvidia-oc.conf,
 * and the range rules of NvidiaControl.Apply. State reads gpus.json from the stubs copy, so a test
 * can compare it before and after a run to see whether anything was written.
 */
using System.Collections.Generic;
using System.IO;
using Bravato.Client;
using Xunit;

public class GpuTests {
 static string State{get{return File.ReadAllText(T.Stubs+"/gpus.json");}}
 [Fact] public void ProbeListsBothCardsAndFailsWithoutNvidiaSmi() {
  string root=T.Root();Assert.Equal(0,T.Main(root,"--probe-gpu","--out",root+"/g.json"));var gpus=(object[])J.Read(T.Read(root,"g.json"));
  // The second entry must carry its name and numeric fields, and p must come back null.
  Assert.Equal(2,gpus.Length);var second=J.Map(gpus[1]);Assert.Equal("NVIDIA GeForce RTX 3080",J.S(second,"name",""));Assert.Equal(2400,J.I(second,"f",0));Assert.Null(J.Get(second,"p"));Assert.Equal(370,J.I(second,"pl_max",0));
  // With PATH set to /usr/bin:/bin the stubs folder is left out, so no nvidia-smi is found and the
  // probe must exit with 1.
  Assert.Equal(1,T.Run("--probe-gpu --data "+root,"/usr/bin:/bin"));Assert.Contains("未找到 nvidia-smi",T.Read(root,"fatal.log"));
 }
 [Fact] public void ValidateOcChangesNothingAndNamesCardOutOfRange() {
  // pl holds one value per card, here 120 for GPU0 and 150 for GPU1.
  string root=T.Root(),before=State;File.WriteAllText(root+"/oc.json","{\"pl\":\"120 150\",\"core\":\"1500\"}");
  // Validation must report read_only with both cards checked and leave gpus.json unchanged.
  Assert.Equal(0,T.Main(root,"--validate-oc",root+"/oc.json","--out",root+"/r.json"));Assert.Equal("{\"read_only\":true,\"validated_gpus\":2}",T.Read(root,"r.json"));Assert.Equal(before,State);
  // A 400 limit for the second card is out of range, and the fatal.log message must name GPU1.
  File.WriteAllText(root+"/oc.json","{\"pl\":\"120 400\"}");Assert.Equal(1,T.Main(root,"--validate-oc",root+"/oc.json","--out",root+"/r.json"));Assert.Contains("GPU1 功耗限制 400",T.Read(root,"fatal.log"));
 }
 [Fact] public void HiveOcTestAppliesLimitsThroughNvidiaSmi() {
  // PLIMIT and FAN use the quoted, space-separated form of a Hive conf file, and --oc-test applies
  // them.
  string root=T.Root();File.WriteAllText(root+"/nvidia-oc.conf","PLIMIT=\"110 140\"\nFAN=\"80\"\n");Assert.Equal(0,T.Run("--oc-test "+root+"/nvidia-oc.conf --data "+root));
  // The second card's 140 limit must reach gpus.json, and the applied values are echoed to
  // oc-applied.json.
  Assert.Contains("\"power.limit\": 140.0",State);Assert.Equal("110 140",J.S(T.Json(root,"oc-applied.json"),"pl",""));
 }
 [Fact] public void HiveListsRepeatTheLastValueAndRangesAreChecked() {
  // A single pl value is expected to apply to both cards and 0 is accepted as a core entry; Apply
  // returns the card count, 2.
  var control=new NvidiaControl(T.Root());Assert.Equal(2,control.Apply(new Dictionary<string,object>{{"pl","200"},{"core","0 1800"}},true));
  // Each row is key, value and text the error must contain: a lone 120 repeats to GPU1 and fails
  // there, a third value names a nonexistent GPU2, 50 fails as GPU1's core, 80 for fan fails with
  // fan in the message, and a non-number fails at GPU0.
  foreach(var bad in new[]{new[]{"pl","120","GPU1"},new[]{"pl","150 150 150","GPU2"},new[]{"core","1500 50","GPU1"},new[]{"fan","80","fan"},new[]{"pl","x","GPU0"}})
   Assert.Contains(bad[2],Assert.Throws<InvalidDataException>(()=>control.Apply(new Dictionary<string,object>{{bad[0],bad[1]}},true)).Message);
 }
}
