using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
partial class Updater{
/// <summary>
/// Reads extensions → settings → *.path from every profile of Chrome, Edge and Yandex Browser and
/// keeps each folder that ValidateFolder accepts, once. An unreadable profile file is skipped.
/// </summary>
static class Discovery{
public static List<string>Paths(){var paths=new List<string>();string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
foreach(var data in new[]{Path.Combine(local,"Google","Chrome","User Data"),Path.Combine(local,"Microsoft","Edge","User Data"),Path.Combine(local,"Yandex","YandexBrowser","User Data")})if(Directory.Exists(data))
foreach(var profile in Directory.GetDirectories(data))foreach(var file in new[]{"Preferences","Secure Preferences"})try{
var settings=(Dictionary<string,object>)((Dictionary<string,object>)Parse(File.ReadAllBytes(Path.Combine(profile,file)))["extensions"])["settings"];
foreach(var entry in settings.Values.OfType<Dictionary<string,object>>().Where(e=>e.ContainsKey("path")))try{string path=Field(entry,"path");ValidateFolder(path);if(!paths.Contains(path,StringComparer.OrdinalIgnoreCase))paths.Add(path);}catch{}}catch{}
return paths;}
}
}
