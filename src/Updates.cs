using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ScrollShot {
 sealed class Release { public Version Version; public string Notes,DownloadUrl; }
 /// <summary>
 /// The update check: a JSON feed over HTTPS with version, notes and downloadUrl.
 /// </summary>
 static class Updates {
  static readonly HttpClient client=new HttpClient{Timeout=TimeSpan.FromSeconds(15)};
  /// <summary>
  /// The distribution folder may name the feed in update-feed.txt beside the exe; empty when it doesn't.
  /// </summary>
  public static string DefaultFeed(){try{var file=Path.Combine(Application.StartupPath,"update-feed.txt");return File.Exists(file)?File.ReadAllText(file).Trim():"";}catch{return "";}}
  public static void ValidateUrl(string url){Uri uri;
   if(!Uri.TryCreate(url,UriKind.Absolute,out uri)||uri.Scheme!=Uri.UriSchemeHttps)throw new ArgumentException("更新情報のURLは https:// で始まる完全なURLで入力してください。");}
  /// <summary>
  /// Missing parts count as 0, so "2.1" and "2.1.0.0" are equal and ToString(3) always works.
  /// </summary>
  public static Version ParseVersion(string text){var v=new Version(text.Trim().Contains(".")?text.Trim():text.Trim()+".0");return new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision));}
  public static async Task<Release> Check(string feed){ValidateUrl(feed);
   var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(await client.GetStringAsync(feed));object version,notes,url;
   if(data==null||!data.TryGetValue("version",out version)||!data.TryGetValue("notes",out notes)||!data.TryGetValue("downloadUrl",out url))throw new InvalidDataException("更新情報に version / notes / downloadUrl がありません。");
   ValidateUrl(Convert.ToString(url));
   return new Release{Version=ParseVersion(Convert.ToString(version)),Notes=Convert.ToString(notes),DownloadUrl=Convert.ToString(url)};}
 }
}
