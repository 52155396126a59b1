using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CalraTor {
  public class StorageFile :  IStorageItem {
    public StorageFile(string tgtName) {      
      filer = new FileInfo(tgtName);
    }
    System.IO.FileInfo filer;
    BasicProperties basicProperties;
    public static Task<StorageFile> GetFileFromPathAsync(string tgtName) {
      Task<StorageFile> task = Task.Run(() => {
        FileInfo F0 = new FileInfo(tgtName);
        if (F0.Exists == false) {
          string tym = "File not exist: "+ tgtName;
          TcpHelper.LogSTO.Log(tym);
          throw new Exception(tym);
        }
        return new StorageFile(tgtName);
      });
      return task;
    }

    public Task<IStorageItem> TryGetItemAsync(string path) {
      FileInfo F0 = new FileInfo(path);
      if (F0.Exists == false) return Task.FromResult(Directory.Exists(path) ? (IStorageItem)new StorageFolder(path) : null);
      Task<IStorageItem> task = Task.Run(() => { return (IStorageItem )new StorageFile (F0.FullName); });
      return task;
    }
    public Task DeleteAsync() {
      Task task = Task.Run(() => { System.IO.File.Delete(filer.FullName); });
      return task;
    }
    /// <summary>
    /// Gets or sets folders in the containing folder of this file.
    /// </summary>
    /// <returns></returns>
    public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync() {
      Task<IReadOnlyList<StorageFolder>> task = Task.Run<IReadOnlyList<StorageFolder>>( () => {
        string[] strs = System.IO.Directory.GetDirectories(filer.Directory.FullName);
        List<StorageFolder> stfs = new List<StorageFolder>(strs.Length);
        foreach (string s in strs) {
          stfs.Add( new StorageFolder(s));
        }
          return stfs;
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
        System.IO.File.Copy(filer.FullName, System.IO.Path.Combine(fld.Path, filename), op == NameCollisionOption.ReplaceExisting);
        return new StorageFile(System.IO.Path.Combine(fld.Path, filename));
      });
      return task;
    }

    public Task<BasicProperties> GetBasicPropertiesAsync() {
      Task<BasicProperties> task = Task.Run(()=> {
        DateTime dt = filer.LastWriteTime;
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
      get { if (filer == null) return string.Empty; else return filer.Name; }
    }
    public string Path {
      get { if (filer == null) return string.Empty; else return filer.FullName; }
    }
  }
  public class BasicProperties {
    public DateTime DateModified { get; set; }
  }
}
