/*
 * A Windows Forms tray app that keeps a browser extension folder up to date from a release server.
 * Check downloads a signed "latest" notice and compares its version with the folder's
 * manifest.json. It records the result in release and updateAvailable. Install downloads the zip
 * the notice names, checks its SHA-256, extracts it into a sibling staging folder under path and
 * size limits, re-validates it, and hands the current, staging and backup paths to
 * Transaction.Swap along with a journal file. The busy flag, set through SetBusy, keeps Check,
 * Install and CheckSelf from overlapping. Timers drive hourly checks and per-minute installs while
 * auto mode is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Drawing;
partial class Updater:Form{
/// <summary>
/// Built by plain concatenation, so UPDATE_SERVER must end with a slash. Notices are fetched from
/// BaseUrl and packages from Server plus "downloads/".
/// </summary>
static readonly string Server=Environment.GetEnvironmentVariable("UPDATE_SERVER")??"https://release-host.example/",BaseUrl=Server+"updates/";
/// <summary>
/// Per-user state folder holding folder.txt, the manual-mode marker, updater.log and
/// transaction.json.
/// </summary>
string config=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorleVex");
TextBox folder=new TextBox{Width=540};Label status=new Label{Width=610,Height=100,Text="Выберите существующую папку расширения с manifest.json."};
Button check=new Button{Text="Проверить версию",Width=200};Button updateNow=new Button{Text="Обновить сейчас",Width=246};
/// <summary>
/// Check sets release and updateAvailable together, and editing the folder clears both. The exiting
/// flag separates a real exit from hiding to the tray.
/// </summary>
bool updateAvailable;Dictionary<string,object>release;bool busy,exiting;NotifyIcon tray;CheckBox auto=new CheckBox{Text="Автообновление в фоне и запуск вместе с Windows",AutoSize=true};
public Updater(){
    Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
Text="Клик Админ — обновление";Width=660;Height=470;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(15),FlowDirection=FlowDirection.TopDown,WrapContents=false};
Controls.Add(panel);panel.Controls.Add(new Label{Text="Папка установленного расширения",AutoSize=true});panel.Controls.Add(folder);
var b=new Button{Text="Выбрать папку",Width=150};panel.Controls.Add(b);panel.Controls.Add(status);var buttons=new FlowLayoutPanel{Width=610,Height=40};buttons.Controls.Add(check);buttons.Controls.Add(updateNow);panel.Controls.Add(buttons);
panel.Controls.Add(new Label{Text="После установки Клик автоматически перезапустится в браузере.\nАктивные операции завершатся перед перезапуском.",AutoSize=true});
// Recovery of an interrupted swap runs before any other state is read. If it fails, the message is
// shown and rethrown, so the form is never built.
Directory.CreateDirectory(config);try{Transaction.Recover(Path.Combine(config,"transaction.json"));}catch(Exception ex){MessageBox.Show(ex.Message);throw;}
if(File.Exists(Path.Combine(config,"folder.txt")))folder.Text=File.ReadAllText(Path.Combine(config,"folder.txt"));
// Auto mode is the default; only the presence of the manual-mode file turns it off.
panel.Controls.Add(auto);auto.Checked=!File.Exists(Path.Combine(config,"manual-mode"));
tray=new NotifyIcon{Icon=Icon,Text="Клик Админ — обновлятор",Visible=true};var menu=new ContextMenuStrip();
menu.Items.Add("Открыть",null,delegate{Show();WindowState=FormWindowState.Normal;Activate();});
menu.Items.Add("Обновить сейчас",null,async delegate{Show();WindowState=FormWindowState.Normal;Activate();await UpdateNow();});
menu.Items.Add("Выход",null,delegate{exiting=true;Close();});
tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{Show();Activate();};
// A user close only hides the window. The form really closes when exiting is set (the Exit menu
// item or a successful self-update) or when the close reason is not the user, and only then is the
// tray icon disposed.
FormClosing+=delegate(object s,FormClosingEventArgs e){if(!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}else tray.Dispose();};
// Toggling the box creates or deletes the marker file and rewrites the Run entry. The extra
// SetStartup call at construction makes the registry match the stored mode.
auto.CheckedChanged+=delegate{if(auto.Checked){if(File.Exists(Path.Combine(config,"manual-mode")))File.Delete(Path.Combine(config,"manual-mode"));}else File.WriteAllText(Path.Combine(config,"manual-mode"),"1");SetStartup();};SetStartup();
var findButton=new Button{Text="Найти в браузерах",Width=180};panel.Controls.Add(findButton);
// One found path is taken and saved. Several paths produce a dropdown that replaces any earlier
// one and saves the chosen path. With none found, the folder text is left unchanged.
Action find=delegate{var paths=Discovery.Paths();if(paths.Count==1){folder.Text=paths[0];File.WriteAllText(Path.Combine(config,"folder.txt"),folder.Text);status.Text="Найдена папка установленного расширения.";}
else if(paths.Count>1){var choices=new ComboBox{Width=540,DropDownStyle=ComboBoxStyle.DropDownList};choices.Items.AddRange(paths.ToArray());choices.SelectedIndexChanged+=delegate{folder.Text=Convert.ToString(choices.SelectedItem);File.WriteAllText(Path.Combine(config,"folder.txt"),folder.Text);};foreach(var old in panel.Controls.OfType<ComboBox>().ToList()){panel.Controls.Remove(old);old.Dispose();}panel.Controls.Add(choices);status.Text="Найдено несколько папок. Выберите нужную в списке.";}
else status.Text="Папку автоматически найти не удалось. Выберите её вручную один раз.";};
// Automatic search runs only when the saved folder is empty or no longer exists.
findButton.Click+=delegate{find();};if(string.IsNullOrWhiteSpace(folder.Text)||!Directory.Exists(folder.Text))find();
var log=new Button{Text="Открыть журнал",Width=180};panel.Controls.Add(log);
log.Click+=delegate{var file=Path.Combine(config,"updater.log");if(!File.Exists(file))File.WriteAllText(file,"Пока нет событий.");Process.Start("notepad.exe","\""+file+"\"");};
b.Click+=delegate{using(var dialog=new FolderBrowserDialog()){if(dialog.ShowDialog()==DialogResult.OK){folder.Text=dialog.SelectedPath;File.WriteAllText(Path.Combine(config,"folder.txt"),folder.Text);}}};
// Discarding the earlier check stops the install timer from applying a release that was checked
// against a different folder.
folder.TextChanged+=delegate{updateAvailable=false;release=null;};
check.Click+=async delegate{await Check();};
updateNow.Click+=async delegate{await UpdateNow();};
// The Run entry starts the app with --tray, so it begins hidden. When CheckSelf returns true the
// form is already closing, so the extension check is skipped.
Shown+=async delegate{if(Environment.GetCommandLineArgs().Contains("--tray"))Hide();if(auto.Checked&&await CheckSelf())return;if(folder.Text.Length>0)await Check();};
// Fires every 3,600,000 ms, which is one hour.
var timer=new Timer{Interval=3600000};timer.Tick+=async delegate{if(!busy&&auto.Checked){if(await CheckSelf())return;if(folder.Text.Length>0)await Check();}};timer.Start();
// Installs only after a check marked a newer release. A failed Install sets updateAvailable back
// to true, so it retries every 60 seconds.
var installTimer=new Timer{Interval=60000};installTimer.Tick+=async delegate{if(!busy&&auto.Checked&&release!=null&&updateAvailable)await Install();};installTimer.Start();
Theme.Apply(this,panel,folder,status,check,b,findButton,log,auto,updateNow);
}
/// <summary>
/// The flow receives Check, a getter for updateAvailable, Install and CheckSelf, and is skipped
/// while another operation runs.
/// </summary>
async Task UpdateNow(){if(busy)return;await ManualUpdateFlow.Run(Check,delegate{return updateAvailable;},Install,CheckSelf);}
/// <summary>
/// Both buttons stay disabled for as long as busy is true.
/// </summary>
void SetBusy(bool value){busy=value;check.Enabled=updateNow.Enabled=!value;}
async Task<bool>CheckSelf(){
// After a successful self-update the finally block leaves the closing form untouched. Errors are
// only logged, and the method returns false.
if(busy)return false;SetBusy(true);string old=status.Text;try{status.Text="Проверяю обновление приложения…";if(await SelfUpdate.Check()){exiting=true;Close();return true;}}catch(Exception ex){Log("Самообновление: "+ex.Message);}finally{if(!exiting){status.Text=old;SetBusy(false);}}return false;
}
/// <summary>
/// Once the log passes 1,000,000 bytes it is renamed with a ticks suffix. All exceptions are
/// swallowed so that logging can never abort an update.
/// </summary>
void Log(string value){try{string file=Path.Combine(config,"updater.log");if(File.Exists(file)&&new FileInfo(file).Length>1000000)File.Move(file,file+"."+DateTime.Now.Ticks);
File.AppendAllText(file,DateTime.Now.ToString("s")+" "+value+Environment.NewLine);}catch{}}
/// <summary>
/// RSA public key used by Notice to verify each signature.
/// </summary>
const string PublicKey="<RSAKeyValue><Modulus>l7bUWMLwg9L5pdZETJAR3jRd7pQZV5XQ2othuXBVd1GX211depbod12xmPrrNEirNytia4CY5Q07mJovRtz4QG/KvnmDnbPPXHdPH0xr4keVHWEtat2xH+IFFR0ca9ckd0pZnsT/L/Sq+2ScEehkzox9zZaNb0oQWO9YSk2K1QqjWzrLiaJOUOfDuQrm1j375TMbCLh3RpTSpVN+OM/dvUXbuJl3kA3XPPzvjkUXKQH0FxrTBX81vmoL/bBarXkx5ReiNtslpJJ6cpcmG+FBSxInYaXPJIn5bxFnlBQU5Mh7jxdDEtk4eTBfToNMnsEjvyJNaz3X64Yl+uscMIrqcxIWVTkOlNc5e//iKymW+sBaLKX3vzCRbRKF/IXx1/z60QJkEAMXgHGMkfaulREQIxTw9Hq/OyjAvrugkRVmgiascGUSHKtFenBo9WAsDNstDN8In9yCSBap+Mw6vlko0zd5rmYaaJv+XmmhAHR1BkdbYK2HBbX4xfmaN3dMjGml</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
/// <summary>
/// The Run value launches the exe with --tray. DeleteValue with false does not throw when the value
/// is absent.
/// </summary>
void SetStartup(){try{using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){if(auto.Checked)key.SetValue("DraterioAdminUpdater","\""+Application.ExecutablePath+"\" --tray");else key.DeleteValue("DraterioAdminUpdater",false);}}
catch(Exception ex){status.Text="Не удалось настроить автозапуск: "+ex.Message;}}
/// <summary>
/// Redirects are disabled, so a redirect response fails the OK check and throws. The 20-second
/// timeouts cover both connecting and reading.
/// </summary>
static byte[] Download(string url,int limit){var request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=20000;request.ReadWriteTimeout=20000;request.AllowAutoRedirect=false;using(var response=(HttpWebResponse)request.GetResponse())using(var stream=response.GetResponseStream())using(var memory=new MemoryStream()){if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("Сервер не вернул файл.");
// The size is checked before each write. With limit 32768 and 16384-byte reads, two full chunks
// reach exactly 32768, and a third would make 49152, which throws.
byte[]buffer=new byte[16384];int read;while((read=stream.Read(buffer,0,buffer.Length))>0){if(memory.Length+read>limit)throw new Exception("Файл превышает допустимый размер.");memory.Write(buffer,0,read);}return memory.ToArray();}}
/// <summary>
/// Field throws KeyNotFoundException for a missing key and returns the value as a string.
/// </summary>
static readonly JavaScriptSerializer Json=new JavaScriptSerializer();static Dictionary<string,object>Parse(byte[]bytes){return Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(bytes));}
static string Field(Dictionary<string,object>d,string key){return Convert.ToString(d[key]);}
/// <summary>
/// Produces lowercase hex with no dashes, which is compared exactly against the notice's "sha256"
/// field.
/// </summary>
static string Hash(byte[]bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
static Dictionary<string,object>Manifest(string path){return Parse(File.ReadAllBytes(Path.Combine(path,"manifest.json")));}
/// <summary>
/// The path must be rooted and exist, must not be a drive root, must have no reparse point in any
/// ancestor, must not contain the updater, and its manifest name must be one of two accepted
/// values.
/// </summary>
static void ValidateFolder(string path){if(!Path.IsPathRooted(path)||!Directory.Exists(path))throw new Exception("Выберите существующую папку расширения.");
// For "C:\" both the full path and the root trim to "C:", so a drive root is rejected.
string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);string root=Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar);if(full==root)throw new Exception("Нельзя использовать корень диска.");
for(DirectoryInfo d=new DirectoryInfo(full);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("Папки-ссылки не поддерживаются.");
// Appending the separator keeps a sibling such as "ext2" from matching the folder "ext".
if(Application.ExecutablePath.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Обновлятор должен находиться вне папки расширения.");
var m=Manifest(path);var name=Field(m,"name");if(name!="Клик Админ"&&name!="Вега Админ Мультиакк")throw new Exception("Это не папка расширения Клик Админ.");}
/// <summary>
/// Downloads and verifies updates/&lt;name&gt;.json: Check reads "latest", SelfUpdate "updater".
/// </summary>
static Dictionary<string,object>Notice(string name){var payload=Download(BaseUrl+name+".json",32768);var signature=Download(BaseUrl+name+".sig",4096);
// The payload is parsed only after its SHA-256 RSA signature verifies.
using(var rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(PublicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("Подпись обновления недействительна.");}return Parse(payload);}
/// <summary>
/// State is cleared first so a failed check leaves nothing to install. The folder text is captured
/// once, so later edits don't affect this run.
/// </summary>
async Task<bool>Check(){if(busy)return false;SetBusy(true);updateAvailable=false;release=null;string folderPath=folder.Text;
try{ValidateFolder(folderPath);status.Text="Проверяю подписанный выпуск…";var remote=await Task.Run(delegate{return Notice("latest");});
var version=new Version(Field(remote,"version"));var installed=Manifest(folderPath);var current=new Version(Field(installed,"version"));
// The file name is rebuilt from the parsed version, so "1.2.0" must come with
// "draterio-admin-1.2.0.zip". release is kept even when the version is not newer, but
// updateAvailable is set only for a newer one.
if(Field(remote,"file")!="draterio-admin-"+version+".zip")throw new Exception("Некорректный пакет.");release=remote;status.Text="Установлено: "+current+". Доступно: "+version+".\n"+(version>current?"Нажмите «Обновить сейчас». Закрывать браузер не нужно.":"Обновление не требуется.");updateAvailable=version>current;return true;}
catch(Exception ex){status.Text=ex.Message;return false;}
finally{SetBusy(false);}
}
/// <summary>
/// The release and folder are captured up front, so edits made during the awaits can't mix two
/// releases.
/// </summary>
async Task<bool>Install(){if(busy||release==null)return false;SetBusy(true);updateAvailable=false;string folderPath=folder.Text;var data=release;
string staging=null;
try{
 ValidateFolder(folderPath);
 // A version equal to or older than the installed one is refused.
 var version=new Version(Field(data,"version"));var installed=new Version(Field(Manifest(folderPath),"version"));if(version<=installed)throw new Exception("Эта версия уже установлена.");
 // The package is capped at 20,000,000 bytes.
 status.Text="Скачиваю и проверяю пакет…";byte[]bytes=await Task.Run(delegate{return Download(Server+"downloads/"+Field(data,"file"),20000000);});
 if(Hash(bytes)!=Field(data,"sha256"))throw new Exception("Контрольная сумма пакета не совпала.");
 // Staging and backup sit beside the extension folder. The GUID makes staging unique, while the
 // backup name has one-second resolution.
 string current=Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);staging=current+".draterio-stage-"+Guid.NewGuid().ToString("N");string backup=current+".draterio-backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss");
 // The declared uncompressed total is capped at 100,000,000 bytes. Each destination must resolve
 // inside staging, and names containing ':' are rejected. Names ending in "/" become directories.
 // ExtractToFile does not overwrite, so a duplicate entry throws.
 Directory.CreateDirectory(staging);using(MemoryStream stream=new MemoryStream(bytes))using(ZipArchive zip=new ZipArchive(stream,ZipArchiveMode.Read)){long total=0;foreach(ZipArchiveEntry entry in zip.Entries){total+=entry.Length;if(total>100000000)throw new Exception("Распакованный пакет слишком велик.");string destination=Path.GetFullPath(Path.Combine(staging,entry.FullName));if(!destination.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||entry.FullName.Contains(":"))throw new Exception("Недопустимый путь в архиве.");if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(destination);else{Directory.CreateDirectory(Path.GetDirectoryName(destination));entry.ExtractToFile(destination);}}}
 // The staged folder must pass the same checks, and its manifest version must match the notice
 // string exactly.
 ValidateFolder(staging);if(Field(Manifest(staging),"version")!=Field(data,"version"))throw new Exception("Версия пакета не совпала.");
 // If the installed manifest has a "key", the new one must carry the same value. When the old one
 // has none, any key is accepted.
 var oldInfo=Manifest(current);var newInfo=Manifest(staging);if(oldInfo.ContainsKey("key")&&(!newInfo.ContainsKey("key")||Field(oldInfo,"key")!=Field(newInfo,"key")))throw new Exception("Ключ расширения изменился: обновление отменено.");
 // folder.txt is rewritten with the normalised path after the swap.
 Transaction.Swap(current,staging,backup,Path.Combine(config,"transaction.json"));File.WriteAllText(Path.Combine(config,"folder.txt"),current);Log("Установлена версия "+Field(data,"version"));tray.ShowBalloonTip(5000,"Клик Админ","Установлена версия "+Field(data,"version")+". Клик автоматически перезапустится в браузере после завершения активных операций.",ToolTipIcon.Info);status.Text="Установлена версия "+Field(data,"version")+".\nКлик перезапустится автоматически в течение минуты после завершения активных операций.\nРезервная копия: "+backup;return true;}
catch(Exception ex){if(staging!=null&&Directory.Exists(staging))try{Directory.Delete(staging,true);}catch{}updateAvailable=true;status.Text="Обновление не завершено: "+ex.Message;Log(status.Text);tray.ShowBalloonTip(7000,"Клик Админ",status.Text,ToolTipIcon.Warning);return false;}
finally{SetBusy(false);}
}
/// <summary>
/// A helper invocation handled by SelfUpdate ends the process here. Otherwise, if the app is not
/// running from the fixed app folder, it copies itself there, starts the copy and exits.
/// </summary>
[STAThread]static void Main(){if(SelfUpdate.HandleHelper(Environment.GetCommandLineArgs()))return;string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorleVex","app");string self=Path.Combine(dir,"TorleVex.exe");
// The named mutex is held for the app's lifetime, so a second instance sees created as false and
// quits.
if(!string.Equals(Application.ExecutablePath,self,StringComparison.OrdinalIgnoreCase)){try{Directory.CreateDirectory(dir);File.Copy(Application.ExecutablePath,self,true);Process.Start(self);}catch(Exception ex){MessageBox.Show("Не удалось установить обновлятор. Закройте старый обновлятор через значок в трее → Выход и запустите снова. "+ex.Message);}return;}ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();bool created;using(new System.Threading.Mutex(true,"DraterioAdminUpdater",out created)){if(!created){MessageBox.Show("Обновлятор уже открыт.");return;}Application.Run(new Updater());}}
}
