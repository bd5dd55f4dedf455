/*
 * Keeps a persistent map from client pin keys to pin ids, loaded from a binary file at
 * construction. Save writes it back only after Remember has changed something, and Find falls back
 * to the key itself when no alias exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace SyncedWebMap {
 public sealed class ClientPinIds {
  private readonly Dictionary<string,string> aliases=new Dictionary<string,string>();
  private readonly string path;
  private bool dirty;
  /// <summary>
  /// The file must start with version 1 and hold at most 100000 entries whose key and id both parse
  /// as 32-digit GUIDs. It must end exactly after them, or loading throws.
  /// </summary>
  public ClientPinIds(string file){path=file;if(!File.Exists(path))return;using(var r=new BinaryReader(File.OpenRead(path))){if(r.ReadInt32()!=1)throw new InvalidDataException("Unknown client pin identity format");int n=r.ReadInt32();if(n<0||n>100000)throw new InvalidDataException("Client pin identity limit");for(int i=0;i<n;i++){string key=Wire.ReadText(r,32),id=Wire.ReadText(r,32);Guid parsed;if(!Guid.TryParseExact(key,"N",out parsed)||!Guid.TryParseExact(id,"N",out parsed))throw new InvalidDataException("Invalid client pin identity");aliases.Add(key,id);}if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing client pin data");}}
  public string Find(string key){string id;return aliases.TryGetValue(key,out id)?id:key;}
  public void Remember(string key,string id){string old;if(aliases.TryGetValue(key,out old)&&old==id)return;if(aliases.Count>=100000&&!aliases.ContainsKey(key))throw new InvalidDataException("Client pin identity capacity reached");aliases[key]=id;dirty=true;}
  /// <summary>
  /// Writes to a .tmp file flushed to disk, then swaps it in and keeps the previous file as .bak.
  /// </summary>
  public void Save(){if(!dirty)return;Directory.CreateDirectory(Path.GetDirectoryName(path));string tmp=path+".tmp";using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None))using(var w=new BinaryWriter(f)){w.Write(1);w.Write(aliases.Count);foreach(var alias in aliases){w.Write(alias.Key);w.Write(alias.Value);}w.Flush();f.Flush(true);}if(File.Exists(path))File.Replace(tmp,path,path+".bak");else File.Move(tmp,path);dirty=false;}
 }
}
