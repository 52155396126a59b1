/*
 * Wraps a FileInfo for one path and offers Task-returning file operations, each running the
 * matching synchronous System.IO call on the thread pool through Task.Run. GetFileFromPathAsync
 * checks that the file exists, logs through TcpHelper.LogSTO and faults the task if it does not,
 * while the constructor accepts any path unchecked. GetBasicPropertiesAsync refreshes the file
 * data and reuses one BasicProperties instance per StorageFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CalraTor {
  /// <summary>
  /// IsOfType answers true only for StorageItemTypes.File, so callers holding an IStorageItem can
  /// tell it apart from a StorageFolder.
  /// </summary>
  public class StorageFile :  IStorageItem {
    public StorageFile(string tgtName) {      
      // FileInfo accepts a path that does not exist, so the existence check is left to
      // GetFileFromPathAsync.
      fileInfo = new FileInfo(tgtName);
    }
    FileInfo fileInfo;
    /// <summary>
    /// Created on the first GetBasicPropertiesAsync call and reused afterwards; every call returns
    /// this same object with DateModified overwritten.
    /// </summary>
    BasicProperties basicProperties;
    public static Task<StorageFile> GetFileFromPathAsync(string tgtName) {
      Task<StorageFile> task = Task.Run(() => {
        FileInfo file = new FileInfo(tgtName);
        // The check runs inside the task, so a missing file faults the returned task instead of
        // throwing at the call.
        if (file.Exists == false) {
          string message = "File not exist: "+ tgtName;
          TcpHelper.LogSTO.Log(message);
          throw new Exception(message);
        }
        return new StorageFile(tgtName);
      });
      return task;
    }

    public Task<IStorageItem> TryGetItemAsync(string path) {
      FileInfo file = new FileInfo(path);
      // When the path is not an existing file, the result is a StorageFolder if a directory of
      // that name exists, otherwise null, and it completes without Task.Run.
      if (file.Exists == false) return Task.FromResult(Directory.Exists(path) ? (IStorageItem)new StorageFolder(path) : null);
      Task<IStorageItem> task = Task.Run(() => { return (IStorageItem )new StorageFile (file.FullName); });
      return task;
    }
    public Task DeleteAsync() {
      Task task = Task.Run(() => { System.IO.File.Delete(fileInfo.FullName); });
      return task;
    }
    /// <summary>
    /// Gets or sets folders in the containing folder of this file.
    /// </summary>
    /// <returns></returns>
    public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync() {
      Task<IReadOnlyList<StorageFolder>> task = Task.Run<IReadOnlyList<StorageFolder>>( () => {
        // Lists the folders beside this file, that is the subfolders of its containing directory.
        string[] dirs = System.IO.Directory.GetDirectories(fileInfo.Directory.FullName);
        List<StorageFolder> folders = new List<StorageFolder>(dirs.Length);
        foreach (string s in dirs) {
          folders.Add( new StorageFolder(s));
        }
          return folders;
      });
      return task;    
    }

    /// <summary>
    /// Copyt this file to another folder.
    /// </summary>
    /// <param name="fld"></param>
    /// <param name="filename"></param>
    /// <param name="op"></param>
    /// <returns></returns>
    public Task<StorageFile> CopyAsync(StorageFolder fld, string filename,NameCollisionOption op= NameCollisionOption.ReplaceExisting) {
      Task<StorageFile> task = Task.Run(() => {
        // Overwriting is allowed only for ReplaceExisting; with any other option File.Copy throws
        // when the target exists and the task faults.
        System.IO.File.Copy(fileInfo.FullName, System.IO.Path.Combine(fld.Path, filename), op == NameCollisionOption.ReplaceExisting);
        return new StorageFile(System.IO.Path.Combine(fld.Path, filename));
      });
      return task;
    }

    public Task<BasicProperties> GetBasicPropertiesAsync() {
      Task<BasicProperties> task = Task.Run(()=> {
        // FileInfo caches its attributes after the first read, so without Refresh a later write
        // would not appear in DateModified.
        fileInfo.Refresh();
        DateTime dt = fileInfo.LastWriteTime;
        if (basicProperties == null) basicProperties = new BasicProperties();
        basicProperties. DateModified =dt;
        return basicProperties;
      });
      return task;
    }

    public bool IsOfType(StorageItemTypes tp) {
      if (tp == StorageItemTypes.File) return true;
      else return false;
    }
    public string Name {
      get { if (fileInfo == null) return string.Empty; else return fileInfo.Name; }
    }
    public string Path {
      get { if (fileInfo == null) return string.Empty; else return fileInfo.FullName; }
    }
  }
  public class BasicProperties {
    public DateTime DateModified { get; set; }
  }
}
