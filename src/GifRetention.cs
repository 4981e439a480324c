/*
 * Deletes GIFs at the top level of a directory whose names fit the exporter's stamp pattern and
 * whose last write is at least 30 minutes before utcNow, and returns how many it removed.
 */
namespace ValheimDiscordGifs;
using System;using System.IO;using System.Text.RegularExpressions;using System.Threading;

internal static class GifRetention{
 private static readonly Regex GeneratedGif=new Regex(@"^\d{8}-\d{6}-\d{3}-[0-9a-f]{6}(?:-discord|-menor)?\.gif$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 public static int DeleteExpired(string directory,DateTime utcNow,CancellationToken token){
  if(!Directory.Exists(directory))return 0;
  DateTime cutoff=utcNow.ToUniversalTime().AddMinutes(-30);int deleted=0;
  foreach(string file in Directory.EnumerateFiles(directory,"*",SearchOption.TopDirectoryOnly)){
   token.ThrowIfCancellationRequested();string name=Path.GetFileName(file);
   if(!GeneratedGif.IsMatch(name))continue;
   try{
    // Reparse points and files that raise IO or access errors are skipped.
    if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)continue;
    // A file written exactly at the cutoff is deleted.
    if(File.GetLastWriteTimeUtc(file)>cutoff)continue;
    File.Delete(file);deleted++;
   }catch(IOException){}catch(UnauthorizedAccessException){}
  }
  return deleted;
 }
}
