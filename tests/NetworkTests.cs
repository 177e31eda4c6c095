/*
 * xUnit checks of the controller link: a TcpListener on loopback plays the controller, and frames
 * go both ways through Wire. They cover the opening messages, a task that starts mining, discovery
 * over UDP, commands reaching the Engine and reconnection after the listener goes away.
 * Engine.Poll is called inside the waits, because each command's effect is checked only after
 * polling.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Bravato.Client;
using Xunit;

public class NetworkTests {
 /// <summary>
 /// Skips frames of other types until one of the wanted type arrives; each read is bounded by the
 /// 15-second ReadTimeout set in Accept.
 /// </summary>
 static Dictionary<string,object> Next(Stream s,string type){for(;;){var m=Wire.Read(s);if(J.S(m,"type","")==type)return m;}}
 /// <summary>
 /// The JSON text goes through J and Wire.Encode and is written as a single frame.
 /// </summary>
 static void Send(Stream s,string json){var frame=Wire.Encode(J.Map(J.Read(json)));s.Write(frame,0,frame.Length);}
 /// <summary>
 /// Fails the test if no client connects within 15 seconds.
 /// </summary>
 static TcpClient Accept(TcpListener listener){var accepted=listener.AcceptTcpClientAsync();Assert.True(accepted.Wait(15000));accepted.Result.GetStream().ReadTimeout=15000;return accepted.Result;}
 [Fact] public void ControllerGetsHelloStatusLogAndStartupThenItsTaskIsMined() {
  string root=T.Root("{'DefaultSvrIp':'127.0.0.1','controller_port':9283,'worker':'rig-9','cores_directory':'CORES'}");var listener=new TcpListener(IPAddress.Loopback,9283);listener.Start();List<string> log;
  try{using(Engine engine=T.Engine(root,out log))using(var network=new Network(new Settings(root),engine)){network.Start();using(TcpClient c=Accept(listener)){Stream s=c.GetStream();
   // Next drops frames that do not match, so startup must also arrive after the log frame sent
   // here.
   Assert.Equal("rig-9",J.S(Next(s,"hello"),"worker",""));Next(s,"status");network.SendLog("核心日志",2);Assert.Equal("核心日志",J.S(Next(s,"log"),"text",""));Next(s,"startup");
   // The engine must apply and start the task, and the task's pool must be saved to settings.
   Send(s,"{\"cmd\":\"task\",\"core\":\"cpuhash\",\"pool\":\"p9\",\"wallet\":\"w9\"}");Assert.True(T.Until(()=>{engine.Poll();return J.B(engine.Runtime(),"running",false);},15));
   Assert.Equal("p9",J.S(new Settings(root).Snapshot(),"pool",""));Assert.False(DisklessClient.AnnounceStartup(root,"127.0.0.1"));}}}
  finally{listener.Stop();}
 }
 [Fact] public void ClientFindsControllerByDiscovery() {
  // No fixed address is set, so with auto_detect_server the client is expected to search at
  // discovery_address on controller_port.
  string root=T.Root("{'DefaultSvrIp':'','auto_detect_server':true,'discovery_address':'127.0.0.1','controller_port':9284}");var listener=new TcpListener(IPAddress.Loopback,9284);listener.Start();List<string> log;
  try{using(var udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,9284)))using(Engine engine=T.Engine(root,out log))using(var network=new Network(new Settings(root),engine)){
   // The UDP socket on the same port number receives the discover datagram; TCP and UDP can share
   // a port number.
   network.Start();udp.Client.ReceiveTimeout=15000;var from=new IPEndPoint(IPAddress.Any,0);Assert.Equal("discover",J.S(J.Map(Wire.Decode(udp.Receive(ref from))),"type",""));
   // Answering with a controller frame must make the client connect over TCP to the listener and
   // send hello.
   byte[] answer=Wire.Encode(new Dictionary<string,object>{{"type","controller"}});udp.Send(answer,answer.Length,from);using(TcpClient c=Accept(listener))Next(c.GetStream(),"hello");}}
  finally{listener.Stop();}
 }
 [Fact] public void CommandsReachEngineAndLostControllerIsRetried() {
  // DefaultSvrIp can carry its own port in host:port form.
  string root=T.Root("{'DefaultSvrIp':'127.0.0.1:9285'}");var listener=new TcpListener(IPAddress.Loopback,9285);listener.Start();List<string> log,lost=new List<string>();
  // Network's Log is redirected so the connection-loss message can be caught.
  try{using(Engine engine=T.Engine(root,out log))using(var network=new Network(new Settings(root),engine){Log=(m,k)=>{lock(lost)lost.Add(m);}}){network.Start();
   using(TcpClient c=Accept(listener)){Next(c.GetStream(),"hello");Send(c.GetStream(),"{\"cmd\":\"stop\"}");Assert.True(T.Until(()=>{engine.Poll();lock(log)return log.Contains("已停止挖矿");},10));}
   // Stopping the listener drops the connection, and the client must report the loss.
   listener.Stop();Assert.True(T.Until(()=>{lock(lost)return lost.Exists(m=>m.StartsWith("群控连接中断"));},10));
   // A new listener on the same port must receive a fresh hello, which shows the client retries.
   listener=new TcpListener(IPAddress.Loopback,9285);listener.Start();using(TcpClient c=Accept(listener))Next(c.GetStream(),"hello");}}
  finally{listener.Stop();}
 }
}
