/*
 * Runs wallpaper work in a child copy of the app host and trades requests and replies with it over
 * a named pipe. SendAsync starts the child and pipe on demand, but only for a Load or Diagnose
 * request. The pipe, process and job fields are shared state that IsAlive checks. Any failure in
 * SendAsync calls DisposeAsync, which clears all three, so the next Load starts a new worker.
 */
using SydaFen.WallpaperRuntime;
using System.Diagnostics;
using System.IO.Pipes;
namespace SydaFen.Services.Wallpaper;
/// <summary>
/// The caller's token is linked to a limit of 14 seconds for Load or Diagnose and 4 seconds
/// otherwise, which also bounds the wait for the child to connect. The child gets the pipe name,
/// this process's id and its UTC start ticks, and is added to the job.
/// </summary>
sealed class WallpaperWorkerClient:IWallpaperWorker,IAsyncDisposable{NamedPipeServerStream? _pipe;Process? _process;WallpaperJob? _job;public bool IsAlive=>_process is{HasExited:false}&&_pipe?.IsConnected==true;public async Task<WallpaperReply> SendAsync(WallpaperRequest request,CancellationToken token){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(request.Operation is "Load" or "Diagnose"?TimeSpan.FromSeconds(14):TimeSpan.FromSeconds(4));try{if(_process==null){if(request.Operation is not("Load"or"Diagnose"))return new(WallpaperState.Stopped,"","","",0,"",null,null,0);var name="MomiDeskWallpaper-"+Guid.NewGuid().ToString("N"); _pipe=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous); var host=Environment.ProcessPath ?? throw new IOException("No app host"); if(!OperatingSystem.IsWindows()||!Path.GetExtension(host).Equals(".exe",StringComparison.OrdinalIgnoreCase)||Path.GetFileNameWithoutExtension(host).Equals("dotnet",StringComparison.OrdinalIgnoreCase)) throw new PlatformNotSupportedException("Use the Windows app host"); var psi=new ProcessStartInfo(host){UseShellExecute=false,CreateNoWindow=true}; using(var parent=Process.GetCurrentProcess()){foreach(var p in new[]{"--wallpaper-worker",name,Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),parent.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)})psi.ArgumentList.Add(p); _process=Process.Start(psi) ?? throw new IOException("Worker start failed"); _job=new WallpaperJob(_process.Handle);await _pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);}} if(!IsAlive)throw new IOException("Wallpaper worker exited"); await WallpaperProtocol.WriteAsync(_pipe,request,timeout.Token).ConfigureAwait(false); return await WallpaperProtocol.ReadAsync<WallpaperReply>(_pipe,timeout.Token).ConfigureAwait(false);}catch{await DisposeAsync().ConfigureAwait(false);throw;}}
/// <summary>
/// The fields are cleared before any waiting, so a second call finds nothing left to release.
/// </summary>
public async ValueTask DisposeAsync(){ _pipe?.Dispose(); _pipe=null; var p=_process;_process=null; var job=_job;_job=null; if(p==null){job?.Dispose();return;}
// The worker gets one second to exit after its pipe is closed and is then killed; the job and
// process handle are released either way.
try{if(!p.HasExited){using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(1));try{await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false);}catch(OperationCanceledException){ if(!p.HasExited)p.Kill();}}}catch(InvalidOperationException){ }catch(System.ComponentModel.Win32Exception){ }finally{job?.Dispose();p.Dispose();}}}
