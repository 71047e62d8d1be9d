using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ScrollShot {
 /// <summary>
 /// The user's choices, kept as JSON in the application data folder.
 /// </summary>
 sealed class Settings {
  public int Shortcut; public bool TutorialSeen; public string UpdateUrl="";
  internal static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ScrollShot");
  static string DefaultPath=>Path.Combine(Folder,"settings.json");
  public static Settings Load(){return Load(DefaultPath);}
  /// <summary>
  /// A missing or unreadable file gives the defaults, and Shortcut stays within the window's five keys.
  /// </summary>
  static Settings Load(string path){try{var loaded=new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(path))??new Settings();
   if(loaded.Shortcut<0||loaded.Shortcut>4)loaded.Shortcut=0;if(loaded.UpdateUrl==null)loaded.UpdateUrl="";return loaded;}catch{return new Settings();}}
  public void Save(){Save(DefaultPath);}
  void Save(string path){Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,new JavaScriptSerializer().Serialize(this));}
  /// <summary>
  /// Maps the window's list to RegisterHotKey arguments: 0x4000 is MOD_NOREPEAT, 1 / 2 / 4 are Alt /
  /// Ctrl / Shift, 0x53 is S and 0x2C Print Screen. Index 0 and anything unknown mean no key.
  /// </summary>
  public static bool GetHotkey(int index,out uint modifiers,out uint key){
   switch(index){
    case 1:modifiers=0x4000|2|4;key=0x53;return true;
    case 2:modifiers=0x4000|2|1;key=0x53;return true;
    case 3:modifiers=0x4000|1|4;key=0x53;return true;
    case 4:modifiers=0x4000;key=0x2C;return true;
    default:modifiers=0;key=0;return false;}
  }
  public static void SelfTest(){uint m,k;
   if(GetHotkey(0,out m,out k)||!GetHotkey(1,out m,out k)||m!=0x4006||k!=0x53||!GetHotkey(3,out m,out k)||m!=0x4005||!GetHotkey(4,out m,out k)||m!=0x4000||k!=0x2C||GetHotkey(5,out m,out k)) throw new Exception("start key mapping failed");
   var path=Path.Combine(Path.GetTempPath(),"ScrollShot-settings-"+Guid.NewGuid().ToString("N")+".json");
   try{new Settings{Shortcut=3,TutorialSeen=true,UpdateUrl="https://example.com/feed.json"}.Save(path);var back=Load(path);
    if(back.Shortcut!=3||!back.TutorialSeen||back.UpdateUrl!="https://example.com/feed.json") throw new Exception("settings round trip failed");
    File.WriteAllText(path,"{\"Shortcut\":9");if(Load(path).Shortcut!=0) throw new Exception("broken settings not reset");}
   finally{File.Delete(path);}
  }
 }
 /// <summary>
 /// Writes a Windows shortcut (.lnk) in the Shell Link binary format, since COM is not used here.
 /// </summary>
 static class ShortcutManager {
  // Ctrl + Alt + Shift + S: the virtual key in the low byte, HOTKEYF_SHIFT|CONTROL|ALT in the high one.
  const ushort LaunchKey=0x0753;
  static readonly byte[] LinkClsid={0x01,0x14,0x02,0,0,0,0,0,0xC0,0,0,0,0,0,0,0x46};
  public static void Create(string lnkPath,string exePath){
   using(var file=new BinaryWriter(File.Create(lnkPath),Encoding.Unicode)){
    // Header: HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode, a normal file, shown normally.
    file.Write(0x4C);file.Write(LinkClsid);file.Write(0x02|0x10|0x40|0x80);file.Write(0x20);file.Write(new byte[24]);
    file.Write(File.Exists(exePath)?(int)new FileInfo(exePath).Length:0);file.Write(0);file.Write(1);file.Write(LaunchKey);file.Write(new byte[10]);
    // LinkInfo with a fixed-drive VolumeID and the target as ANSI and Unicode local base paths.
    byte[] ansi=Encoding.ASCII.GetBytes(exePath+"\0"),unicode=Encoding.Unicode.GetBytes(exePath+"\0");
    int volume=0x24,basePath=volume+17,suffix=basePath+ansi.Length,unicodePath=suffix+1,size=unicodePath+unicode.Length+2;
    file.Write(size);file.Write(0x24);file.Write(1);file.Write(volume);file.Write(basePath);file.Write(0);file.Write(suffix);file.Write(unicodePath);file.Write(unicodePath+unicode.Length);
    file.Write(17);file.Write(3);file.Write(0);file.Write(0x10);file.Write((byte)0);
    file.Write(ansi);file.Write((byte)0);file.Write(unicode);file.Write((short)0);
    foreach(var text in new[]{Path.GetDirectoryName(exePath),exePath}){file.Write((ushort)text.Length);file.Write(Encoding.Unicode.GetBytes(text));}
    file.Write(0);
   }
  }
  /// <summary>
  /// Reads back the target and the launch key, or throws when the header is not a shell link.
  /// </summary>
  internal static string ReadTarget(string lnkPath,out ushort launchKey){var data=File.ReadAllBytes(lnkPath);
   if(BitConverter.ToInt32(data,0)!=0x4C)throw new InvalidDataException("not a shell link");
   for(int i=0;i<16;i++)if(data[4+i]!=LinkClsid[i])throw new InvalidDataException("not a shell link");
   launchKey=BitConverter.ToUInt16(data,0x40);int info=0x4C,start=info+BitConverter.ToInt32(data,info+0x1C),end=start;
   while(data[end]!=0||data[end+1]!=0)end+=2;return Encoding.Unicode.GetString(data,start,end-start);}
  public static void SelfTest(){var path=Path.Combine(Path.GetTempPath(),"ScrollShot-"+Guid.NewGuid().ToString("N")+".lnk");
   try{Create(path,@"C:\Program Files\ScrollShot\ScrollShot.exe");ushort key;
    if(ReadTarget(path,out key)!=@"C:\Program Files\ScrollShot\ScrollShot.exe"||key!=LaunchKey) throw new Exception("shortcut target or launch key lost");}
   finally{File.Delete(path);}}
 }
}
