/*
 * Acts as a stdio proxy: reads a JSON config beside the executable, requires exactly five absolute
 * paths, and starts one child. If the first subcommand is app-server, node runs the owner path
 * with binary, relay and registry options before the original arguments; otherwise the binary gets
 * them unchanged. Console streams are piped through and the child's exit code returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class GoalStdioProxy {
 public static int Main(string[] args){
  // Any failure, including a bad config, prints only the exception type name and returns 1.
  try { return Run(args).GetAwaiter().GetResult(); }
  catch (Exception e) { Console.Error.WriteLine("GoalStdioProxy: "+e.GetType().Name); return 1; }
 }

 static async Task<int> Run(string[] args){
  var configPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"GoalStdioProxy.json");
  var config=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(configPath));
  string[] required={"node","binary","owner","relay","registryDirectory"};
  if(config.Count!=required.Length || required.Any(k=>!config.ContainsKey(k)||!Absolute(config[k])))throw new InvalidDataException("Absolute paths required");
  // Full paths compared case-insensitively keep the proxy from launching its own assembly.
  if(Path.GetFullPath(config["binary"]).Equals(Path.GetFullPath(typeof(GoalStdioProxy).Assembly.Location),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Recursive binary");
  bool appServer=Command(args)=="app-server";
  string[] childArgs=appServer?new string[]{config["owner"],"--binary",config["binary"],"--helper",config["relay"],"--registry",config["registryDirectory"],"--"}.Concat(args).ToArray():args;
  var startInfo=new ProcessStartInfo(appServer?config["node"]:config["binary"],string.Join(" ",childArgs.Select(Quote)))
   {UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Directory.GetCurrentDirectory(),RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
  using(var child=Process.Start(startInfo)){
   var input=Task.Run(()=>CopyInput(Console.OpenStandardInput(),child.StandardInput.BaseStream));
   var output=Task.Run(()=>child.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput()));
   var error=Task.Run(()=>child.StandardError.BaseStream.CopyToAsync(Console.OpenStandardError()));
   // The input copy is not awaited, so returning never waits for console stdin to end.
   await Task.Run(()=>child.WaitForExit()); await Task.WhenAll(output,error); GC.KeepAlive(input);
   return child.ExitCode;
  }
 }

 static async Task CopyInput(Stream input,Stream output){
  var data=new byte[65536]; int count;
  // Flushing each chunk forwards input at once; closing signals end of input, and closed-pipe
  // errors end the copy quietly.
  try { while((count=await input.ReadAsync(data,0,data.Length))>0){await output.WriteAsync(data,0,count);await output.FlushAsync();}output.Close();}catch(IOException){}catch(ObjectDisposedException){}
 }

 /// <summary>
 /// Roots of "\dir" and "C:dir" are "\" and "C:", too short, while "C:\dir" passes.
 /// </summary>
 static bool Absolute(string value){ return !string.IsNullOrEmpty(value)&&Path.IsPathRooted(value)&&Path.GetPathRoot(value).Length>2; }
 static string Command(string[] args){
  var takes=new[]{"-c","--config","-p","--profile","-C","--cd","-m","--model","-s","--sandbox","-a","--ask-for-approval","--enable","--disable","--add-dir","--local-provider","-i","--image"};
  // Listed options consume the next argument, so "-m x app-server" returns app-server.
  for(int i=0;i<args.Length;i++){if(takes.Contains(args[i])){i++;continue;}if(args[i]=="--"){return i+1<args.Length?args[i+1]:null;}if(!args[i].StartsWith("-",StringComparison.Ordinal))return args[i];}return null;
 }
 static string Quote(string value){
  // Backslashes double only before a quote or the closing quote: a"b\ becomes "a\"b\\".
  var text=new StringBuilder("\""); int slashes=0; foreach(char c in value){if(c=='\\')slashes++;else{if(c=='"')text.Append('\\',slashes*2+1);else text.Append('\\',slashes);text.Append(c);slashes=0;}} return text.Append('\\',slashes*2).Append('"').ToString();
 }
}
