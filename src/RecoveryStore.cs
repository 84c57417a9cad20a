/*
 * Keeps recovery copies of a workbook in a folder, with one set of files per session id: a current
 * checkpoint, a previous checkpoint, a title file and a lock file. A new store takes a fresh id
 * and holds a one-byte lock on its lock file, so Find and TryClaim skip sessions that are still
 * open. TryClaim takes over another id only while that id still has a checkpoint. Checkpoint
 * writes a Snapshot copy and its title, Restore reads the copy back, and Dispose releases the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace wellavel{
 sealed class RecoveryEntry{
  public readonly string Id,Title;public readonly DateTime WrittenUtc;
  public RecoveryEntry(string id,string title,DateTime writtenUtc){Id=id;Title=title;WrittenUtc=writtenUtc;}
  public override string ToString(){return WrittenUtc.ToLocalTime().ToString("g")+"  ·  "+Title;}
 }
 sealed class RecoveryStore:IDisposable{
  readonly string root,id;FileStream claim;
  string CurrentPath{get{return Path.Combine(root,id+".cellwork");}}
  string PreviousPath{get{return Path.Combine(root,id+".previous.cellwork");}}
  string TitlePath{get{return Path.Combine(root,id+".title");}}
  string LockPath{get{return Path.Combine(root,id+".lock");}}
  /// <summary>
  /// CreateNew throws IOException if the lock file already exists, so a new store never adopts
  /// another session's files.
  /// </summary>
  public RecoveryStore(string root):this(root,Guid.NewGuid().ToString("N")){claim=File.Open(LockPath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);Hold();}
  RecoveryStore(string root,string id){this.root=root;this.id=id;Directory.CreateDirectory(root);}
  /// <summary>
  /// Mono enforces FileShare.None only within one process, so a byte lock keeps other processes
  /// out. Closing any handle to a file drops this process's byte locks on it, so a lock file held
  /// here is never opened again here.
  /// </summary>
  static readonly HashSet<string> held=new HashSet<string>();
  void Hold(){claim.Lock(0,1);lock(held)held.Add(LockPath);}
  public static RecoveryStore TryClaim(string root,string id){
   // Only ids that parse as N-format GUIDs are claimed, so stray file-name prefixes that Find
   // picks up are skipped.
   Guid unused;if(!Guid.TryParseExact(id,"N",out unused))return null;
   var store=new RecoveryStore(root,id);
   // The id is refused before File.Open, so no second handle is ever opened and closed on a lock
   // this process holds.
   lock(held)if(held.Contains(store.LockPath))return null;
   // If another process holds the byte lock, Lock throws IOException, the handle is closed and the
   // id is skipped.
   try{store.claim=File.Open(store.LockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);store.Hold();}catch(IOException){if(store.claim!=null)store.claim.Dispose();return null;}
   // A lock file with no checkpoint beside it is disposed, which deletes that lock file, and then
   // null is returned.
   if(File.Exists(store.CurrentPath)||File.Exists(store.PreviousPath))return store;
   store.Dispose();return null;
  }
  public static List<RecoveryEntry> Find(string root){
   if(!Directory.Exists(root))return new List<RecoveryEntry>();
   // The id is the file name up to its first dot, so x.cellwork and x.previous.cellwork both give
   // x, and Distinct keeps one.
   var ids=Directory.EnumerateFiles(root,"*.cellwork").Select(path=>Path.GetFileName(path).Split('.')[0]).Distinct().ToList();
   var entries=new List<RecoveryEntry>();
   foreach(var item in ids){
    using(var store=TryClaim(root,item)){
     if(store==null)continue;
     var path=File.Exists(store.CurrentPath)?store.CurrentPath:store.PreviousPath;
     // The title falls back to Arbeitsmappe when the title file is missing, over 4096 bytes,
     // blank, or throws IOException.
     string title="Arbeitsmappe";try{if(File.Exists(store.TitlePath)&&new FileInfo(store.TitlePath).Length<=4096){var text=File.ReadAllText(store.TitlePath).Trim();if(text.Length>0)title=text;}}catch(IOException){}
     entries.Add(new RecoveryEntry(item,title,File.GetLastWriteTimeUtc(path)));
    }
   }
   return entries.OrderByDescending(entry=>entry.WrittenUtc).ToList();
  }
  public static Book Snapshot(Book source){
   return new Book{Sheets=source.Sheets.Select(sheet=>new Sheet{
    Name=sheet.Name,Merges=sheet.Merges.ToList(),DashboardId=sheet.DashboardId,Recipe=sheet.Recipe==null?null:sheet.Recipe.Copy(),Objects=sheet.Objects.Select(item=>item.Copy()).ToList(),
    Cells=sheet.Cells.ToDictionary(pair=>pair.Key,pair=>pair.Value.Copy())
   }).ToList()};
  }
  public void Checkpoint(Book snapshot,string title){
   Files.SaveCheckpoint(CurrentPath,snapshot,PreviousPath);
   // The title is cut to 200 characters, and a failed write leaves any earlier title file as it
   // was.
   if(title.Length>200)title=title.Substring(0,200);
   try{File.WriteAllText(TitlePath,title,System.Text.Encoding.UTF8);}catch(IOException){}catch(UnauthorizedAccessException){}
  }
  public Book Restore(out bool previous){
   previous=false;
   try{return Files.Open(CurrentPath);}catch(Exception error){
    // Only these exception types fall back to PreviousPath. Anything else, or a missing previous
    // file, is rethrown.
    if(!(error is IOException||error is InvalidDataException||error is ArgumentException||error is InvalidOperationException)||!File.Exists(PreviousPath))throw;
    previous=true;return Files.Open(PreviousPath);
   }
  }
  public void Clear(){File.Delete(PreviousPath);File.Delete(CurrentPath);File.Delete(TitlePath);}
  /// <summary>
  /// Setting claim to null makes a repeated Dispose do nothing. After Clear, no checkpoint remains,
  /// so the lock file is deleted as well; a failed delete leaves it for TryClaim, which opens it
  /// with OpenOrCreate.
  /// </summary>
  public void Dispose(){if(claim==null)return;claim.Dispose();claim=null;lock(held)held.Remove(LockPath);if(!File.Exists(CurrentPath)&&!File.Exists(PreviousPath)){try{File.Delete(LockPath);}catch(IOException){}catch(UnauthorizedAccessException){}}}
 }
}
