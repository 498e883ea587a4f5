/*
 * Runs a hidden window that serves a loopback HTTP endpoint to one allowed web origin and, in the
 * background, polls a cloud endpoint for label jobs. A local caller first pairs, which needs the
 * user's Yes and returns a token kept on disk. With that token it can list printers, enable remote
 * printing, which saves an encrypted config, or print directly. Local and cloud jobs both go
 * through SendToPrinter, which runs one job at a time and renders the label HTML offline in
 * WebView2 before printing. The request handler and the polling loop share the receiver field, and
 * the loop detects replacement by comparing references.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class Station:Form
{
 /// <summary>
 /// Compared with each request's Host header; the Shown handler registers the listener prefix from
 /// it.
 /// </summary>
 const string Host="127.0.0.1:17843";
 /// <summary>
 /// MaxJsonLength matches the 24,000,000-byte body limit that HandleRequest enforces.
 /// </summary>
 readonly HttpListener server=new HttpListener();readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=24000000};
 readonly string home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DallaBex");
 /// <summary>
 /// token is loaded in the Shown handler; printLock has a count of 1, so only one print runs at a
 /// time.
 /// </summary>
 readonly WebView2 view=new WebView2();readonly NotifyIcon tray=new NotifyIcon();string token;readonly SemaphoreSlim printLock=new SemaphoreSlim(1,1);
 string CloudFile{get{return Path.Combine(home,"remote-v1.dat");}}
 /// <summary>
 /// Current remote config, or null when remote printing is off. Besides the keys validated at
 /// /enable-remote, the poll loop reads "profile" and a temporary "receipt" entry.
 /// </summary>
 Dictionary<string,string> receiver;
 /// <summary>
 /// Encrypts with DPAPI for the current user and writes a temp file first, so the saved file is
 /// swapped whole rather than rewritten in place.
 /// </summary>
 void Persist(Dictionary<string,string> cfg)
 {
  byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(cfg)),null,DataProtectionScope.CurrentUser);
  string temporaryFile=CloudFile+".tmp";
  File.WriteAllBytes(temporaryFile,data);
  if(File.Exists(CloudFile))File.Replace(temporaryFile,CloudFile,null);else File.Move(temporaryFile,CloudFile);
 }
 /// <summary>
 /// Both /print and the cloud loop funnel through here because Print reuses one WebView2 and
 /// attaches per-job handlers. Release sits in finally, so a failed print never holds the lock.
 /// </summary>
 async Task SendToPrinter(Dictionary<string,string> job)
 {
  await printLock.WaitAsync();
  try{await Print(job);}finally{printLock.Release();}
 }
 /// <summary>
 /// Redirects are off, and the 90-second timer aborts the request, which surfaces as a
 /// WebException. Error statuses throw WebException from GetResponseAsync.
 /// </summary>
 async Task<string> PostCloud(Dictionary<string,string> cfg,string action,string body)
 {
  // DALLABEX_CLOUD, when set, points the station at another base address of the cloud service.
  Uri uri=new Uri((Environment.GetEnvironmentVariable("DALLABEX_CLOUD")??"https://client.label-portal.example")+"/remote-print/station/"+cfg["scope"]+"/"+action);
  HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);request.Method="POST";request.AllowAutoRedirect=false;request.ContentType="application/json";
  request.Headers["X-IxmeTec-Receiver"]=cfg["key"];
  byte[] payload=Encoding.UTF8.GetBytes(body);request.ContentLength=payload.Length;
  using(CancellationTokenSource timeout=new CancellationTokenSource(90000))
  using(timeout.Token.Register(request.Abort))
  {
   using(Stream stream=await request.GetRequestStreamAsync())
   {
    await stream.WriteAsync(payload,0,payload.Length);
   }
   using(HttpWebResponse response=(HttpWebResponse)await request.GetResponseAsync())
   using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
   {
    // Catches responses that arrive without an exception but are not 200, such as a 204 or an
    // unfollowed redirect.
    if(response.StatusCode!=HttpStatusCode.OK)throw new IOException();
    return await reader.ReadToEndAsync();
   }
  }
 }
 async Task ReceiveCloud()
 {
  if(File.Exists(CloudFile))
  {
   try
   {
    byte[] protectedBytes=File.ReadAllBytes(CloudFile);
    string savedJson=Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes,null,DataProtectionScope.CurrentUser));
    receiver=json.Deserialize<Dictionary<string,string>>(savedJson);
   }
   catch(Exception)
   {
    tray.Text="DallaBex - reconnect station";
   }
  }
  while(!IsDisposed)
  {
   // Snapshot of the config. Each later receiver==cfg check stops this round from acting on or
   // saving a config that /enable-remote or a 403 replaced during an await.
   Dictionary<string,string> cfg=receiver;
   try
   {
    if(cfg!=null)
    {
     // A receipt left by a crash or a failed send is delivered before any new job is polled.
     if(cfg.ContainsKey("receipt"))
     {
      await PostCloud(cfg,"receipt",cfg["receipt"]);
      if(receiver==cfg){cfg.Remove("receipt");Persist(cfg);}
     }
     if(receiver==cfg && PrinterSettings.InstalledPrinters.Cast<string>().Contains(cfg["printer"]))
     {
      Dictionary<string,string> job=json.Deserialize<Dictionary<string,string>>(await PostCloud(cfg,"poll","{}"));
      // An empty "job" means nothing is queued. A reply missing a key throws and is reported as a
      // print-queue problem.
      if(receiver==cfg && !string.IsNullOrEmpty(job["job"]))
      {
       // The cloud job must match the printer and profile the user approved. A mismatch skips
       // printing and sends no receipt.
       if(job["printer"]!=cfg["printer"]||job["profile"]!=cfg["profile"])throw new IOException();
       // If printing throws, the receipt still goes out, marked UNKNOWN.
       string status="UNKNOWN";
       try
       {
        await SendToPrinter(job);
        status="CONFIRMED";
       }
       catch(Exception)
       {
        tray.Text="DallaBex - check printer";
       }
       if(receiver==cfg)
       {
        // Saved before sending so the outcome survives a failed post; for example job "a1" printed
        // yields {"job":"a1","outcome":"CONFIRMED"}.
        cfg["receipt"]=json.Serialize(new{job=job["job"],outcome=status});
        Persist(cfg);
        await PostCloud(cfg,"receipt",cfg["receipt"]);
        if(receiver==cfg){cfg.Remove("receipt");Persist(cfg);}
       }
      }
      tray.Text=Text;
     }
    }
   }
   catch(WebException failure)
   {
    // Only a 403 forgets the config, and only if it is still current. Other failures keep it and
    // retry after the delay.
    using(HttpWebResponse rejected=failure.Response as HttpWebResponse)
    {
     if(rejected!=null && rejected.StatusCode==HttpStatusCode.Forbidden && receiver==cfg){receiver=null;try{File.Delete(CloudFile);}catch(IOException){}}
    }
    tray.Text="DallaBex - check cloud connection";
   }
   catch(Exception)
   {
    tray.Text="DallaBex - check print queue";
   }
   await Task.Delay(8000);
  }
 }
 [STAThread] static void Main(){Application.EnableVisualStyles();Application.Run(new Station());}
 public Station()
 {
  // Zero opacity and no taskbar entry keep the form invisible while it still hosts the WebView2
  // control.
  Text="DallaBex";ShowInTaskbar=false;Opacity=0;
  Controls.Add(view);view.Dock=DockStyle.Fill;
  // Requests are handled one after another, so an open confirmation dialog or a running print
  // delays every other request.
  Shown+=async delegate
  {
   Hide();
   try
   {
    Directory.CreateDirectory(home);string keyFile=Path.Combine(home,"station.key");
    // Two GUIDs in "N" format give a 64-hex-character token, created once and reused on later
    // runs.
    if(!File.Exists(keyFile))File.WriteAllText(keyFile,Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N"));token=File.ReadAllText(keyFile);
    server.Prefixes.Add("http://"+Host+"/");server.Start();
    tray.Icon=SystemIcons.Application;tray.Text=Text;tray.ContextMenu=new ContextMenu(new[]{new MenuItem("Exit",delegate{Close();})});tray.Visible=true;
    // The cloud loop starts without being awaited and runs alongside the request loop.
    ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;_=ReceiveCloud();
    while(server.IsListening)await HandleRequest(await server.GetContextAsync());
   }
   catch(Exception e){if(!IsDisposed)MessageBox.Show(e.Message,Text);Close();}
  };
  // Closing the listener stops the request loop in the Shown handler.
  FormClosed+=delegate{server.Close();tray.Dispose();};
 }
 async Task HandleRequest(HttpListenerContext ctx)
 {
  var req=ctx.Request;var res=ctx.Response;
  try
  {
   string origin=req.Headers["Origin"];
   // Applies to preflights too. Host and Origin must both match exactly, or the reply is 403 with
   // no CORS headers.
   if(req.UserHostName!=Host||origin!="https://client.label-portal.example"){res.StatusCode=403;return;}
   res.Headers["Access-Control-Allow-Origin"]=origin;res.Headers["Access-Control-Allow-Private-Network"]="true";
   res.Headers["Access-Control-Allow-Headers"]="Content-Type,X-IxmeTec-Station";res.Headers["Access-Control-Allow-Methods"]="POST,OPTIONS";
   if(req.HttpMethod=="OPTIONS"){res.StatusCode=204;return;}
   // A body of unknown length reports -1 and is rejected, as is anything over 24,000,000 bytes.
   if(req.HttpMethod!="POST"||!(req.ContentType??"").StartsWith("application/json")||req.ContentLength64<0||req.ContentLength64>json.MaxJsonLength){res.StatusCode=400;return;}
   // Pairing needs no token. The dialog defaults to No, and only Yes returns the token.
   if(req.Url.AbsolutePath=="/pair")
   {
    if(MessageBox.Show("לאפשר לפאנל הלקוח של IxmeTec לבחור מדפסת ולהדפיס בעמדה זו?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2,MessageBoxOptions.DefaultDesktopOnly)!=DialogResult.Yes){res.StatusCode=403;return;}
    await Reply(res,new{token=token});return;
   }
   // Every route below requires the paired token in this header.
   if(req.Headers["X-IxmeTec-Station"]!=token){res.StatusCode=403;return;}
   var printers=PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
   if(req.Url.AbsolutePath=="/printers"){await Reply(res,new{printers=printers});return;}
   if(req.Url.AbsolutePath=="/enable-remote")
   {
    string requestedJson;using(StreamReader reader=new StreamReader(req.InputStream,Encoding.UTF8))requestedJson=await reader.ReadToEndAsync();
    Dictionary<string,string> requested=json.Deserialize<Dictionary<string,string>>(requestedJson);
    // Needs exactly four entries, an installed printer, and 64-character lowercase hex scope and
    // key. Any thrown message becomes a 400 JSON error.
    if(!printers.Contains(requested["printer"])||requested.Count!=4||!Regex.IsMatch(requested["scope"],"^[0-9a-f]{64}$")||!Regex.IsMatch(requested["key"],"^[0-9a-f]{64}$"))throw new Exception("יש לבחור מדפסת זמינה");
    // Refuses to replace the config while a receipt is pending, so that outcome can still be
    // reported under the old config. The poll loop runs while the dialog is open, so the check is
    // repeated after it, where a held printLock means a cloud job is still printing.
    if(receiver!=null&&receiver.ContainsKey("receipt"))throw new Exception("ממתין לאישור עבודה קודמת");
    if(MessageBox.Show("לאפשר הדפסת מדבקות מרחוק גם כשהדפדפן סגור? השיוך הקודם במחשב יוחלף. "+requested["printer"],Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2,MessageBoxOptions.DefaultDesktopOnly)!=DialogResult.Yes){res.StatusCode=403;return;}
    if(receiver!=null&&receiver.ContainsKey("receipt")||printLock.CurrentCount==0)throw new Exception("ממתין לאישור עבודה קודמת");
    // Saved before the swap; the poll loop's reference check then treats the new object as a
    // different config.
    Persist(requested);receiver=requested;await Reply(res,new{ok=true});return;
   }
   if(req.Url.AbsolutePath=="/print")
   {
    string requestedJson;using(StreamReader reader=new StreamReader(req.InputStream,Encoding.UTF8))requestedJson=await reader.ReadToEndAsync();
    Dictionary<string,string> job=json.Deserialize<Dictionary<string,string>>(requestedJson);
    // Only the printer is checked here; missing "html" or "profile" keys throw later in Print.
    if(!printers.Contains(job["printer"]))throw new Exception("המדפסת שנבחרה אינה זמינה בעמדה");
    await SendToPrinter(job);
    await Reply(res,new{ok=true});
    return;
   }
   res.StatusCode=404;
  }
  catch(Exception e){try{res.StatusCode=400;byte[] bytes=Encoding.UTF8.GetBytes(json.Serialize(new{error=e.Message}));res.OutputStream.Write(bytes,0,bytes.Length);}catch(Exception){}}
  finally{res.Close();}
 }
 /// <summary>
 /// Sets only the body and content type; the status stays at the default and HandleRequest closes
 /// the response.
 /// </summary>
 async Task Reply(HttpListenerResponse res,object value)
 {
  byte[] bytes=Encoding.UTF8.GetBytes(json.Serialize(value));res.ContentType="application/json; charset=utf-8";
  await res.OutputStream.WriteAsync(bytes,0,bytes.Length);
 }
 async Task Print(Dictionary<string,string> job)
 {
  // The renderer is created on the first job, with scripts, host objects, web messages, new
  // windows, permissions and downloads all refused. Every request other than a data: URL gets a
  // 403.
  if(view.CoreWebView2==null)
  {
   CoreWebView2Environment env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(home,"renderer"));
   await view.EnsureCoreWebView2Async(env);
   var setup=view.CoreWebView2;
   EventHandler<CoreWebView2WebResourceRequestedEventArgs> networkBlocked=delegate(object s,CoreWebView2WebResourceRequestedEventArgs e)
   {if(!e.Request.Uri.StartsWith("data:",StringComparison.OrdinalIgnoreCase))e.Response=env.CreateWebResourceResponse(null,403,"Denied","");};
   setup.Settings.IsScriptEnabled=false;setup.Settings.AreHostObjectsAllowed=false;setup.Settings.IsWebMessageEnabled=false;
   setup.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;};
   setup.PermissionRequested+=delegate(object s,CoreWebView2PermissionRequestedEventArgs e){e.State=CoreWebView2PermissionState.Deny;};
   setup.DownloadStarting+=delegate(object s,CoreWebView2DownloadStartingEventArgs e){e.Cancel=true;};
   setup.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All);setup.WebResourceRequested+=networkBlocked;
  }
  // Each job gets a fresh random URL that the handler below serves from memory, so the page is
  // never fetched from the network.
  var core=view.CoreWebView2;string html=job["html"];string url="https://label.invalid/"+Guid.NewGuid().ToString("N");TaskCompletionSource<bool> loaded=new TaskCompletionSource<bool>();
  EventHandler<CoreWebView2WebResourceRequestedEventArgs> serveLabel=delegate(object s,CoreWebView2WebResourceRequestedEventArgs e)
  {if(e.Request.Uri==url)e.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(html)),200,"OK","Content-Type: text/html; charset=utf-8\r\nContent-Security-Policy: default-src 'none'; img-src data:; style-src 'unsafe-inline'; font-src data:");};
  EventHandler<CoreWebView2NavigationCompletedEventArgs> done=delegate(object s,CoreWebView2NavigationCompletedEventArgs e){loaded.TrySetResult(e.IsSuccess);};
  core.WebResourceRequested+=serveLabel;core.NavigationCompleted+=done;
  try
  {
   core.Navigate(url);
   // Loading gets 20 seconds; a timeout or a failed navigation throws.
   Task waitLoad=await Task.WhenAny(loaded.Task,Task.Delay(20000));
   if(waitLoad!=loaded.Task||!await loaded.Task)throw new Exception("טעינת המדבקה נכשלה");
   CoreWebView2PrintSettings settings=core.Environment.CreatePrintSettings();settings.PrinterName=job["printer"];settings.ShouldPrintBackgrounds=true;settings.ShouldPrintHeaderAndFooter=false;
   settings.MarginTop=settings.MarginBottom=settings.MarginLeft=settings.MarginRight=0;string profile=job["profile"];bool a4=profile=="a4_8";
   // Sizes are in inches, mm / 25.4. Profile a4_8 gives 210×297 mm, thermal_100x75 gives 100×75
   // mm, and any other profile gives 100×150 mm, which is 3.94×5.91 in.
   settings.MediaSize=CoreWebView2PrintMediaSize.Custom;settings.PageWidth=(a4?210:100)/25.4;settings.PageHeight=(a4?297:profile=="thermal_100x75"?75:150)/25.4;
   CoreWebView2PrintStatus status=await core.PrintAsync(settings);
   // Any status other than Succeeded fails the job with that status name.
   if(status!=CoreWebView2PrintStatus.Succeeded)throw new Exception("המדפסת לא קיבלה את העבודה: "+status);
  }
  finally{core.WebResourceRequested-=serveLabel;core.NavigationCompleted-=done;}
 }
}
