/*
 * Shared helpers for all test classes: a fresh data folder per call, ways to run the program in
 * this process or as a mono process, polling with a timeout, and an Engine whose log lines are
 * caught in a list. The assembly attribute runs tests one at a time, so tests sharing fixed ports,
 * the stubs copy and the registry never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Bravato.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs put a private copy of stubs/ first on PATH, and the program folder holds the stand-in core as a legacy exts\ core.
static class T {
 /// <summary>
 /// Stubs is a new temp folder for each test run, named with a GUID.
 /// </summary>
 public static readonly string Exe=Program.Executable,Stubs=Path.Combine(Path.GetTempPath(),"bravato-stubs-"+Guid.NewGuid().ToString("N"));
 static T() {
  // The repository root lies four levels above the test output folder.
  string repo=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../.."));
  // The stubs are copied to Stubs, and their cores into exts beside the executable.
  Process.Start("cp","-r "+repo+"/stubs "+Stubs).WaitForExit();Process.Start("cp","-r "+repo+"/stubs/cores/. "+Path.Combine(Path.GetDirectoryName(Exe),"exts")).WaitForExit();
  // Putting Stubs first on PATH lets this process and its child processes find those programs
  // first; NVIDIA_SMI_STATE is cleared.
  Environment.SetEnvironmentVariable("PATH",Stubs+":"+Environment.GetEnvironmentVariable("PATH"));Environment.SetEnvironmentVariable("NVIDIA_SMI_STATE",null);
 }
 /// <summary>
 /// "{'pool':'p','cores_directory':'CORES'}" is written as
 /// {"pool":"p","cores_directory":"&lt;Stubs&gt;/cores"}; every single quote is replaced, including
 /// any inside values.
 /// </summary>
 public static string Root(string config=null){string root=Path.Combine(Path.GetTempPath(),"bravato-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);if(config!=null)File.WriteAllText(root+"/bravato.config",config.Replace('\'','"').Replace("CORES",Stubs+"/cores"));return root;}
 /// <summary>
 /// Runs Program.Main in this process with --data root appended after the given arguments.
 /// </summary>
 public static int Main(string root,params string[] args){return Program.Main(args.Concat(new[]{"--data",root}).ToArray());}
 /// <summary>
 /// A missing file reads as an empty string.
 /// </summary>
 public static string Read(string root,string file){string path=Path.Combine(root,file);return File.Exists(path)?J.ReadShared(path):"";}
 public static Dictionary<string,object> Json(string root,string file){return J.Map(J.Read(Read(root,file)));}
 /// <summary>
 /// A path argument replaces the child's whole PATH, which drops the stubs folder unless the new
 /// PATH includes it.
 /// </summary>
 public static Process Start(string args,string path=null){var info=new ProcessStartInfo("mono",Exe+" "+args){UseShellExecute=false,RedirectStandardOutput=true};if(path!=null)info.EnvironmentVariables["PATH"]=path;return Process.Start(info);}
 /// <summary>
 /// Stdout is drained before WaitForExit so a full redirected pipe cannot block the child.
 /// </summary>
 public static int Run(string args,string path=null){using(Process p=Start(args,path)){p.StandardOutput.ReadToEnd();p.WaitForExit();return p.ExitCode;}}
 /// <summary>
 /// Polls every 100 ms until done returns true or time runs out; pump runs first in each round
 /// (Application.DoEvents for forms), and an exception from done counts as not yet.
 /// </summary>
 public static bool Until(Func<bool> done,int seconds,Action pump=null){for(DateTime end=DateTime.Now.AddSeconds(seconds);DateTime.Now<end;Thread.Sleep(100)){if(pump!=null)pump();try{if(done())return true;}catch(Exception){}}return false;}
 /// <summary>
 /// One Settings is shared by the Engine and its Catalog; Log appends under a lock, and tests that
 /// read the list take the same lock.
 /// </summary>
 public static Engine Engine(string root,out List<string> log){var settings=new Settings(root);var lines=log=new List<string>();return new Engine(settings,new Catalog(settings),false){Log=(m,k)=>{lock(lines)lines.Add(m);}};}
}
