/*
 * Tests drive the Updater window headlessly: each one lays out extension folders and config files
 * under a temporary root, builds an Updater, clicks its controls by their visible text and pumps
 * the message loop until background work ends. Private fields and methods are reached through
 * reflection by exact name. A static HTTP listener shares the Served table with the tests and
 * counts requests. Tests run one at a time because they share that table, the port and
 * process-wide environment variables.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.IO.Compression;using System.Linq;using System.Net;using System.Reflection;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Windows.Forms;using Microsoft.Win32;using Xunit;
[assembly:CollectionBehavior(DisableTestParallelization=true)]
// Each test has its own LocalApplicationData ($XDG_DATA_HOME); the release files are served here on
// 127.0.0.1, their notices signed with a key of the test's own, so the program refuses them.
public class Tests:IDisposable{
/// <summary>
/// Served maps a URL path to the bytes returned for it. requests counts every request the listener
/// thread handles, hits and misses alike, so a test can prove that no network call was made.
/// </summary>
static readonly Dictionary<string,byte[]>Served=new Dictionary<string,byte[]>();static int requests;static readonly RSACryptoServiceProvider Key=new RSACryptoServiceProvider(2048);
/// <summary>
/// Runs once, before any test. It prepends the stubs folder with a ':' separator, so programs
/// started by name resolve there before the system ones.
/// </summary>
static Tests(){Environment.SetEnvironmentVariable("UPDATE_SERVER","http://127.0.0.1:8766/");Environment.SetEnvironmentVariable("PATH",Path.GetFullPath("../../../../stubs")+":"+Environment.GetEnvironmentVariable("PATH"));
// Paths missing from Served get a 404 and an empty body. The thread is a background thread, so its
// endless loop never keeps the test process alive.
var listener=new HttpListener();listener.Prefixes.Add("http://127.0.0.1:8766/");listener.Start();new Thread(delegate(){while(true){var c=listener.GetContext();requests++;byte[]b;if(Served.TryGetValue(c.Request.Url.AbsolutePath,out b))c.Response.OutputStream.Write(b,0,b.Length);else c.Response.StatusCode=404;c.Response.Close();}}){IsBackground=true}.Start();}
/// <summary>
/// xUnit builds a new instance for every test, so each test gets a fresh GUID-named root. Config
/// gives the path of a file in the program's data folder under that root.
/// </summary>
readonly string root=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));string Config(string name){return Path.Combine(root,"TorleVex",name);}
/// <summary>
/// The data folder is created first, because tests write config files into it before constructing
/// an Updater.
/// </summary>
public Tests(){Directory.CreateDirectory(Path.Combine(root,"TorleVex"));Environment.SetEnvironmentVariable("XDG_DATA_HOME",root);}
public void Dispose(){Directory.Delete(root,true);}
/// <summary>
/// Built by plain concatenation with no escaping, so the arguments must not contain quotes or
/// backslashes.
/// </summary>
static string Manifest(string name,string version,string key){return "{\"name\":\""+name+"\",\"version\":\""+version+"\",\"key\":\""+key+"\"}";}
/// <summary>
/// Every extension gets key "K". Calling this again on an existing name only rewrites its manifest,
/// which is how a later check sees a changed title.
/// </summary>
string Extension(string name,string version,string title="Клик Админ"){string dir=Path.Combine(root,name);Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,"manifest.json"),Manifest(title,version,"K"));return dir;}
static string Version(string dir){return Regex.Match(File.ReadAllText(Path.Combine(dir,"manifest.json")),"version\":\"([^\"]+)").Groups[1].Value;}
/// <summary>
/// The signature covers the exact JSON bytes, using SHA-256 with the test key.
/// </summary>
static void Serve(string name,string json){var bytes=Encoding.UTF8.GetBytes(json);Served["/updates/"+name+".json"]=bytes;Served["/updates/"+name+".sig"]=Key.SignData(bytes,"SHA256");}
/// <summary>
/// Arguments alternate between entry name and content, so Zip("a","1","b","2") yields two entries.
/// The array is read only after the archive is disposed, once its central directory has been
/// written.
/// </summary>
static byte[]Zip(params string[]entries){var memory=new MemoryStream();using(var zip=new ZipArchive(memory,ZipArchiveMode.Create))for(int i=0;i<entries.Length;i+=2)using(var w=new StreamWriter(zip.CreateEntry(entries[i]).Open()))w.Write(entries[i+1]);return memory.ToArray();}
/// <summary>
/// Field and method names must match the private members exactly, or the lookup returns null and
/// the call throws.
/// </summary>
static T Get<T>(Updater w,string field){return (T)typeof(Updater).GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(w);}
static object Call(object w,string method,params object[]args){return typeof(Updater).GetMethod(method,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(w,args);}
/// <summary>
/// Searches depth-first, checking the control itself before its children. Returns the first match,
/// or null if there is none.
/// </summary>
static Control Find(Control c,string text){return c.Text==text?c:c.Controls.Cast<Control>().Select(x=>Find(x,text)).FirstOrDefault(x=>x!=null);}
/// <summary>
/// Calling OnClick directly raises Click even when the form was never shown.
/// </summary>
static void Click(Control c){typeof(Control).GetMethod("OnClick",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(c,new object[]{EventArgs.Empty});}
/// <summary>
/// Waits for at most 2000 rounds of 10 ms, about 20 seconds. It pumps messages each round so
/// UI-thread continuations can finish, and fails if the condition is still false.
/// </summary>
static void Wait(Func<bool>done){for(int i=0;i<2000&&!done();i++){Application.DoEvents();Thread.Sleep(10);}Assert.True(done());}
static T Wait<T>(Task<T>task){Wait(()=>task.IsCompleted);return task.Result;}
static string Status(Updater w){return Get<Label>(w,"status").Text;}

[Fact]public void StartFinishesOrRollsBackAnInterruptedSwapBeforeTheWindowOpens(){
// Simulates an interrupted swap: the current folder is missing, staging holds 1.1 and backup holds
// 1.0.
string ext=Path.Combine(root,"ext");Extension("ext.backup","1.0");Extension("ext.stage","1.1");File.WriteAllText(Config("folder.txt"),ext);
File.WriteAllText(Config("transaction.json"),"{\"current\":\""+ext+"\",\"staging\":\""+ext+".stage\",\"backup\":\""+ext+".backup\"}");
// The constructor alone completes the swap: staging becomes current, the journal is deleted and
// the folder is shown.
var w=new Updater();Assert.Equal("1.1",Version(ext));Assert.False(File.Exists(Config("transaction.json")));Assert.NotNull(Find(w,ext));
foreach(var text in new[]{"Выбрать папку","Проверить версию","Обновить сейчас","Найти в браузерах","Открыть журнал","Автообновление в фоне и запуск вместе с Windows"})Assert.NotNull(Find(w,text));
Directory.Delete(ext,true);File.WriteAllText(Config("transaction.json"),"{\"current\":\""+ext+"\",\"staging\":\""+ext+".stage\",\"backup\":\""+ext+".backup\"}");
typeof(Updater).GetNestedType("Transaction",BindingFlags.NonPublic).GetMethod("Recover").Invoke(null,new object[]{Config("transaction.json")});Assert.Equal("1.0",Version(ext));Assert.False(File.Exists(Config("transaction.json")));}

[Fact]public void FindInBrowsersKeepsEachValidFolderOnce(){
var w=new Updater();Assert.StartsWith("Папку автоматически найти не удалось",Status(w));
// Writes a preferences file with an empty "packed" entry plus one entry per path under
// extensions.settings.
Action<string,string[]>prefs=(file,paths)=>{file=Path.Combine(root,file);Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllText(file,"{\"extensions\":{\"settings\":{\"packed\":{}"+string.Concat(paths.Select((p,i)=>",\"e"+i+"\":{\"path\":\""+p+"\"}"))+"}}}");};
// good appears in two profiles, and other carries a different title, so the only valid result is
// good, counted once.
string good=Extension("good","1.0");prefs("Google/Chrome/User Data/Default/Preferences",new[]{good,Extension("other","1.0","Другое")});prefs("Microsoft/Edge/User Data/Profile 1/Secure Preferences",new[]{good});
// A malformed preferences file must not stop the search.
Directory.CreateDirectory(Path.Combine(root,"Yandex/YandexBrowser/User Data/Default"));File.WriteAllText(Path.Combine(root,"Yandex/YandexBrowser/User Data/Default/Preferences"),"{");
Click(Find(w,"Найти в браузерах"));Assert.Equal(good,Get<TextBox>(w,"folder").Text);Assert.Equal(good,File.ReadAllText(Config("folder.txt")));
// A second valid folder means two distinct candidates, so nothing is chosen and the status reports
// several.
prefs("Yandex/YandexBrowser/User Data/Default/Secure Preferences",new[]{Extension("second","1.0")});Click(Find(w,"Найти в браузерах"));Assert.StartsWith("Найдено несколько папок",Status(w));}

[Fact]public void CheckRefusesANoticeNotSignedByTheMaker(){
string ext=Extension("ext","1.0");File.WriteAllText(Config("folder.txt"),ext);var w=new Updater();Serve("latest","{\"version\":\"1.1\",\"file\":\"draterio-admin-1.1.zip\",\"sha256\":\"00\"}");
Click(Find(w,"Проверить версию"));Wait(()=>!Get<bool>(w,"busy"));Assert.Equal("Подпись обновления недействительна.",Status(w));Assert.False(Get<bool>(w,"updateAvailable"));
// The title no longer matches, so the folder is refused before any request, leaving the count
// unchanged.
Extension("ext","1.0","Другое");int before=requests;Click(Find(w,"Проверить версию"));Wait(()=>!Get<bool>(w,"busy"));Assert.Equal("Это не папка расширения Клик Админ.",Status(w));Assert.Equal(before,requests);}

[Fact]public void UpdateNowChecksThenChecksSelfLast(){
string ext=Extension("ext","1.0");File.WriteAllText(Config("folder.txt"),ext);var w=new Updater();Serve("latest","{\"version\":\"1.1\",\"file\":\"draterio-admin-1.1.zip\",\"sha256\":\"00\"}");Serve("updater","{\"version\":\"9.0\",\"file\":\"TorleVex.exe\",\"sha256\":\"00\"}");
// Even though the extension check fails, the self-update step still runs and logs its prefix.
Click(Find(w,"Обновить сейчас"));Wait(()=>File.Exists(Config("updater.log"))&&File.ReadAllText(Config("updater.log")).Contains("Самообновление"));
// A refused update leaves no leftover working folders beside the extension.
Assert.Equal("Подпись обновления недействительна.",Status(w));Assert.Equal("1.0",Version(ext));Assert.Empty(Directory.GetDirectories(root,"ext.draterio*"));}

[Fact]public async Task ManualUpdateFlowInstallsOnlyAfterASuccessfulCheckAndChecksSelfLast(){
// Each tuple holds the check result, the availability flag and the expected call order. Install
// needs both flags true, and self always runs last.
foreach(var c in new[]{Tuple.Create(true,true,"check install self"),Tuple.Create(true,false,"check self"),Tuple.Create(false,true,"check self")}){var calls=new List<string>();
await ManualUpdateFlow.Run(()=>{calls.Add("check");return Task.FromResult(c.Item1);},()=>c.Item2,()=>{calls.Add("install");return Task.FromResult(true);},()=>{calls.Add("self");return Task.FromResult(false);});Assert.Equal(c.Item3,string.Join(" ",calls));}}

[Fact]public void InstallSwapsInAVerifiedPackageAndRefusesOthersBeforeTheSwap(){
string ext=Extension("ext","1.0");File.WriteAllText(Config("folder.txt"),ext);var w=new Updater();
// A null sha is replaced by the package's real lowercase hex SHA-256.
Func<byte[],string,string>install=(zip,sha)=>{Served["/downloads/draterio-admin-1.1.zip"]=zip;sha=sha??BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-","").ToLowerInvariant();
// Setting the private release field skips the check step, and the helper then returns the status
// text.
typeof(Updater).GetField("release",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(w,new Dictionary<string,object>{{"version","1.1"},{"file","draterio-admin-1.1.zip"},{"sha256",sha}});Wait((Task<bool>)Call(w,"Install"));return Status(w);};
var good=Zip("manifest.json",Manifest("Клик Админ","1.1","K"),"js/","","js/bg.js","x");
// The three refusals: checksum "00", an entry escaping with "../", and a changed key "L".
foreach(var c in new[]{Tuple.Create(good,"00","Контрольная сумма пакета не совпала."),Tuple.Create(Zip("manifest.json",Manifest("Клик Админ","1.1","K"),"../evil.js","x"),(string)null,"Недопустимый путь в архиве."),Tuple.Create(Zip("manifest.json",Manifest("Клик Админ","1.1","L")),(string)null,"Ключ расширения изменился")}){
// Each refusal keeps 1.0, removes its staging folder and leaves the update still offered.
Assert.Contains(c.Item3,install(c.Item1,c.Item2));Assert.Equal("1.0",Version(ext));Assert.Empty(Directory.GetDirectories(root,"ext.draterio-stage-*"));Assert.True(Get<bool>(w,"updateAvailable"));}
// On success the status holds the backup path after the "Резервная копия: " marker.
string backup=install(good,null).Split(new[]{"Резервная копия: "},StringSplitOptions.None)[1];
Assert.Equal("1.1",Version(ext));Assert.True(File.Exists(Path.Combine(ext,"js","bg.js")));Assert.Equal("1.0",Version(backup));Assert.Equal(ext,File.ReadAllText(Config("folder.txt")));Assert.Contains("Установлена версия 1.1",File.ReadAllText(Config("updater.log")));Assert.False(File.Exists(Config("transaction.json")));}

[Fact]public void AutomaticModeBoxDrivesTheMarkerAndTheRunValue(){
var w=new Updater();var box=(CheckBox)Find(w,"Автообновление в фоне и запуск вместе с Windows");Func<object>run=()=>{using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))return key.GetValue("DraterioAdminUpdater");};
// Unchecking writes the manual-mode marker and removes the Run value. Checking deletes the marker
// and registers the quoted executable with --tray.
box.Checked=false;Assert.True(File.Exists(Config("manual-mode")));Assert.Null(run());
box.Checked=true;Assert.False(File.Exists(Config("manual-mode")));Assert.Equal("\""+Application.ExecutablePath+"\" --tray",run());}

[Fact]public void CloseHidesToTheTrayAndExitCloses(){
// With the marker present, closing hides the window instead of disposing it.
File.WriteAllText(Config("manual-mode"),"1");var w=new Updater();w.Show();Application.DoEvents();w.Close();Application.DoEvents();Assert.False(w.Visible);Assert.False(w.IsDisposed);
Get<NotifyIcon>(w,"tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i=>i.Text=="Выход").PerformClick();Application.DoEvents();Assert.True(w.IsDisposed);}

[Fact]public void LogOpensInNotepadAndRotatesPastAMillionBytes(){
// Opening the log when none exists first creates it with placeholder text.
var w=new Updater();Click(Find(w,"Открыть журнал"));Assert.Equal("Пока нет событий.",File.ReadAllText(Config("updater.log")));
// 1,000,001 bytes is just over the limit, so the next entry rotates the log into a second file and
// starts a fresh one ending with that entry.
File.WriteAllText(Config("updater.log"),new string('x',1000001));Call(w,"Log","новое");Assert.Equal(2,Directory.GetFiles(Path.Combine(root,"TorleVex"),"updater.log*").Length);Assert.EndsWith("новое"+Environment.NewLine,File.ReadAllText(Config("updater.log")));}

[Fact]public void SelfUpdateRefusesAnUnsignedNoticeAndTheHelperReplacesItsTarget(){
// A refused self-update returns false, leaves the window open and logs a prefixed reason.
var w=new Updater();Serve("updater","{\"version\":\"9.0\",\"file\":\"TorleVex.exe\",\"sha256\":\"00\"}");Assert.False(Wait((Task<bool>)Call(w,"CheckSelf")));Assert.False(w.IsDisposed);Assert.Contains("Самообновление: Подпись обновления недействительна.",File.ReadAllText(Config("updater.log")));
// Without --self-update the helper returns false, so a normal start carries on.
var helper=typeof(Updater).GetNestedType("SelfUpdate",BindingFlags.NonPublic).GetMethod("HandleHelper");Assert.False((bool)helper.Invoke(null,new object[]{new[]{"TorleVex.exe","--tray"}}));
// The process has already exited, so its Id names a process that is gone.
string target=Path.Combine(root,"TorleVex.exe");File.WriteAllText(target,"old");var gone=Process.Start("true");gone.WaitForExit();
Assert.True((bool)helper.Invoke(null,new object[]{new[]{"TorleVex.exe","--self-update",target,gone.Id.ToString()}}));Assert.Equal(File.ReadAllBytes(Application.ExecutablePath),File.ReadAllBytes(target));}
}
