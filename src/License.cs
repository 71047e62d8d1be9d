using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ScrollShot {
 sealed class FreeLimitException:Exception { public FreeLimitException(string message):base(message){} }
 /// <summary>
 /// The licence as the server last described it. The key is kept protected for the current user.
 /// </summary>
 static class LicenseState {
  // The licence server; the account page lives on the same host.
  internal static string Server="https://license.example";
  static readonly HttpClient client=new HttpClient{Timeout=TimeSpan.FromSeconds(15)};
  static string key,status;static DateTime expires;
  static string FilePath=>Path.Combine(Settings.Folder,"license.json");
  public static bool ProAccess=>status=="active"&&expires>DateTime.UtcNow;
  public static void Load(){key=status=null;expires=DateTime.MinValue;
   try{var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(FilePath));
    key=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String((string)data["key"]),null,DataProtectionScope.CurrentUser));Apply(data);}
   catch{key=status=null;}}
  /// <summary>
  /// A failed connection keeps the last answer; a refusal replaces it.
  /// </summary>
  public static async Task Refresh(){if(key==null)return;try{var answer=await Post("/api/license",new{key,installation=Installation});Apply(answer);Save();}catch{}}
  /// <summary>
  /// A refused key throws with the server's reason and leaves the stored licence as it was.
  /// </summary>
  public static async Task Activate(string licenseKey){licenseKey=licenseKey.Trim();
   var answer=await Post("/api/license",new{key=licenseKey,installation=Installation});
   if(answer.ContainsKey("error"))throw new InvalidOperationException(Convert.ToString(answer["error"]));
   key=licenseKey;Apply(answer);Save();}
  static void Apply(Dictionary<string,object> answer){object value;
   status=answer.ContainsKey("error")?"refused":answer.TryGetValue("status",out value)?Convert.ToString(value):null;
   expires=answer.TryGetValue("expires",out value)?DateTime.Parse(Convert.ToString(value),CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal):DateTime.MinValue;}
  static void Save(){Directory.CreateDirectory(Settings.Folder);
   File.WriteAllText(FilePath,new JavaScriptSerializer().Serialize(new{key=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key),null,DataProtectionScope.CurrentUser)),status,expires=expires.ToString("o",CultureInfo.InvariantCulture)}));}
  /// <summary>
  /// This installation's id, made once, so that the free quota is counted per installation.
  /// </summary>
  internal static string Installation{get{var path=Path.Combine(Settings.Folder,"installation.id");
   try{if(File.Exists(path))return File.ReadAllText(path).Trim();}catch{}
   var id=Guid.NewGuid().ToString("N");try{Directory.CreateDirectory(Settings.Folder);File.WriteAllText(path,id);}catch{}return id;}}
  /// <summary>
  /// Refusals come back as JSON with "error"; anything else that is not JSON is a connection fault.
  /// </summary>
  internal static async Task<Dictionary<string,object>> Post(string path,object body){
   var serializer=new JavaScriptSerializer();
   using(var response=await client.PostAsync(Server+path,new StringContent(serializer.Serialize(body),Encoding.UTF8,"application/json"))){
    var text=await response.Content.ReadAsStringAsync();Dictionary<string,object> answer=null;
    try{answer=serializer.Deserialize<Dictionary<string,object>>(text);}catch{}
    if(answer==null||!response.IsSuccessStatusCode&&!answer.ContainsKey("error"))throw new HttpRequestException("ライセンスサーバーの応答が正しくありません（"+(int)response.StatusCode+"）。");
    return answer;}}
 }
 /// <summary>
 /// The free automatic captures, counted by the licence server for this installation.
 /// </summary>
 static class FreeUsage {
  public static int? Remaining;
  public static async Task<int> Claim(){
   var answer=await LicenseState.Post("/api/free",new{installation=LicenseState.Installation});object left;
   if(answer.TryGetValue("remaining",out left))Remaining=Convert.ToInt32(left);
   if(answer.ContainsKey("error"))throw new FreeLimitException(Convert.ToString(answer["error"]));
   if(left==null)throw new InvalidDataException("残回数を取得できませんでした。");
   return Remaining.Value;}
 }
}
