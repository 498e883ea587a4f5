// Starts the built station as its users do (mono on the tests' X display, HOME in a fresh folder) and calls it over HTTP;
// dialogs are answered with xdotool, the printers are the CUPS queues of stubs/cups.sh and the cloud is stubs/cloud.py.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class StationTests:IDisposable
{
 /// <summary>
 /// Root is four folders above the test output folder and is the working folder of every started
 /// process, so the relative bin/Debug/net48 and stubs paths resolve from it. Scope and Receiver
 /// are 64 lowercase hex characters; uppercasing or shortening Scope makes /enable-remote refuse
 /// the body.
 /// </summary>
 static readonly string Root=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"../../../.."));static readonly string Scope=new string('a',64),Receiver=new string('b',64);
 /// <summary>
 /// xUnit builds a new instance for each Fact, so every test gets its own empty HOME and cloud
 /// folder, and with them a station started without a saved key.
 /// </summary>
 readonly string home=Directory.CreateTempSubdirectory("home").FullName,cloudDir=Directory.CreateTempSubdirectory("cloud").FullName;
 readonly HttpClient http=new HttpClient(new HttpClientHandler{UseProxy=false}){Timeout=TimeSpan.FromSeconds(60)};readonly Process cloud;Process station;
 string CloudFile=>Path.Combine(home,".local/share/DallaBex/remote-v1.dat");string Token=>File.ReadAllText(Path.Combine(home,".local/share/DallaBex/station.key"));
 /// <summary>
 /// Empty while the cloud has recorded no receipt, so Until can compare before the file exists.
 /// </summary>
 string ScopeDir=>Path.Combine(cloudDir,Scope);string Receipts=>File.Exists(Path.Combine(ScopeDir,"receipts"))?File.ReadAllText(Path.Combine(ScopeDir,"receipts")):"";
 /// <summary>
 /// The cloud listens on 17900, the port that DALLABEX_CLOUD names in Start. Run returns only once
 /// the station accepts connections.
 /// </summary>
 public StationTests(){cloud=Start("python3","stubs/cloud.py 17900 "+cloudDir);Run();}
 public void Dispose(){Stop();cloud.Kill();cloud.WaitForExit();}
 Process Start(string file,string args)
 {
  // Both children get the test's HOME, so the station keeps its key and config under it.
  var info=new ProcessStartInfo(file,args){WorkingDirectory=Root};info.Environment["HOME"]=home;info.Environment["DALLABEX_CLOUD"]="http://127.0.0.1:17900";
  return Process.Start(info);
 }
 void Run()
 {
  station=Start("mono","bin/Debug/net48/DallaBex.exe");
  Until(()=>{try{using(new TcpClient("127.0.0.1",17843))return true;}catch(SocketException){return false;}});
 }
 /// <summary>
 /// Kill gives no shutdown, and a later Run reuses the same HOME, so whatever the station saved
 /// survives the restart.
 /// </summary>
 void Stop(){station.Kill();station.WaitForExit();}
 /// <summary>
 /// Checks done before the 30-second deadline and polls every 200 ms; a timeout fails the test
 /// through the assertion. A condition that turns true at 1.1 s is seen on the seventh check, after
 /// six sleeps.
 /// </summary>
 static void Until(Func<bool> done){var end=DateTime.Now.AddSeconds(30);while(!done()){Assert.True(DateTime.Now<end,"timed out");Thread.Sleep(200);}}
 static string Sh(string command)
 {
  // bash -c gets the command as a single argument, so only bash parses it. Only standard output is
  // returned, trimmed.
  var p=Process.Start(new ProcessStartInfo("bash",new[]{"-c",command}){RedirectStandardOutput=true,RedirectStandardError=true});
  string output=p.StandardOutput.ReadToEnd();p.WaitForExit();return output.Trim();
 }
 static string Body(object value){return JsonSerializer.Serialize(value);}
 static string Remote(string printer="Label_Zebra"){return Body(new{printer,profile="thermal_100x75",scope=Scope,key=Receiver});}
 /// <summary>
 /// One JSON line per receipt, newline included, so an expected receipts file is these strings
 /// joined in order.
 /// </summary>
 static string Receipt(string job,string outcome){return "{\"job\":\""+job+"\",\"outcome\":\""+outcome+"\"}\n";}
 /// <summary>
 /// Lists the queue's completed and pending jobs and takes the number after the queue name; for
 /// example, Label_Zebra-12 gives 12.
 /// </summary>
 static int[] Jobs(string queue){return Regex.Matches(Sh("lpstat -W all -o "+queue),queue+@"-(\d+)").Select(m=>int.Parse(m.Groups[1].Value)).ToArray();}
 /// <summary>
 /// The media of the newest CUPS job on the queue, e.g. Custom.100x75mm.
 /// </summary>
 static string Media(string queue){return Regex.Match(Sh("ipptool -tv ipp://localhost/jobs/"+Jobs(queue).Max()+" get-job-attributes.test"),@"media \(keyword\) = (\S+)").Groups[1].Value;}
 /// <summary>
 /// The defaults form a request the station accepts: its own host and port, the portal origin, and
 /// a JSON POST of an empty object. Each test changes one of them. Only POST carries content, and a
 /// failing status is returned, not thrown.
 /// </summary>
 async Task<(int status,string body,HttpResponseMessage res)> Call(string path,string body="{}",string token=null,string host="127.0.0.1:17843",string origin="https://client.label-portal.example",string method="POST",string type="application/json",bool chunked=false,CancellationToken cancel=default)
 {
  var req=new HttpRequestMessage(new HttpMethod(method),"http://127.0.0.1:17843"+path){Content=method=="POST"?new StringContent(body,Encoding.UTF8,type):null};
  // Chunked sending leaves out Content-Length.
  req.Headers.Host=host;req.Headers.Add("Origin",origin);if(token!=null)req.Headers.Add("X-IxmeTec-Station",token);req.Headers.TransferEncodingChunked=chunked;
  var res=await http.SendAsync(req,cancel);return ((int)res.StatusCode,await res.Content.ReadAsStringAsync(),res);
 }
 /// <summary>
 /// Calls while answering the dialog that the call opens: Tab Return is Yes, Return alone the default No. What happens
 /// meanwhile runs while the dialog is open.
 /// </summary>
 async Task<(int status,string body,HttpResponseMessage res)> Asked(bool yes,string path,string body,string token=null,Action meanwhile=null,CancellationToken cancel=default)
 {
  // The call starts first because the dialog opens only while the call is in flight. The search
  // waits for a visible window titled exactly DallaBex.
  var call=Call(path,body,token,cancel:cancel);string window="";
  await Task.Run(()=>{Until(()=>(window=Sh("xdotool search --onlyvisible --name '^DallaBex$' | head -1"))!="");meanwhile?.Invoke();Sh("xdotool key --window "+window+(yes?" Tab Return":" Return"));});
  // If meanwhile cancelled the token, this await throws OperationCanceledException after the key
  // press.
  return await call;
 }
 /// <summary>
 /// Gives the cloud folder for Scope an empty jobs folder and a key file holding Receiver, the key
 /// that Remote sends.
 /// </summary>
 void Register(){Directory.CreateDirectory(Path.Combine(ScopeDir,"jobs"));File.WriteAllText(Path.Combine(ScopeDir,"key"),Receiver);}
 void Queue(string job,string profile="thermal_100x75"){File.WriteAllText(Path.Combine(ScopeDir,"jobs",job),Body(new{job,printer="Label_Zebra",profile,html="<p>"+job+"</p>"}));}

 [Fact] public async Task StartCreatesTheKeyAndReusesIt()
 {
  // The first start writes a 64-character lowercase hex key that opens /printers. After a kill and
  // a restart, the same key is still there and still works.
  string key=Token;Assert.Matches("^[0-9a-f]{64}$",key);Assert.Equal(200,(await Call("/printers",token:key)).status);
  Stop();Run();Assert.Equal(key,Token);Assert.Equal(200,(await Call("/printers",token:key)).status);
 }
 [Fact] public async Task PairGivesTheTokenOnlyOnYes()
 {
  // Yes answers with exactly the key file's content as the token.
  Assert.Equal("{\"token\":\""+Token+"\"}",(await Asked(true,"/pair","{}")).body);
  Assert.Equal(403,(await Asked(false,"/pair","{}")).status);
  // A caller that leaves while the dialog is open does not end the station.
  var leave=new CancellationTokenSource();await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>Asked(true,"/pair","{}",meanwhile:leave.Cancel,cancel:leave.Token));
  Assert.Equal(200,(await Call("/printers",token:Token)).status);
 }
 [Fact] public async Task PrintersListsTheQueuesForTheTokenAlone()
 {
  var listed=JsonDocument.Parse((await Call("/printers",token:Token)).body).RootElement.GetProperty("printers").EnumerateArray().Select(p=>p.GetString());
  // lpstat -e names every CUPS destination; order is ignored on both sides.
  Assert.Equal(Sh("lpstat -e").Split('\n').OrderBy(p=>p),listed.OrderBy(p=>p));
  // A well-formed token that is not the station's, and no token at all, both get 403.
  Assert.Equal(403,(await Call("/printers",token:new string('0',64))).status);Assert.Equal(403,(await Call("/printers")).status);
 }
 [Fact] public async Task GateRefusesWhatIsNotAPairedJsonPost()
 {
  // A wrong port in Host, or a foreign Origin, is refused with no CORS header at all.
  foreach(var refused in new[]{await Call("/printers",token:Token,host:"127.0.0.1:80"),await Call("/printers",token:Token,origin:"https://other.example")})
  {Assert.Equal(403,refused.status);Assert.DoesNotContain(refused.res.Headers,h=>h.Key.StartsWith("Access-Control"));}
  // A preflight needs no token; it gets 204 with the portal origin echoed back.
  var preflight=await Call("/printers",method:"OPTIONS");Assert.Equal(204,preflight.status);Assert.Equal("https://client.label-portal.example",preflight.res.Headers.GetValues("Access-Control-Allow-Origin").Single());
  // Even with a valid token, GET, a text/plain body, chunked sending and an unknown path are
  // refused, the last with 404.
  Assert.Equal(400,(await Call("/printers",token:Token,method:"GET")).status);Assert.Equal(400,(await Call("/printers",token:Token,type:"text/plain")).status);
  Assert.Equal(400,(await Call("/printers",token:Token,chunked:true)).status);Assert.Equal(404,(await Call("/nothing",token:Token)).status);
 }
 [Fact] public async Task PrintQueuesTheLabelAtTheProfileSize()
 {
  // Each profile maps to a page size in millimetres, e.g. a4_8 to 210x297. Media reads the newest
  // job, so each round checks the job it just sent.
  foreach(var (profile,media) in new[]{("thermal_100x75","100x75"),("a4_8","210x297"),("shipping","100x150")})
  {
   Assert.Equal("{\"ok\":true}",(await Call("/print",Body(new{printer="Label_Zebra",profile,html="<p>label</p>"}),Token)).body);
   Assert.Equal("Custom."+media+"mm",Media("Label_Zebra"));
  }
 }
 [Fact] public async Task PrintRefusesMissingPrintersAndRefusedJobs()
 {
  var missing=await Call("/print",Body(new{printer="Nowhere",profile="a4_8",html="<p>label</p>"}),Token);Assert.Equal(400,missing.status);Assert.Contains("\"error\"",missing.body);
  // cupsreject makes the queue refuse new jobs, so the print fails as PrinterUnavailable. CUPS
  // state outlives the test, which is why cupsaccept sits in finally.
  Sh("cupsreject Office_A4");
  try{var refused=await Call("/print",Body(new{printer="Office_A4",profile="a4_8",html="<p>label</p>"}),Token);Assert.Equal(400,refused.status);Assert.Contains("PrinterUnavailable",refused.body);}
  finally{Sh("cupsaccept Office_A4");}
 }
 [Fact] public async Task EnableRemoteSavesTheConfigEncryptedOnYes()
 {
  Assert.Equal(403,(await Asked(false,"/enable-remote",Remote(),Token)).status);Assert.False(File.Exists(CloudFile));
  // The saved config does not hold the receiver key as plain text.
  Assert.Equal("{\"ok\":true}",(await Asked(true,"/enable-remote",Remote(),Token)).body);Assert.DoesNotContain(Receiver,File.ReadAllText(CloudFile));
 }
 [Fact] public async Task EnableRemoteRefusesBadBodies()
 {
  // A body with an unknown field, an uppercase scope, a three-character scope, or a printer CUPS
  // lacks is each refused with an error, and nothing is saved.
  foreach(string body in new[]{Body(new{printer="Label_Zebra",profile="a4_8",scope=Scope,key=Receiver,extra="x"}),Remote().Replace(Scope,Scope.ToUpper()),Remote().Replace(Scope,"abc"),Remote("Nowhere")})
  {var refused=await Call("/enable-remote",body,Token);Assert.Equal(400,refused.status);Assert.Contains("\"error\"",refused.body);}
  Assert.False(File.Exists(CloudFile));
 }
 [Fact] public async Task CloudJobsArePrintedAndAnswered()
 {
  Register();await Asked(true,"/enable-remote",Remote(),Token);
  // printed is the job count after j1, the baseline for the final check.
  Queue("j1");Until(()=>Receipts==Receipt("j1","CONFIRMED"));Assert.Equal("Custom.100x75mm",Media("Label_Zebra"));int printed=Jobs("Label_Zebra").Length;
  // j2 asks for a4_8 on the label printer, and the test waits only for its file to be taken. The
  // receipts and job count checked below show it gets neither a receipt nor a CUPS job.
  Queue("j2","a4_8");Until(()=>!File.Exists(Path.Combine(ScopeDir,"jobs","j2")));
  Sh("cupsreject Label_Zebra");
  // With the queue refusing jobs, j3 is answered UNKNOWN. The wait ends at the first receipt after
  // j1's, because j2 adds none.
  try{Queue("j3");Until(()=>Receipts!=Receipt("j1","CONFIRMED"));Assert.Equal(Receipt("j1","CONFIRMED")+Receipt("j3","UNKNOWN"),Receipts);}
  finally{Sh("cupsaccept Label_Zebra");}
  // Neither j2 nor the refused j3 left a CUPS job.
  Assert.Equal(printed,Jobs("Label_Zebra").Length);
 }
 [Fact] public async Task PendingReceiptsGoFirstAndRevokedKeysForget()
 {
  // saved marks the config write from enabling, so a later write by the station can be detected.
  Register();await Asked(true,"/enable-remote",Remote(),Token);DateTime saved=File.GetLastWriteTimeUtc(CloudFile);
  // A folder where the receipts file belongs makes the cloud fail to record a receipt.
  string receipts=Path.Combine(ScopeDir,"receipts");Directory.CreateDirectory(receipts);
  // The poll loop runs while the dialog is open; a receipt left pending then refuses the new config as well.
  Assert.Equal(400,(await Asked(true,"/enable-remote",Remote(),Token,()=>{Queue("j1");Until(()=>File.GetLastWriteTimeUtc(CloudFile)>saved);})).status);
  // Answered with no dialog, the same body is still refused while j1's receipt is pending.
  var pending=await Call("/enable-remote",Remote(),Token);Assert.Equal(400,pending.status);Assert.Contains("\"error\"",pending.body);
  // Once the cloud can record receipts again, j1's pending receipt lands before j2's, which the
  // exact order checks.
  Directory.Delete(receipts);Queue("j2");Until(()=>Receipts==Receipt("j1","CONFIRMED")+Receipt("j2","CONFIRMED"));
  // Deleting the cloud's key file revokes it, and the station then deletes its saved config.
  File.Delete(Path.Combine(ScopeDir,"key"));Until(()=>!File.Exists(CloudFile));
  // A fresh registration with the same scope and key is not picked up: j3 stays queued for ten
  // seconds.
  Register();Queue("j3");Thread.Sleep(10000);Assert.True(File.Exists(Path.Combine(ScopeDir,"jobs","j3")));
 }
}
