using System;
using System.Threading.Tasks;

namespace CalraTor {
  /// <summary>
  /// Provides some asynchronouse methods that can fulfil file IO task.
  /// </summary>
  public class FileIO {
    /// <summary>
    /// Reads all text of a file asynchronously.
    /// </summary>
    /// <example>
    /// void Main() {
    /// 	string f1 = @"E:\smscpro\RecivedLog\HandSet\ncsXml.txt";  
    /// 	var text =  FileIO. ReadTextAsync(f1).GetAwaiter().GetResult();
    /// 	Console.WriteLine (text);
    /// }
    /// </example>
    /// <param name="fname"></param>
    /// <returns></returns>
    public static Task<string> ReadTextAsync(string fname) {
      // ReadAllText runs on a thread-pool thread so the caller isn't blocked; a missing file or
      // read error surfaces only when the task is awaited.
      Task<string> task = Task.Run(()=>System.IO.File.ReadAllText(fname));
      return task;
    }
  }
}
