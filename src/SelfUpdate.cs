using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
partial class Updater{
/// <summary>
/// Check starts the new exe as a helper with --self-update "target" pid; HandleHelper, in that
/// helper, waits for the old process, copies itself over the target and starts it.
/// </summary>
static class SelfUpdate{
public static Task<bool>Check(){return Task.Run(delegate{var notice=Notice("updater");if(new Version(Field(notice,"version"))<=typeof(Updater).Assembly.GetName().Version)return false;
var bytes=Download(Server+"downloads/"+Field(notice,"file"),20000000);if(Hash(bytes)!=Field(notice,"sha256"))throw new Exception("Контрольная сумма пакета не совпала.");
string helper=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".exe");File.WriteAllBytes(helper,bytes);Process.Start(helper,"--self-update \""+Application.ExecutablePath+"\" "+Process.GetCurrentProcess().Id);return true;});}
public static bool HandleHelper(string[]args){if(args.Length<2||args[1]!="--self-update")return false;
try{Process.GetProcessById(int.Parse(args[3])).WaitForExit();}catch(ArgumentException){}File.Copy(Application.ExecutablePath,args[2],true);Process.Start(args[2]);return true;}
}
}
