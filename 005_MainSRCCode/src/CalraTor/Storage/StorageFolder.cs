using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CalraTor {
  public interface IStorageItem {
    string Name { get; }
    string Path { get; }
    bool IsOfType(StorageItemTypes tp);
    Task DeleteAsync();
  }

  public enum StorageItemTypes { None, File, Folder }

  public enum NameCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists }

  /// <summary>
  /// The folder half of StorageFile: a folder on a disk or share, with asynchronous members.
  /// </summary>
  public class StorageFolder : IStorageItem {
    DirectoryInfo dir;

    /// <summary>
    /// Relative paths are made full. A trailing separator is trimmed, except at a root such as
    /// "C:\", because "C:" alone is relative to the drive's current folder.
    /// </summary>
    public StorageFolder(string path) {
      string full = System.IO.Path.GetFullPath(path);
      if (full.Length > System.IO.Path.GetPathRoot(full).Length) full = full.TrimEnd(System.IO.Path.DirectorySeparatorChar);
      dir = new DirectoryInfo(full);
    }

    public static Task<StorageFolder> GetFolderFromPathAsync(string path) {
      return Task.Run(() => {
        // The check runs inside the task, so a missing folder faults the task with
        // DirectoryNotFoundException.
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Folder not exist: " + path);
        return new StorageFolder(path);
      });
    }

    /// <summary>The file or folder at a path relative to this folder, or null when there is none.</summary>
    public Task<IStorageItem> TryGetItemAsync(string name) {
      return Task.Run(() => {
        // Path.Combine returns a rooted name unchanged, so an absolute path is looked up as is.
        // Folders are checked before files.
        string p = System.IO.Path.Combine(dir.FullName, name);
        if (Directory.Exists(p)) return (IStorageItem)new StorageFolder(p);
        if (File.Exists(p)) return new StorageFile(p);
        return null;
      });
    }

    /// <summary>Creates the folder (and the folders between) at a path relative to this folder.</summary>
    public Task<StorageFolder> CreateFolderAsync(string name) {
      // CreateDirectory also creates missing intermediate folders and succeeds when the folder
      // already exists.
      return Task.Run(() => new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(dir.FullName, name)).FullName));
    }

    public Task<IReadOnlyList<StorageFile>> GetFilesAsync() {
      return Task.Run<IReadOnlyList<StorageFile>>(() => {
        List<StorageFile> files = new List<StorageFile>();
        foreach (string f in Directory.GetFiles(dir.FullName)) files.Add(new StorageFile(f));
        return files;
      });
    }

    public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync() {
      return Task.Run<IReadOnlyList<StorageFolder>>(() => {
        List<StorageFolder> folders = new List<StorageFolder>();
        foreach (string d in Directory.GetDirectories(dir.FullName)) folders.Add(new StorageFolder(d));
        return folders;
      });
    }

    public Task<StorageFolder> GetParentAsync() {
      // At a root there is no parent, and the task yields null.
      return Task.Run(() => dir.Parent == null ? null : new StorageFolder(dir.Parent.FullName));
    }

    public Task DeleteAsync() {
      // Recursive delete removes everything inside as well.
      return Task.Run(() => Directory.Delete(dir.FullName, true));
    }

    /// <summary>Renames the folder; a full path moves it there.</summary>
    public Task RenameAsync(string desiredName) {
      return Task.Run(() => {
        // A full desiredName makes Path.Combine ignore the parent, so the folder moves there. dir
        // is replaced afterwards so that Name and Path follow the move.
        string dest = System.IO.Path.Combine(dir.Parent.FullName, desiredName);
        Directory.Move(dir.FullName, dest);
        dir = new DirectoryInfo(dest);
      });
    }

    public bool IsOfType(StorageItemTypes tp) {
      return tp == StorageItemTypes.Folder;
    }

    public DateTimeOffset DateCreated {
      // CreationTime is local time, so the offset is the machine's local offset.
      get { return new DateTimeOffset(dir.CreationTime); }
    }

    public string Name {
      get { return dir.Name; }
    }

    public string Path {
      get { return dir.FullName; }
    }
  }
}
