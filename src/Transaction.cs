using System.Collections.Generic;
using System.IO;
partial class Updater{
/// <summary>
/// The journal names the three folders before anything moves, so Recover can finish or roll back a
/// swap that was cut off half-way. The backup stays where it is.
/// </summary>
static class Transaction{
public static void Swap(string current,string staging,string backup,string journal){File.WriteAllText(journal,Json.Serialize(new Dictionary<string,string>{{"current",current},{"staging",staging},{"backup",backup}}));
Directory.Move(current,backup);try{Directory.Move(staging,current);}catch{Directory.Move(backup,current);throw;}File.Delete(journal);}
public static void Recover(string journal){if(!File.Exists(journal))return;var d=Parse(File.ReadAllBytes(journal));string current=Field(d,"current");
if(!Directory.Exists(current))Directory.Move(Directory.Exists(Field(d,"staging"))?Field(d,"staging"):Field(d,"backup"),current);File.Delete(journal);}
}
}
