/*
 * Wraps file deletion and moving with logging and turns exceptions into a false result, so they
 * never reach the caller. DeleteFile clears a read-only attribute before deleting. MoveFile checks
 * its preconditions, replaces the destination only when asked, and retries attempts that throw.
 */
using System;
using System.IO;
using System.Threading;

namespace CalraTor
{
    /// <summary>
    /// ファイルの操作に関するユーティリティクラス。
    /// </summary>
	public class FileUtil
	{
        #region DeleteFile ファイルを削除する

        /// <summary>ファイルを削除する</summary>
        /// <param name="filePath">ファイルパス</param>
        public static bool DeleteFile(string filePath)
		{
            bool ret = false;

            try
            {
                // 読み取り専用の場合はファイル属性をクリアしておく
                if (File.Exists(filePath))
                {
                    // File.Delete refuses read-only files, so a "ReadOnly" flag in the attribute
                    // text resets the attributes to Normal first.
                    if (File.GetAttributes(filePath).ToString().IndexOf("ReadOnly") != -1)
                        File.SetAttributes(filePath, FileAttributes.Normal);

                    File.Delete(filePath);
                    Utility.Log.AddInfo("FileUtil DeleteFile finished. File:{0}", filePath);
                }
                else
                    Utility.Log.AddInfo("FileUtil DeleteFile no file:{0}", filePath);
                // True covers both the deleted and the already-missing case; only an exception
                // gives false.
                ret = true;
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "FileUtil DeleteFile Exception");
            }
            return ret;
        }
        #endregion DeleteFile ファイルを削除する

		#region MoveFile ファイルを移動する

		/// <summary>ファイルを移動する</summary>
		/// <param name="sourcePath">移動元のパス</param>
		/// <param name="destPath">移動先のパス</param>
		public static bool MoveFile(string sourcePath, string destPath, bool overwrite=false)
		{
            bool ret = false;
            int retry = 0;
            while (true)
            {
                try
                {
                    ++retry;

                    string folderS = Path.GetDirectoryName(sourcePath);
                    if (!Directory.Exists(folderS))
                        Directory.CreateDirectory(folderS);

                    // File.Move needs the destination folder to exist, so a missing one is created
                    // first.
                    string folderD = Path.GetDirectoryName(destPath);
                    if (!Directory.Exists(folderD))
                        Directory.CreateDirectory(folderD);

                    // A missing source, or an existing destination when overwrite is false,
                    // returns false at once without retrying.
                    if (!(File.Exists(sourcePath) && (overwrite || !File.Exists(destPath))))
                    {
                        Utility.Log.AddError("MoveFile Err! sourcePath:{0} is no exists, or destPath:{1} is exists, overwrite:{2}", sourcePath, destPath, overwrite);
                        return false;
                    }


                    // File.Move with two arguments cannot replace a file, so the old destination
                    // is deleted first.
                    if (overwrite && File.Exists(destPath))
                    {
                        File.Delete(destPath);
                        Utility.Log.AddInfo("MoveFile destPath:{0} is exists, delete file success!", destPath);
                    }
                    
                    File.Move(sourcePath, destPath);
                    if (File.Exists(destPath))
                    {
                        Utility.Log.AddInfo("MoveFile success! {0} was moved to {1}", sourcePath, destPath);
                        ret = true;
                    }
                }
                catch(Exception ex)
                {
                    Utility.Log.AddError(ex, "FileUtil MoveFile Exception, sourcePath:{0}, destPath:{1}, overwrite:{2}", sourcePath, destPath, overwrite);
                    // retry counts attempts, so failures on attempts 1 to 3 wait 100 ms and try
                    // again, and a fourth failure gives up with false.
                    if (retry > 3)
                        break;
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
            return ret;
		}
		#endregion MoveFile ファイルを移動する
	}
}
