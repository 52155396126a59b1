/*
 * Holds one shared, in-memory list of unfinished TaskItems. AddNewTodo adds an item only when no
 * entry has the same Id, and RemoveTodo deletes every entry that matches a predicate. Both work
 * under Locker. Exceptions are logged, and each method then returns its failure value, false or 0.
 */
using CalraTor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Arc2015
{
    /// <summary>
    /// 待辦工作紀錄
    /// </summary>
    public class TodoJobRecord
    {
        public static object Locker = new object();

        /// <summary>
        /// Todolist 初始容量
        /// </summary>
        static readonly int TaskRoom = 100000;

        /// <summary>
        /// recordList of tasklist
        /// </summary>
        static List<TaskItem> todolist = new List<TaskItem>(TaskRoom);

        /// <summary>
        /// Todo任務紀錄
        /// </summary>
        public static List<TaskItem> Todolist
        {
            get { return todolist; }
            private set { todolist = value; }
        }

        /// <summary>
        /// 安全地新增未完成工作(不重複且有值)
        /// </summary>
        /// <param name="schxItem"></param>
        public static bool AddNewTodo(TaskItem schxItem)
        {
            bool ok = false;
            try
            {
                Guid id = schxItem.Id;
                lock (Locker)
                {
                    // Linear scan by Id inside the lock, so the duplicate check and the Add happen
                    // as one step for other callers that use Locker.
                    var item = Todolist.FirstOrDefault(t => (t.Id == id));
                    if (item == null)
                    {
                        Todolist.Add(schxItem);
                        Utility.Log.AddNote("AddNewTodo, Todolist is added success! Id:{0}", id);
                        // True only when the item was actually added; an existing Id returns
                        // false.
                        ok = true;
                    }
                    else
                        Utility.Log.AddNote("AddNewTodo, Todolist has been added! Id:{0}", id);
                }
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "AddNewTodo Exception, TaskItem:{0}", schxItem.ToString());
            }
            return ok;
        }

        /// <summary>
        /// 刪除，完成任務紀錄. // 刪除所有符合條件內容in todolist
        /// </summary>
        public static int RemoveTodo(Predicate<TaskItem> match)
        {
            int rtn = 0;
            try
            {
                lock (Locker)
                {
                    // RemoveAll returns the number of removed items, which is 0 when nothing
                    // matches; a null predicate throws, is caught, and also yields 0.
                    rtn = Todolist.RemoveAll(match);
                }
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "RemoveTodo Exception");
            }
            return rtn;
        }
    }
}
