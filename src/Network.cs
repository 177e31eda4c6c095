/*
 * Links the engine to a remote controller and to local programs. Loop reconnects every 5 s.
 * Session finds the host from settings or by UDP broadcast, then sends a hello frame. A reader
 * thread passes every incoming message to Engine.Submit while the loop sends status every 5 s and
 * drains queued log lines. LocalHttp serves GET /status and POST /command on the loopback address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bravato.Client {
public sealed class Network : IDisposable {
 readonly Settings settings;readonly Engine engine;readonly Queue<Dictionary<string,object>> logs=new Queue<Dictionary<string,object>>();
 volatile bool closed;TcpClient tcp;string lastProblem="";
 public Action<string,int> Log=delegate{};
 public Network(Settings settings,Engine engine){this.settings=settings;this.engine=engine;}
 /// <summary>
 /// Keeps at most 100 pending log lines and drops the oldest; lines queued while disconnected are
 /// sent on the next session.
 /// </summary>
 public void SendLog(string text,int level){lock(logs){if(logs.Count>=100)logs.Dequeue();logs.Enqueue(new Dictionary<string,object>{{"type","log"},{"level",level},{"text",text}});}}
 public void Start(){new Thread(Loop){IsBackground=true}.Start();}
 /// <summary>
 /// A repeated failure message is logged only once. The 5 s wait runs in 100 ms steps, so Dispose
 /// stops the loop quickly.
 /// </summary>
 void Loop(){while(!closed){try{Session();}catch(Exception ex){if(!closed&&ex.Message!=lastProblem)Log("群控连接中断："+ex.Message+"，5 秒后重试",2);lastProblem=ex.Message;}for(int i=0;i<50&&!closed;i++)Thread.Sleep(100);}}
 void Session() {
  var s=settings.Snapshot();string text=J.S(s,"DefaultSvrIp",""),host;int port;ClientPortal.ParseController(text,out host,out port);if(!text.Contains(":"))port=J.I(s,"controller_port",port);
  // No host and no auto-detect ends the session quietly, and Loop tries again after 5 s.
  if(host==""){if(!J.B(s,"auto_detect_server",false))return;host=Discover(J.S(s,"discovery_address","255.255.255.255"),port);}
  using(tcp=new TcpClient(host,port)) {
   // Each frame is written under a lock on the stream, so concurrent sends cannot interleave
   // bytes.
   NetworkStream stream=tcp.GetStream();Action<Dictionary<string,object>> send=m=>{byte[] frame=Wire.Encode(m);lock(stream)stream.Write(frame,0,frame.Length);};
   send(new Dictionary<string,object>{{"type","hello"},{"client_id",J.S(s,"client_id","")},{"worker",J.S(s,"worker",Environment.MachineName)},{"version",Program.Version},{"diskless",DisklessClient.Enabled}});
   Log("已连接群控 "+host+":"+port,1);lastProblem="";
   // The reader ends on a clean end of stream or any exception. Task commands notify
   // DisklessClient before being queued.
   var reader=new Thread(()=>{try{for(Dictionary<string,object> m;(m=Wire.Read(stream))!=null;){if(J.S(m,"cmd","")=="task")DisklessClient.TaskReceived(settings.Root);engine.Submit(m);}}catch(Exception){}}){IsBackground=true};reader.Start();
   for(DateTime next=DateTime.MinValue;!closed;Thread.Sleep(100)) {
    if(!reader.IsAlive)throw new IOException("群控已断开连接");
    // next starts at MinValue, so the first status goes out immediately after the hello.
    if(DateTime.UtcNow>=next){next=DateTime.UtcNow.AddSeconds(5);var status=engine.Runtime();status["type"]="status";send(status);if(DisklessClient.AnnounceStartup(settings.Root,host))send(new Dictionary<string,object>{{"type","startup"}});}
    for(;;){Dictionary<string,object> log;lock(logs){if(logs.Count==0)break;log=logs.Dequeue();}send(log);}
   }
  }
 }
 static string Discover(string address,int port) {
  using(var udp=new UdpClient()) {
   udp.EnableBroadcast=true;udp.Client.ReceiveTimeout=3000;byte[] ask=Wire.Encode(new Dictionary<string,object>{{"type","discover"}});udp.Send(ask,ask.Length,address,port);
   // Replies that are not of type controller are ignored. With no reply, Receive throws after 3 s
   // and Loop retries.
   for(var from=new IPEndPoint(IPAddress.Any,0);;)if(J.S(Wire.Decode(udp.Receive(ref from)) as Dictionary<string,object>,"type","")=="controller")return from.Address.ToString();
  }
 }
 /// <summary>
 /// Closing the socket also unblocks the reader, ending the current session.
 /// </summary>
 public void Dispose(){closed=true;var link=tcp;if(link!=null)link.Close();}
}

public sealed class LocalHttp : IDisposable {
 readonly Settings settings;readonly Engine engine;HttpListener listener;
 public LocalHttp(Settings settings,Engine engine){this.settings=settings;this.engine=engine;}
 public void Start(){listener=new HttpListener();listener.Prefixes.Add("http://127.0.0.1:"+J.I(settings.Snapshot(),"local_port",9170)+"/");listener.Start();new Thread(Serve){IsBackground=true}.Start();}
 void Serve() {
  // GetContext throws once the listener is closed, which ends the serving thread.
  for(;;){HttpListenerContext c;try{c=listener.GetContext();}catch(Exception){return;}
   try{int code=404;string body="{}",path=c.Request.Url.AbsolutePath;
    if(c.Request.HttpMethod=="GET"&&path=="/status"){code=200;body=J.Write(engine.Runtime());}
    else if(c.Request.HttpMethod=="POST"&&path=="/command"){Dictionary<string,object> command=null;try{command=J.Read(new StreamReader(c.Request.InputStream,Encoding.UTF8).ReadToEnd()) as Dictionary<string,object>;}catch(ArgumentException){}if(command==null)code=400;else{engine.Submit(command);code=202;}}
    byte[] bytes=Encoding.UTF8.GetBytes(body);c.Response.StatusCode=code;c.Response.ContentType="application/json";c.Response.OutputStream.Write(bytes,0,bytes.Length);c.Response.Close();
   }catch(Exception){}}
 }
 public void Dispose(){if(listener!=null)listener.Close();}
}
}
