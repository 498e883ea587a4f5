// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2) where it cannot run: it renders nothing, serves a
// navigation from the WebResourceRequested handlers and hands the served page to the CUPS queue with lp.
#pragma warning disable 67 // the events that nothing raises here
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
 public enum CoreWebView2WebResourceContext{All}
 public enum CoreWebView2PermissionState{Default,Allow,Deny}
 public enum CoreWebView2PrintMediaSize{Default,Custom}
 public enum CoreWebView2PrintStatus{Succeeded,PrinterUnavailable,OtherError}
 /// <summary>
 /// Only holds the values: each defaults to false here and nothing reads them, while in WebView2
 /// all three default to true and control script, host objects and web messages.
 /// </summary>
 public sealed class CoreWebView2Settings{public bool IsScriptEnabled{get;set;}public bool AreHostObjectsAllowed{get;set;}public bool IsWebMessageEnabled{get;set;}}
 public sealed class CoreWebView2PrintSettings
 {
  public string PrinterName{get;set;}public bool ShouldPrintBackgrounds{get;set;}public bool ShouldPrintHeaderAndFooter{get;set;}public CoreWebView2PrintMediaSize MediaSize{get;set;}
  public double MarginTop{get;set;}public double MarginBottom{get;set;}public double MarginLeft{get;set;}public double MarginRight{get;set;}public double PageWidth{get;set;}public double PageHeight{get;set;}
 }
 public sealed class CoreWebView2WebResourceRequest{public string Uri{get;internal set;}}
 public sealed class CoreWebView2WebResourceResponse{public Stream Content{get;internal set;}public int StatusCode{get;internal set;}public string ReasonPhrase{get;internal set;}public string Headers{get;internal set;}}
 public sealed class CoreWebView2WebResourceRequestedEventArgs:EventArgs{public CoreWebView2WebResourceRequest Request{get;internal set;}public CoreWebView2WebResourceResponse Response{get;set;}}
 public sealed class CoreWebView2NavigationCompletedEventArgs:EventArgs{public bool IsSuccess{get;internal set;}}
 public sealed class CoreWebView2NewWindowRequestedEventArgs:EventArgs{public bool Handled{get;set;}}
 public sealed class CoreWebView2PermissionRequestedEventArgs:EventArgs{public CoreWebView2PermissionState State{get;set;}}
 public sealed class CoreWebView2DownloadStartingEventArgs:EventArgs{public bool Cancel{get;set;}}
 public sealed class CoreWebView2Environment
 {
  public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,string userDataFolder){Directory.CreateDirectory(userDataFolder);return Task.FromResult(new CoreWebView2Environment());}
  public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content,int statusCode,string reasonPhrase,string headers){return new CoreWebView2WebResourceResponse{Content=content,StatusCode=statusCode,ReasonPhrase=reasonPhrase,Headers=headers};}
  public CoreWebView2PrintSettings CreatePrintSettings(){return new CoreWebView2PrintSettings();}
 }
 public sealed class CoreWebView2
 {
  readonly List<Regex> filters=new List<Regex>();byte[] page=new byte[0];
  internal CoreWebView2(CoreWebView2Environment environment){Environment=environment;}
  public CoreWebView2Environment Environment{get;private set;}public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
  public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
  public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
  public void AddWebResourceRequestedFilter(string uri,CoreWebView2WebResourceContext context){filters.Add(new Regex("^"+Regex.Escape(uri).Replace("\\*",".*")+"$"));}
  /// <summary>
  /// Runs after Navigate returns, on the caller's (UI) thread. Handlers run in the order attached, so the last response
  /// set wins; with no response the navigation fails, as this stand-in never goes to the network.
  /// </summary>
  public void Navigate(string uri)
  {
   SynchronizationContext.Current.Post(delegate
   {
    var e=new CoreWebView2WebResourceRequestedEventArgs{Request=new CoreWebView2WebResourceRequest{Uri=uri}};
    if(filters.Any(f=>f.IsMatch(uri))&&WebResourceRequested!=null)WebResourceRequested(this,e);
    bool ok=e.Response!=null&&e.Response.StatusCode==200;page=new byte[0];
    if(ok&&e.Response.Content!=null)using(var m=new MemoryStream()){e.Response.Content.CopyTo(m);page=m.ToArray();}
    if(NavigationCompleted!=null)NavigationCompleted(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=ok});
   },null);
  }
  /// <summary>
  /// Queues the page on CUPS at the page size in millimetres; the status is whether lp had CUPS accept the job.
  /// </summary>
  public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings settings)
  {
   string file=Path.GetTempFileName();File.WriteAllBytes(file,page);
   // Only PageWidth and PageHeight, in inches as in WebView2, reach lp, whatever MediaSize is.
   // Margins, backgrounds and header and footer are ignored here, while WebView2 applies them and
   // uses the page size only with a Custom media size. For example, 3.937 by 2.953 inches gives
   // Custom.100x75mm.
   string media=string.Format("Custom.{0:0}x{1:0}mm",settings.PageWidth*25.4,settings.PageHeight*25.4);
   return Task.Run(delegate
   {
    var lp=new ProcessStartInfo("lp","-d \""+settings.PrinterName+"\" -o media="+media+" \""+file+"\""){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
    try{using(Process p=Process.Start(lp)){p.StandardOutput.ReadToEnd();p.StandardError.ReadToEnd();p.WaitForExit();return p.ExitCode==0?CoreWebView2PrintStatus.Succeeded:CoreWebView2PrintStatus.PrinterUnavailable;}}
    catch(Exception){return CoreWebView2PrintStatus.OtherError;}
    finally{File.Delete(file);}
   });
  }
 }
}
namespace Microsoft.Web.WebView2.WinForms
{
 using Microsoft.Web.WebView2.Core;
 public class WebView2:Control
 {
  public CoreWebView2 CoreWebView2{get;private set;}
  public Task EnsureCoreWebView2Async(CoreWebView2Environment environment){if(CoreWebView2==null)CoreWebView2=new CoreWebView2(environment);return Task.FromResult(0);}
 }
}
