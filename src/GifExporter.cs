/*
 * Writes the chosen JPEG frames of a capture into a per-run pending folder and encodes them into a
 * GIF with an external FFmpeg process. The GIF is copied to a timestamped file in the output
 * directory and, if a webhook is set, posted to it. MakeGif reruns the encoder at narrower widths
 * from NextWidth until the file fits the byte limit. If the upload is refused with 413, the GIF is
 * rebuilt once against a smaller limit and sent again. The pending folder is deleted only after
 * the local GIF exists, so a failed or cancelled run leaves its frames and a recovery note behind.
 */
namespace ValheimDiscordGifs;
using System;using System.Diagnostics;using System.IO;using System.Net.Http;using System.Threading;using System.Threading.Tasks;

internal static class GifExporter{
 public static async Task Run(GifExportJob job,Action<string>notify,CancellationToken token,Func<HttpMessageHandler> createUploadHandler=null){
  Directory.CreateDirectory(job.OutputDirectory);
  // The stamp is eight digits, six digits, three digits and six lowercase hex characters, which
  // matches the pattern GifRetention uses to find generated GIFs to delete.
  string stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6);
  string work=Path.Combine(job.OutputDirectory,"pending-"+stamp);Directory.CreateDirectory(work);
  string local=Path.Combine(job.OutputDirectory,stamp+".gif");bool localReady=false;
  try{
   File.WriteAllText(Path.Combine(work,"RECUPERAR.txt"),"Captura nao finalizada. Quadros JPEG preservados.\nFPS="+job.Fps+"\nDuracao="+GifMath.Number(job.Duration));
   // Resample returns indexes into job.Frames, and they are written as frame00000.jpg,
   // frame00001.jpg and so on, matching the frame%05d.jpg input that MakeGif passes to the
   // encoder.
   int[] selected=GifMath.Resample(job.Frames,job.Start,job.Duration,job.Fps);
   for(int i=0;i<selected.Length;i++){token.ThrowIfCancellationRequested();File.WriteAllBytes(Path.Combine(work,"frame"+i.ToString("D5")+".jpg"),job.Frames[selected[i]].Jpeg);}
   // The encoder check comes after the frames are written, so a missing executable still leaves
   // the capture on disk.
   if(!File.Exists(job.Ffmpeg)){notify("FFmpeg ausente. Captura preservada em "+work+". Reinicie o jogo para preparar o codificador automaticamente.");return;}
   Stopwatch preparation=Stopwatch.StartNew();notify("Preparando GIF...");
   // localReady turns true only after the copy succeeds; it picks the catch messages and gates
   // deletion of the pending folder.
   File.Copy(await MakeGif(job,work,job.Limit,token).ConfigureAwait(false),local,false);localReady=true;
   if(string.IsNullOrWhiteSpace(job.Webhook)){notify("GIF salvo no PC: "+local);return;}
   Uri target;try{target=GifMath.Webhook(job.Webhook);}catch(ArgumentException){notify("Webhook invalido. GIF salvo no PC: "+local);return;}
   notify("Enviando o GIF salvo ao Discord (preparo: "+preparation.Elapsed.TotalSeconds.ToString("0.0")+" s)...");
   using(HttpMessageHandler handler=createUploadHandler==null?new HttpClientHandler{AllowAutoRedirect=false}:createUploadHandler())
   using(HttpClient client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(job.TimeoutSeconds)})
   {
    int code=await DiscordUpload.Send(client,target,local,job.Limit,job.Player,job.Reason,token,job.WebhookName,job.MessageTemplate,job.AvatarUrl,job.Footer).ConfigureAwait(false);
    // Example: with a limit of 8,000,000 bytes and a local file of 6,000,000, the new limit is
    // min(4,000,000, 3,000,000) = 3,000,000. The re-encode starts again from the full frame width,
    // and the smaller GIF overwrites the local file.
    if(code==413){notify("Discord recusou o tamanho. Reduzindo o mesmo GIF...");long smaller=Math.Max(1,Math.Min(job.Limit/2,new FileInfo(local).Length/2));File.Copy(await MakeGif(job,work,smaller,token).ConfigureAwait(false),local,true);code=await DiscordUpload.Send(client,target,local,smaller,job.Player,job.Reason,token,job.WebhookName,job.MessageTemplate,job.AvatarUrl,job.Footer).ConfigureAwait(false);}
    notify(code>=200&&code<300?"GIF enviado ao Discord e salvo no PC ("+preparation.Elapsed.TotalSeconds.ToString("0.0")+" s).":"Discord retornou HTTP "+code+". GIF salvo no PC: "+local);
   }
  }catch(OperationCanceledException){notify(localReady?"Envio cancelado; GIF salvo no PC.":"Exportacao interrompida; captura preservada em "+work);}
  catch(Exception exception){notify("Nao foi possivel finalizar ("+exception.GetType().Name+"). "+(localReady?"GIF salvo: "+local:"Captura preservada: "+work));}
  finally{if(localReady){try{string root=Path.GetFullPath(job.OutputDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string temp=Path.GetFullPath(work);if(temp.StartsWith(root,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(temp)=="pending-"+stamp)Directory.Delete(temp,true);}catch{}}}
 }

 internal static async Task<string> MakeGif(GifExportJob job,string work,long limit,CancellationToken token){
  int width=job.Frames[0].Width;
  string output=Path.Combine(work,"preview.gif");
  while(true){
   string filter=Filter(width,job.Fps,job.Flip);
   string args="-hide_banner -nostdin -y -loglevel warning -framerate "+job.Fps+" -i frame%05d.jpg -filter_complex \""+filter+"\" -an -t "+GifMath.Number(job.Duration)+" -loop 0 preview.gif";
   if(await Process(work,job.Ffmpeg,args,token).ConfigureAwait(false)!=0)throw new InvalidOperationException("Falha ao gerar GIF.");
   // An empty output counts as not fitting, so it triggers another pass at a smaller width.
   long size=new FileInfo(output).Length;if(size>0&&size<=limit)return output;
   int next=NextWidth(width,size,limit);
   // Once NextWidth can no longer shrink the width, the loop exits and the limit error is thrown.
   if(next>=width)break;width=next;
  }
  throw new InvalidOperationException("GIF excede limite.");
 }

 /// <summary>
 /// Example: width 640, 9,000,000 bytes and a limit of 8,000,000 gives a ratio of 0.889, capped at
 /// 0.8, so 640 × 0.894 × 0.9 ≈ 515, rounded down to even 514. Widths at or below 160 come back
 /// unchanged.
 /// </summary>
 internal static int NextWidth(int width,long bytes,long limit){
  int floor=Math.Min(width,160);if(bytes<=0||limit<=0||width<=floor)return width;
  double ideal=width*Math.Sqrt(Math.Min(.8,(double)limit/bytes))*.9;
  return Math.Max(floor,Math.Min(width-2,((int)ideal/2)*2));
 }
 /// <summary>
 /// The split builds one palette from the whole clip and then maps the frames to it; -2 keeps the
 /// height even and the aspect ratio unchanged.
 /// </summary>
 internal static string Filter(int width,int fps,bool flip){return (flip?"vflip,":"")+"fps="+fps+",scale="+width+":-2:flags=lanczos,split[a][b];[a]palettegen=max_colors=256:reserve_transparent=0:stats_mode=full[p];[b][p]paletteuse=dither=bayer:bayer_scale=3:diff_mode=rectangle";}
 private static async Task<int> Process(string directory,string exe,string args,CancellationToken token){
  using(Process p=new Process{StartInfo=new ProcessStartInfo(exe,args){WorkingDirectory=directory,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardError=true}}){
   // stderr is read while the process runs so a full pipe cannot stall the encoder, and the output
   // is appended to encoder.log.
   p.Start();Task<string>stderr=p.StandardError.ReadToEndAsync();Stopwatch watch=Stopwatch.StartNew();
   // The process is polled every 100 ms and times out after 120 seconds; the finally block kills
   // it if it is still running.
   try{while(!p.WaitForExit(0)){token.ThrowIfCancellationRequested();if(watch.Elapsed.TotalSeconds>120)throw new TimeoutException();await Task.Delay(100,token).ConfigureAwait(false);}
   File.AppendAllText(Path.Combine(directory,"encoder.log"),await stderr.ConfigureAwait(false));return p.ExitCode;}
   finally{if(!p.HasExited){try{p.Kill();}catch{}}}
  }
 }
}
