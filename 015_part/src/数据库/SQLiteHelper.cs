/*
 * Wraps SQLite connections for the app. The static slots main, 次要 and 重要 hold shared helpers, and
 * each helper takes its connection from a per-path cache, so helpers opened on the same path share
 * one connection. Writes and table changes run under the one static lock objForLock, while several
 * query methods read without it. Most writes set 需要备份数据库 and, once they commit outside any
 * transaction, raise 数据提交 with the touched type names. Batch saves from 保存异步批次 run in one
 * transaction that reports to 保存诊断, restores auto-increment keys on rollback and, for full, busy
 * or locked errors, throws an exception carrying a retry that first rechecks row fingerprints.
 * Backups go through SQLite's online backup API into a temp file that must pass quick_check before
 * it replaces the target, and a one-way latch makes the constructor, 主, Backup and 清空数据库 throw
 * from then on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.ComponentModel;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;
using SQLite;

namespace 数据库
{
    /// <summary>
    /// Helpers are thin wrappers: two helpers built on the same path string share one
    /// SQLiteConnection through ConnDic, so closing or clearing through one affects the other.
    /// </summary>
    public class SQLiteHelper : IDisposable
    {
        /// <summary>
        /// Set by 通知备份数据库, which most write methods call before taking the lock, and by 立即备份数据库. It
        /// is cleared only after 备份数据库 has made a copy, and while it is false 备份数据库 copies nothing.
        /// </summary>
        public bool 需要备份数据库;//是否需要备份数据库 写入数据时需要. 

        public static SQLiteHelper main;
        public static SQLiteHelper 次要;
        public static SQLiteHelper 重要;
        /// <summary>
        /// The single lock shared by all helpers and exposed as 数据库同步锁. Wherever both are held,
        /// this one is taken before ConnDic, as in Close, 关闭全部连接并保持静默, 删除数据main库文件, 清空数据库 and 打开,
        /// so the two locks are always taken in the same order.
        /// </summary>
        static readonly object objForLock = new object();
        /// <summary>
        /// Cache of open connections keyed by the exact path string given to the constructor, so
        /// two differently written paths to one file get separate entries. Entries are dropped by
        /// Close, cleared by 关闭全部连接并保持静默, and replaced by 清空数据库 and by the recovery in 删除数据库文件.
        /// </summary>
        static readonly Dictionary<string, SQLiteConnection> ConnDic = new Dictionary<string, SQLiteConnection>();
        public SQLiteConnection cnn = null;
        /// <summary>
        /// Holds 0 until 禁止创建新连接 sets it to 1. It is never reset, and 确保允许创建连接 reads it atomically.
        /// </summary>
        private static int 已进入母盘清理静默状态;
        /// <summary>
        /// Flags the connection was opened with, reused when 清空数据库 or 删除数据库文件 have to reopen the
        /// same path.
        /// </summary>
        private readonly SQLiteOpenFlags 打开标志;
        /// <summary>
        /// Raised with the type names of changed rows, and only when no transaction is open at
        /// notification time. Handlers run synchronously on the writing thread, and for most write
        /// methods that is still inside the shared lock.
        /// </summary>
        public event Action<String[]> 数据提交;

        /// <summary>
        /// Calls each subscriber separately, so one throwing handler doesn't stop the rest, and
        /// swallows every error. Nothing is sent while the connection is in a transaction,
        /// including a write made inside a caller's RunInTransaction, so such changes are not
        /// announced by this call.
        /// </summary>
        public void 通知已提交变化(params string[] 表名)
        {
            try
            {
                if (cnn.IsInTransaction) return;
                // Copying the delegate first keeps a handler that unsubscribes on another thread
                // from making the field null between the check and the loop.
                var 处理器 = 数据提交;
                if (处理器 == null) return;
                foreach (var one in 处理器.GetInvocationList())
                {
                    try { ((Action<String[]>)one)(表名); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Passes the affected row count through and notifies only when at least one row changed,
        /// so a delete or update that matched nothing stays silent.
        /// </summary>
        private int 完成写入(int 行数, string 表名)
        {
            if (行数 > 0) 通知已提交变化(表名);
            return 行数;
        }

        /// <summary>
        /// When there are subscribers, the batch is wrapped so that the save callback itself
        /// records each element's type name as it enumerates. The names are collected in that same
        /// pass and sent only if rows were reported. Example: two objects of type A and one of type
        /// B give the set {A, B}. With no subscriber or a null batch, the callback runs unwrapped.
        /// </summary>
        int 完成批次(IEnumerable 对象, Func<IEnumerable, int> 保存)
        {
            if (数据提交 == null || 对象 == null) return 保存(对象);
            var 表名 = new HashSet<string>();
            int 行数 = 保存(记录批次类型(对象, 表名));
            if (行数 > 0) 通知已提交变化(表名.ToArray());
            return 行数;
        }

        /// <summary>
        /// Lazy iterator: names are added only while the consumer enumerates, so the set is
        /// complete only after the save has walked the whole sequence. Null elements are passed on
        /// without adding a name.
        /// </summary>
        static IEnumerable 记录批次类型(IEnumerable 对象, HashSet<string> 表名)
        {
            foreach (var one in 对象)
            {
                if (one != null) 表名.Add(one.GetType().Name);
                yield return one;
            }
        }


        /// <summary>
        /// 备份数据库 严厉限制 需要先执行通知备份数据库
        /// </summary>
        /// <returns></returns>
        public string 立即备份数据库()
        {
            // Forcing the flag means the copy runs whenever the main file exists, even if no write
            // has happened since the last backup.
            需要备份数据库 = true;
            return 备份数据库();
        }

        /// <summary>
        /// 备份数据库 严厉限制 需要先执行通知备份数据库
        /// </summary>
        /// <returns></returns>
        public string 备份数据库()
        {
            // Works on fixed paths relative to the current directory. With the flag set and
            // 数据库/数据库.sqlite present, a 数据库_备份.sqlite larger than the main file is renamed to a
            // timestamped name, and rename errors are ignored. If 数据库_备份.sqlite still exists, the
            // target becomes 数据库_备份2.sqlite (deleted first); otherwise it is 数据库_备份.sqlite. The
            // full path of that target is returned, or the main file's path when nothing was
            // copied.
            string 数据库;
            数据库 = Path.Combine("数据库", "数据库.sqlite");
            if (File.Exists(数据库))
            {
                if (需要备份数据库)
                {
                    long len = 获取文件大小(数据库);
                    数据库 = Path.Combine("数据库", "数据库_备份.sqlite");
                    long len2 = 获取文件大小(数据库);
                    if (len2 > len)
                    {
                        try
                        {
                            File.Move(数据库, Path.Combine(".", "数据库", string.Format("数据库{0:yy年M月d日H时m分s秒}.sqlite", DateTime.Now)));
                        }
                        catch (Exception) { }
                    }
                    if (File.Exists(数据库))
                    {
                        数据库 = Path.Combine("数据库", "数据库_备份2.sqlite");
                        if (File.Exists(数据库)) File.Delete(数据库);
                    }



                    // Copies this helper's own connection. Backup throws if the target resolves to
                    // the source file, and the flag is cleared only when Backup returns without
                    // throwing.
                    Backup(数据库);

                    需要备份数据库 = false;
                }
            }
            return Path.GetFullPath(数据库);
        }

        /// <summary>
        /// 获取指定文件大小
        /// </summary>
        /// <param name="sFullName"></param>
        /// <returns></returns>
        public static long 获取文件大小(string sFullName)
        {
            // A missing file counts as 0 bytes, so in 备份数据库 a missing backup is never larger than
            // the main file.
            long lSingleFileSize = 0;
            if (File.Exists(sFullName))
                lSingleFileSize = new FileInfo(sFullName).Length;
            return lSingleFileSize;
        }

        /// <summary>
        /// 强制通知备份
        /// </summary>
        public void 通知备份数据库()
        {
            需要备份数据库 = true;
        }

        /// <summary>
        /// Lazily opens the main database. Under the shared lock, if main is still null it checks
        /// the latch, calls 基础功能.打开数据库() and returns whatever main holds afterwards, so null is
        /// possible if that call leaves main unset. The setter checks the latch only for non-null
        /// values, so clearing the slot stays possible after the latch is set.
        /// </summary>
        public static SQLiteHelper 主
        {
            get
            {
                lock (objForLock)
                {
                    if (main == null)
                    {
                        确保允许创建连接();
                        基础功能.打开数据库();
                    }
                    return main;
                }
            }
            set
            {
                lock (objForLock)
                {
                    if (value != null) 确保允许创建连接();
                    main = value;
                }
            }
        }

        /// <summary>数据库公共同步锁.</summary>
        public static object 数据库同步锁
        {
            get { return objForLock; }
        }

        /// <summary>在数据库公共锁内执行独占操作。
        /// 用有限等待而不裸阻塞。
        /// 返回 false 表示等待期内锁仍被别的线程占着，调用方应跳过这一轮而不是强行写库。</summary>
        public bool 尝试独占执行(Action 操作, int 等待毫秒)
        {
            if (操作 == null) throw new ArgumentNullException("操作");
            if (等待毫秒 < 0) throw new ArgumentOutOfRangeException("等待毫秒");
            // Waits at most 等待毫秒 for the shared lock, and 0 means a single try without waiting.
            // Monitor is reentrant, so a thread that already holds the lock gets in at once. An
            // exception from 操作 propagates after the lock is released.
            if (!Monitor.TryEnter(objForLock, 等待毫秒)) return false;
            try { 操作(); return true; }
            finally { Monitor.Exit(objForLock); }
        }

        #region 常用函数
        /// <summary>
        /// Path reported by the current connection. After 清空数据库 swaps cnn, this follows the new
        /// connection.
        /// </summary>
        public string 路径
        {
            get { return cnn.DatabasePath; }
        }

        public string 备份()
        {
            // Names the copy after this helper's file plus a timestamp to the second under ./数据库,
            // then copies 主's connection there. Two calls within the same second produce the same
            // name, and Backup then replaces the earlier file.
            备份路径 = Path.Combine(".", "数据库", string.Format("{0}{1:yy年M月d日H时m分s秒}.sqlite", Path.GetFileNameWithoutExtension(路径), DateTime.Now));
            主.Backup(备份路径);
            return 备份路径;
        }

        public string 备份副本()
        {
            // Always targets the fixed ./数据库/数据库_备份.sqlite. When that file already exists, Backup
            // swaps the new copy in with File.Replace.
            备份路径 = Path.Combine(".", "数据库", "数据库_备份.sqlite");
            主.Backup(备份路径);
            return 备份路径;
        }
        #endregion

        /// <summary>
        /// Last path written by 备份 or 备份副本; both methods share it.
        /// </summary>
        public string 备份路径;

        /// <summary>
        /// The latch is checked before the ConnDic lock and again inside it, so a latch set while
        /// this thread waited still stops it from adding a connection. A cached connection is
        /// reused whatever flags F carries, and F then only matters for later reopens through 打开标志.
        /// </summary>
        public SQLiteHelper(string dbPath, SQLiteOpenFlags F = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create)
        {
            打开标志 = F;
            确保允许创建连接();
            lock (ConnDic)
            {
                确保允许创建连接();
                if (!ConnDic.TryGetValue(dbPath, out cnn))
                {
                    cnn = new SQLiteConnection(dbPath, F, false);//写入数据时 注意. 必须传入false
                    ConnDic.Add(dbPath, cnn);
                }
            }
        }

        public void Close()
        {
            // Closing affects every helper that shares this cached connection, not just this one.
            lock (objForLock)
            {
                if (cnn == null) return; //关闭时 可能已经关闭. 二次关闭是可以的. 二次关闭可能s性能不好. cnn变化了.
                lock (ConnDic)
                {
                    ConnDic.Remove(cnn.DatabasePath);
                }
                cnn.Close();

                //不要设置为NULL. 因为不知道 是不是 在调用后还会运行.. 依赖这个对象不能为null. 读写会有异常..
                //效率会低一点. 但是这个程序效率要求不高.

            }
        }

        /// <summary>设置静默门闩。
        /// 门闩不会恢复，之后任何路径都不能重新创建数据库连接。</summary>
        internal static void 禁止创建新连接()
        {
            // Interlocked.Exchange makes the value visible to other threads without needing
            // objForLock.
            Interlocked.Exchange(ref 已进入母盘清理静默状态, 1);
        }

        internal static void 关闭全部连接并保持静默()
        {
            // The latch is set first, so no constructor or Backup can start a new connection while
            // the cache is being emptied. Every cached connection is closed even when some fail,
            // the static slots are cleared, and only then is the first failure rethrown inside an
            // InvalidOperationException.
            禁止创建新连接();
            Exception 首个异常 = null;
            lock (objForLock)
            {
                lock (ConnDic)
                {
                    // Distinct makes sure a connection stored under more than one key is closed
                    // only once.
                    SQLiteConnection[] 连接组 = ConnDic.Values.Where(x => x != null).Distinct().ToArray();
                    ConnDic.Clear();
                    foreach (var one in 连接组)
                    {
                        try { one.Close(); }
                        catch (Exception 异常) { 首个异常 = 首个异常 ?? 异常; }
                    }
                    main = null;
                    次要 = null;
                    重要 = null;
                }
            }
            if (首个异常 != null) throw new InvalidOperationException("关闭数据库连接失败", 首个异常);
        }

        private static void 确保允许创建连接()
        {
            // CompareExchange with equal compare and exchange values is an atomic read that never
            // changes the field.
            if (Interlocked.CompareExchange(ref 已进入母盘清理静默状态, 0, 0) != 0)
                throw new InvalidOperationException("母盘清理已进入数据库静默状态，禁止重新创建数据库连接");
        }

        public int CreateTables<T>()
        {
            lock (objForLock)
            {
                return (int)cnn.CreateTable<T>();
            }
        }

        public int CreateTables(Type type)
        {
            lock (objForLock)
            {
                return (int)cnn.CreateTable(type);
            }
        }

        public int Delete(object obj)
        {
            通知备份数据库();
            lock (objForLock)
            {
                // The notification uses the runtime type's simple name as the table name, and that
                // name is what 数据提交 handlers receive.
                return 完成写入(cnn.Delete(obj), obj.GetType().Name);
            }
        }

        public int DeleteRange<T>(IEnumerable<T> list)
        {
            通知备份数据库();
            lock (objForLock)
            {
                int n = 0;
                // All deletes run in one transaction, so either every element's delete is kept or
                // none is, and n is the summed row count. The notification fires after
                // RunInTransaction has committed, so the in-transaction guard does not suppress it
                // unless a caller's own transaction is still open.
                cnn.RunInTransaction(() =>
                {
                    foreach (T each in list)
                    {
                        n += cnn.Delete(each);
                    }
                });
                return 完成写入(n, typeof(T).Name);
            }
        }


        public static void 打开(string 数据库目录, string v)
        {
            lock (objForLock)
            {
                // Must run before 打开数据库, which combines its file names with 数据库目录. main opens at
                // path v as given, while 次要 always opens 次要数据库.sqlite inside the directory; 重要 is
                // not set here.
                SQLiteHelper.数据库目录 = 数据库目录;
                SQLiteHelper.main = new SQLiteHelper(v, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
                SQLiteHelper.次要 = new SQLiteHelper(Path.Combine(数据库目录, "次要数据库.sqlite"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
            }
        }

        /// <summary>
        /// Set only by 打开. While it is still null, Path.Combine in 打开数据库 throws
        /// ArgumentNullException.
        /// </summary>
        static string 数据库目录;

        public static SQLiteHelper 打开数据库(string name, string mm)
        {
            SQLiteHelper 数据库;
            var 数据库文件 = Path.Combine(数据库目录, name + ".sqlite");
            // Tries the existing file first without the Create flag, and only a CannotOpen result
            // is retried with Create; any other SQLite error propagates. Both attempts go through
            // the connection cache, so a path already cached just returns its existing connection.
            try
            {
                数据库 = new SQLiteHelper(数据库文件, SQLiteOpenFlags.ReadWrite);
            }
            catch (SQLiteException ex)
            {
                if (ex.Result == SQLite3.Result.CannotOpen)
                {
                    数据库 = new SQLiteHelper(数据库文件, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
                }
                else throw;
            }
            return 数据库;
        }

        /// <summary>
        /// 导入外部数据. 但是要求数据库表完全一致..
        /// </summary>
        /// <param name="name">附加的库的数据库名字</param>
        /// <param name="表名s"></param>
        /// <returns></returns>
        public int 导入(string name, IList<string> 表名s)
        {
            // Runs the connection's importData under the shared lock. Unlike the other writes, it
            // neither sets the backup flag nor raises 数据提交.
            lock (objForLock)
            {
                var n = 0;
                n = cnn.importData(name, 表名s);
                return n;
            }
        }

        public int Add(object a)
        {
            return Insert(a);
        }

        public int DeleteAll<T>()
        {
            通知备份数据库();
            lock (objForLock)
            {
                // Notifies only when rows were removed, so clearing an already empty table raises
                // nothing.
                return 完成写入(cnn.DeleteAll<T>(), typeof(T).Name);
            }
        }

        /// <summary>
        /// Despite the name, this drops the table for T rather than deleting its rows.
        /// </summary>
        public int Delete<T>() { return this.删除表<T>(); }

        public int 删除表(string n)
        {
            // Unlike 删除表<T>, the name and type overloads don't set the backup flag.
            lock (objForLock)
            {
                return cnn.DropTable(n);
            }
        }

        public int 删除表(Type type)
        {
            lock (objForLock)
            {
                return cnn.DropTable(type);
            }
        }

        public int 删除表<T>()
        {
            通知备份数据库();
            lock (objForLock)
            {
                return cnn.DropTable<T>();
            }
        }

        public int Insert(object data)
        {
            通知备份数据库();
            lock (objForLock)
            {
                // A null data yields a null table name. That name is passed on only if the insert
                // reports rows.
                return 完成写入(cnn.Insert(data), data?.GetType().Name);
            }
        }

        public int InsertAll(IEnumerable objects)
        {
            通知备份数据库();
            lock (objForLock)
            {
                return 完成批次(objects, o => cnn.InsertAll(o));
            }
        }

        public int TryInsertAll(IEnumerable objects)
        {
            通知备份数据库();
            lock (objForLock)
            {
                // Same flow as InsertAll but through the connection's TryInsertAll. The table
                // names come from whatever elements the callback enumerates.
                return 完成批次(objects, cnn.TryInsertAll);
            }
        }

        /// <summary>
        /// 安全地改变了. 以前的 "已经优化了"
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Update(object obj)
        {
            通知备份数据库();
            lock (objForLock)
            {
                return 完成写入(cnn.Update(obj), obj.GetType().Name);
            }
        }

        #region 这些代码是为了优化插入 性能优化了.    留.不好用..
        /// <summary>
        /// 效率不高.. 不排序?
        /// </summary>
        /// <param name="表名"></param>
        /// <param name="字段"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        internal void Set(string 表名, string 字段, object key, object val)
        {
            // Queues a field change in the static 记录.list instead of writing it, and nothing
            // reaches the database until Update() is called. The list is shared by all helpers and
            // is not guarded by objForLock. A later call for the same table and key either appends
            // a new field or overwrites the value of an existing one.
            var data = 记录.list.Find(item => item.表名 == 表名 && item.key == key);
            if (data == null)
            {
                data = new 记录() { key = key, 表名 = 表名 };
                记录.list.Add(data);
                var 字段值 = new 记录.字段值()
                {
                    val = val,
                    字段 = 字段
                };
                data.字段值List.Add(字段值);
            }
            else
            {
                var 字段值 = data.字段值List.Find(item => item.字段 == 字段);
                if (字段值 == null)
                {
                    字段值 = new 记录.字段值()
                    {
                        字段 = 字段
                    };
                    data.字段值List.Add(字段值);
                }
                字段值.val = val;
            }
        }

        /// <summary>
        /// One pending row update: the table, the primary key value, and the changed fields in the
        /// order they were first set.
        /// </summary>
        private class 记录
        {
            internal static List<记录> list = new List<记录>(10);
            internal string 表名;

            internal class 字段值
            {
                internal string 字段;
                internal object val;
            }

            internal object key;
            internal List<字段值> 字段值List = new List<字段值>(3);

            internal void Update()
            {
                // Builds one UPDATE with a ? for each field, then binds the key last to match the
                // trailing where clause. Example: fields A and B on table T with key column Id
                // give "update T set A=?,B=? where Id=?" bound as (valA, valB, key). The key
                // column comes from 主's table mappings, so First throws if 主 has not mapped that
                // table yet.
                string command = "update " + 表名 + " set ";
                List<object> list = new List<object>(字段值List.Count + 1);
                foreach (var item in 字段值List)
                {
                    command += item.字段 + "=?,";
                    list.Add(item.val);
                }
                // The key column comes from the table's mapping. The key value is bound after the
                // field values.
                list.Add(key);
                command = command.TrimEnd(',') + " where " + SQLiteHelper.主.cnn.TableMappings.First(m => m.TableName == 表名).PK.Name + "=?";
                SQLiteHelper.主.Execute(command, list.ToArray());
            }
        }

        public void Update()
        {
            // Swaps in a fresh list before flushing, so records queued during the flush go to the
            // new list. If one record's Update throws, the rest of the taken list is not written
            // and is no longer queued.
            var _list = 记录.list;
            记录.list = new List<记录>();
            foreach (var item in _list)
            {
                item.Update();
            }
        }
        #endregion


        public int Update(object 对象, string 字段, object val)
        {
            // Sets the mapped property on the object first, then writes just that column by
            // primary key. First throws if the column is not in the mapping. The table name passed
            // on is the type's name, not the mapping's table name.
            Type type = 对象.GetType();
            TableMapping tableInfo = cnn.GetMapping(type);
            var 要修改的列 = tableInfo.Columns.First(item => item.Name == 字段);
            要修改的列.SetValue(对象, val);

            return Update(type.Name, 字段, tableInfo.PK.Name, tableInfo.PK.GetValue(对象), val);
        }

        /// <summary>
        /// 更新指定对象的指定属性.必须是自增加编号的那种. 不适用.
        /// </summary>
        /// <param name="对象"></param>
        /// <param name="字段"></param>
        /// <returns></returns>
        public int Update(object 对象, string 字段)
        {
            // Reads the current property value and writes only that column, keyed by the mapped
            // primary key.
            Type type = 对象.GetType();
            TableMapping tableInfo = cnn.GetMapping(type);
            var 要修改的列 = tableInfo.Columns.First(item => item.Name == 字段);
            var val = 要修改的列.GetValue(对象);
            return Update(type.Name, 字段, tableInfo.PK.Name, tableInfo.PK.GetValue(对象), val);
        }


        public int Update(string 表名, string 要改的字段名, string key字段, object key, object val)
        {
            // Table and column names are spliced into the SQL text. Only the new value and the key
            // are bound, in the order of the two ? marks. No backup flag is set here.
            string sql = "update " + 表名 + " set " + 要改的字段名 + "=? where " + key字段 + "=?";
            lock (objForLock)
            {
                return 完成写入(cnn.Execute(sql, val, key), 表名);
            }
        }

        internal int 保存异步批次(object[] 对象, bool 仅添加)
        {
            // Entry point for background batch saves. No earlier state is passed, so no
            // fingerprint comparison happens on this first attempt.
            return 执行可恢复保存批次(对象, 仅添加, null);
        }

        private static void 通知诊断写前状态(string 路径, object[] 对象, 保存前状态[] 状态)
        {
            try
            {
                // Sends 保存诊断 the type, table and key of at most the first 64 objects, plus the
                // remaining count; example: 100 objects give 64 entries and 36. It does nothing
                // when the state array is shorter than needed, and it swallows any failure so
                // diagnostics can't abort the save.
                int 总数 = 对象 == null ? 0 : 对象.Length;
                int n = 总数 > 64 ? 64 : 总数;
                if (状态 == null || 状态.Length < n) return;
                var 类型名 = new string[n]; var 表名 = new string[n]; var 主键 = new object[n];
                for (int i = 0; i < n; i++)
                {
                    类型名[i] = 对象[i].GetType().Name;
                    var 映射 = 状态[i].映射; 表名[i] = 映射 == null ? null : 映射.TableName;
                    主键[i] = 状态[i].主键;
                }
                保存诊断.记录写前状态就绪(路径, 类型名, 表名, 主键, 总数 - n);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Quotes an identifier for SQL by doubling inner double quotes; for example a"b becomes
        /// "a""b".
        /// </summary>
        private static string 引用标识符(string 名称) { return "\"" + 名称.Replace("\"", "\"\"") + "\""; }
        private string 读取保存前指纹(TableMapping 映射, object 主键)
        {
            // Returns a SHA-256 of the stored row, or null when the mapping has no key or no row
            // has that key, as before a first insert. Each column is rendered by quote() and
            // prefixed with its length and a colon, so column boundaries can't blur. Example: Id=5
            // and Name='ab' give 1:5 and 4:'ab', joined as 1:54:'ab'.
            if (映射.PK == null) return null;
            var 列名 = 映射.Columns.Select(c => "quote(" + 引用标识符(c.Name) + ")").ToArray();
            var 拼接 = string.Join(" || ", 列名.Select(c => "length(" + c + ") || ':' || " + c));
            var 编码 = cnn.ExecuteScalar<string>("select " + 拼接 + " from " + 引用标识符(映射.TableName) + " where " + 引用标识符(映射.PK.Name) + " = ?", 主键);
            if (编码 == null) return null;
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(编码)));
        }

        /// <summary>
        /// 异步保存必须把一批数据整体写入或整体回滚。软件崩溃会留下未提交的SQLite事务，
        /// 下次打开时自动回滚；正常异常时反向恢复对象编号，避免调用者误以为尚未保存。
        /// </summary>
        private int 执行可恢复保存批次(object[] 对象, bool 仅添加, 保存前状态[] 原状态)
        {
            lock (objForLock)
            {
                // Fails before touching data when the handle is closed or a transaction is already
                // open. Before the transaction it records each object's mapping and key. Inside
                // the transaction it brings the tables up to the mapping, fingerprints the rows,
                // compares them with 原状态 on a retry, then writes each object and requires every
                // write to report a row.
                if (cnn == null || cnn.Handle == null)
                    throw new InvalidOperationException("数据库连接已关闭，异步保存不能访问已置零的原生句柄");
                int 事务前自动提交 = -1;
                // sqlite3_get_autocommit returns 0 while a transaction is open. The assignment
                // inside the condition keeps that value for diagnostics, and the value stays -1
                // when IsInTransaction has already answered.
                if (cnn.IsInTransaction || (事务前自动提交 = SQLitePCL.raw.sqlite3_get_autocommit(cnn.Handle)) == 0)
                {
                    try { 保存诊断.记录写前门槛拒绝(事务前自动提交); }
                    catch (Exception) { }
                    throw new InvalidOperationException("异步保存不能加入尚未确认提交的外层事务");
                }
                string 路径快照 = null;
                try { 路径快照 = cnn.DatabasePath; } catch (Exception) { }
                try { 保存诊断.记录业务写前(路径快照, 事务前自动提交); }
                catch (Exception) { }
                通知备份数据库();

                // The distinct types are used both for the table check inside the transaction and
                // for the names sent with 数据提交 after commit.
                var 类型 = 对象.Select(a => a.GetType()).Distinct().ToArray();
                // Keys are captured before any insert, so for auto-increment rows they hold the
                // pre-save value that the rollback path writes back.
                保存前状态[] 状态 = 对象.Select(a =>
                {
                    var 映射 = cnn.GetMapping(a.GetType());
                    return new 保存前状态 { 映射 = 映射, 主键 = 映射.PK == null ? null : 映射.PK.GetValue(a) };
                }).ToArray();
                bool 已取得保存前状态 = false;
                bool 动作已跑完 = false;
                bool 瞬间已采样 = false;
                int 瞬间主码 = 0;
                int 瞬间扩展 = 0;
                int 行数 = 0;
                try
                {
                    cnn.RunInTransaction(() =>
                    {
                        try
                        {
                        foreach (var 类型项 in 类型)
                        {
                            var 映射 = cnn.GetMapping(类型项);
                            var 已有列 = cnn.GetTableInfo(映射.TableName);
                            // The type's table gets CreateTable when any mapped column is absent
                            // from its table info, compared case-insensitively. A missing table
                            // has no columns, so it is created here too.
                            if (映射.Columns.Any(c => !已有列.Any(a => string.Equals(a.Name, c.Name, StringComparison.OrdinalIgnoreCase))))
                                cnn.CreateTable(类型项);
                        }
                        for (int i = 0; i < 状态.Length; i++)
                        {
                            // On a retry, each row must still match the key and fingerprint taken
                            // during the failed attempt. A difference means another write changed
                            // it, and the throw rolls the transaction back instead of overwriting
                            // that change.
                            状态[i].行指纹 = 读取保存前指纹(状态[i].映射, 状态[i].主键);
                            if (原状态 != null && (!Equals(原状态[i].主键, 状态[i].主键) || 原状态[i].行指纹 != 状态[i].行指纹))
                                throw new InvalidOperationException("待恢复记录已被其它写入改变，保留未确认批次，不能覆盖新数据");
                        }
                        已取得保存前状态 = true;
                        通知诊断写前状态(路径快照, 对象, 状态);
                        foreach (var 项 in 对象)
                        {
                            // In update mode, an update that touches no row falls back to an
                            // insert. In either mode, a result of 0 or less aborts the whole
                            // transaction.
                            int r = 仅添加 ? cnn.Insert(项, "", 项.GetType()) : cnn.Update(项, 项.GetType());
                            if (!仅添加 && r == 0) r = cnn.Insert(项, "", 项.GetType());
                            if (r <= 0) throw new InvalidOperationException("保存未产生已确认的数据变化");
                            行数 += r;
                        }
                        动作已跑完 = true;
                        // The low byte of the extended code is SQLite's primary result code, so
                        // both are recorded. They are sampled before the commit.
                        try { int 扩展码 = (int)SQLite3.ExtendedErrCode(cnn.Handle); 保存诊断.记录写完待提交(路径快照, 行数, 扩展码 & 255, 扩展码); }
                        catch (Exception) { }
                        }
                        catch (Exception)
                        {
                            // RunInTransaction 回滚会抹掉原生最近码，必须在回滚前于此处采样。
                            try
                            {
                                int 扩展码 = (int)SQLite3.ExtendedErrCode(cnn.Handle);
                                瞬间扩展 = 扩展码;
                                瞬间主码 = 扩展码 & 255;
                                瞬间已采样 = true;
                            }
                            catch (Exception) { }
                            // The sampled codes feed only 记录批次失败. The original exception is
                            // rethrown unchanged.
                            throw;
                        }
                    });
                }
                catch (Exception ex)
                {
                    // RunInTransaction 回滚只撤销 SQL 写入，内存里已经赋予的对象编号
                    // 不会随之恢复。这里在异常边界恢复到开始前状态。
                    var sqlite异常 = ex as SQLiteException;
                    // Keys are restored only when the failure is a SQLiteException, the pre-save
                    // states exist, and autocommit is back on, meaning the transaction really was
                    // rolled back. Otherwise the objects keep whatever keys were assigned, and
                    // only auto-increment keys are ever written back.
                    if (sqlite异常 != null && 已取得保存前状态 && SQLitePCL.raw.sqlite3_get_autocommit(cnn.Handle) != 0)
                    {
                        try
                        {
                            for (int i = 0; i < 状态.Length; i++)
                                if (状态[i].映射.HasAutoIncPK) 状态[i].映射.PK.SetValue(对象[i], 状态[i].主键);
                        }
                        catch (Exception 恢复异常)
                        {
                            try { 记录批次失败(路径快照, "pk-restore", true, true, false, sqlite异常, 瞬间已采样, 瞬间主码, 瞬间扩展, null); }
                            catch (Exception) { }
                            throw new AggregateException("事务已回滚，但对象编号未能恢复", ex, 恢复异常);
                        }
                        // Full, Busy and Locked are treated as retryable: the thrown 已回滚保存异常
                        // carries a callback that reruns the batch with the recorded states. Any
                        // other SQLite error, and any non-SQLite exception, falls through to
                        // logging and rethrows the original exception.
                        if (sqlite异常.Result == SQLite3.Result.Full || sqlite异常.Result == SQLite3.Result.Busy || sqlite异常.Result == SQLite3.Result.Locked)
                        {
                            try { 记录批次失败(路径快照, 动作已跑完 ? "commit" : "write", true, true, true, sqlite异常, 瞬间已采样, 瞬间主码, 瞬间扩展, 1); }
                            catch (Exception) { }
                            throw new 已回滚保存异常(ex, 项目 =>
                            {
                                if (ReferenceEquals(项目, 对象)) return 执行可恢复保存批次(对象, 仅添加, 状态);
                                // A subset must keep the original order and hold the same
                                // references, because the walk only moves forward. Example: 对象
                                // [a,b,c] and 项目 [a,c] give 新状态 [状态0, 状态2]. An element that is not
                                // in 对象 would run 旧位置 past the end and throw.
                                var 新状态 = new 保存前状态[项目.Length]; int 旧位置 = 0;
                                for (int i = 0; i < 项目.Length; i++) { while (!ReferenceEquals(对象[旧位置], 项目[i])) 旧位置++; 新状态[i] = 状态[旧位置++]; }
                                return 执行可恢复保存批次(项目, 仅添加, 新状态);
                            });
                        }
                    }
                    try
                    {
                        int? 自动提交 = null;
                        bool? 恢复资格 = null;
                        try { int 值 = SQLitePCL.raw.sqlite3_get_autocommit(cnn.Handle); 自动提交 = 值; 恢复资格 = sqlite异常 != null && 值 != 0; }
                        catch (Exception) { }
                        // The stage label records where the save failed: prewrite before the
                        // fingerprints were taken, write during the saves, and commit once every
                        // save had run.
                        记录批次失败(路径快照, 动作已跑完 ? "commit" : (已取得保存前状态 ? "write" : "prewrite"), 已取得保存前状态, 恢复资格, false, sqlite异常, 瞬间已采样, 瞬间主码, 瞬间扩展, 自动提交);
                    }
                    catch (Exception) { }
                    throw;
                }
                int 提交后自动提交 = -1;
                // Diagnostics after the commit are best effort. The notification that follows
                // sends each type's simple name.
                try { 提交后自动提交 = SQLitePCL.raw.sqlite3_get_autocommit(cnn.Handle); } catch (Exception) { }
                try { 保存诊断.记录事务已提交(路径快照, 行数, 提交后自动提交); }
                catch (Exception) { }
                通知已提交变化(类型.Select(a => a.Name).ToArray());
                return 行数;
            }
        }

        private static void 记录批次失败(string 路径, string 阶段, bool 写前状态, bool? 回滚, bool 恢复资格, SQLiteException sqlite异常, bool 瞬间已采样, int 瞬间主码, int 瞬间扩展, int? 自动提交)
        {
            // Prefers the codes sampled inside the transaction. Otherwise only the primary code
            // from the exception is known, and the source label says so; with neither, both codes
            // stay null.
            int? 主码 = null; int? 扩展 = null; string 来源 = "异常主码未取扩展";
            if (瞬间已采样) { 主码 = 瞬间主码; 扩展 = 瞬间扩展; 来源 = "失败瞬间"; }
            else if (sqlite异常 != null) 主码 = (int)sqlite异常.Result;
            保存诊断.记录失败(阶段, 路径, 写前状态, 回滚, 恢复资格, 主码, 扩展, 来源, 自动提交);
        }

        /// <summary>原子保存多条记录. 如果失败会报错.</summary>
        public int 保存All(IEnumerable objects)
        {
            通知备份数据库();
            lock (objForLock)
            {
                return 完成批次(objects, cnn.保存All);
            }
        }

        public int UpdateAll(IEnumerable objects)
        {
            通知备份数据库();
            lock (objForLock)
            {
                return 完成批次(objects, o => cnn.UpdateAll(o));
            }
        }

        /// <summary>
        /// 保存一个对象 有一个自增加编号
        /// </summary>
        internal int 保存(存储类型 o)
        {
            // 编号 0 marks an unsaved object, whose auto-increment key is assigned by the insert.
            if (o.编号 == 0) return Add(o);
            else return Update(o);
        }

        /// <summary>
        /// Direct imports of SQLite's online backup functions from the native sqlite3 library, used
        /// only by 创建一致性临时备份 with raw connection handles.
        /// </summary>
        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_backup_init(IntPtr 目标数据库, [MarshalAs(UnmanagedType.LPStr)] string 目标名称, IntPtr 源数据库, [MarshalAs(UnmanagedType.LPStr)] string 源名称);
        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern SQLite3.Result sqlite3_backup_step(IntPtr 备份句柄, int 页面数量);
        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern SQLite3.Result sqlite3_backup_finish(IntPtr 备份句柄);

        public int Execute(string sql, params object[] args)
        {
            lock (objForLock)
            {
                return cnn.Execute(sql, args);
            }
        }

        /// <summary>
        /// 备份数据库..使用新特性
        /// 用SQLite备份API拷贝一致快照，检查完整性后再替换目标文件。
        /// </summary>
        public string Backup(string destFileName)
        {
            if (string.IsNullOrEmpty(destFileName)) throw new ArgumentException("备份路径不能为空", "destFileName");
            // 用SQLite备份API从连接的一致快照拷贝，并在替换前检查备份库完整性。
            string 源路径 = Path.GetFullPath(cnn.DatabasePath);
            string 目标 = Path.GetFullPath(destFileName);
            if (string.Equals(源路径, 目标, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("备份路径不能与源数据库相同", "destFileName");
            string 目录=Path.GetDirectoryName(目标); string 临时=目标+".tmp."+Guid.NewGuid().ToString("N");
            // Holding the lock for the whole copy keeps every locked operation of any helper out
            // until it finishes. The latch is checked again here because the copy opens new
            // connections.
            lock (objForLock)
            {
                确保允许创建连接();
                if (cnn == null || cnn.Handle == null) throw new InvalidOperationException("数据库连接已关闭，不能创建备份");
                try
                {
                    try
                    {
                        if(!Directory.Exists(目录))Directory.CreateDirectory(目录);
                        创建一致性临时备份(临时);
                        using (var 检查连接=new SQLiteConnection(临时,SQLiteOpenFlags.ReadOnly,false))
                        {
                            var 检查结果=检查连接.ExecuteScalar<string>("PRAGMA quick_check");
                            if(!string.Equals(检查结果,"ok",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("数据库备份完整性检查失败: "+(检查结果??"无结果"));
                        }
                        // File.Replace needs an existing target, so a first backup uses Move
                        // instead. The finally then finds no temp file left on success and deletes
                        // it on any failure.
                        if(File.Exists(目标))File.Replace(临时,目标,null); else File.Move(临时,目标);
                    }
                    catch (SQLiteException ex) { throw new InvalidDataException("数据库备份失败，源数据库可能已经损坏: " + ex.Message, ex); }
                }
                finally { if (File.Exists(临时)) File.Delete(临时); }
            }
            return cnn.DatabasePath;
        }

        /// <summary>按SQLite备份API创建临时文件。</summary>
        private void 创建一致性临时备份(string 临时路径)
        {
            // Copies 128 pages per step. A Busy or Locked step sleeps 50 ms and retries, and 60 in
            // a row, about three seconds of waiting, abort the backup, while any successful step
            // resets the count. The loop ends on Done or any other code, and only Done is
            // accepted. finish runs exactly once, either explicitly on success or in the finally
            // while the handle is still set.
            SQLiteConnection 目标 = null; IntPtr 句柄 = IntPtr.Zero;
            try
            {
                目标 = new SQLiteConnection(临时路径, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, false);
                // The temp connection waits up to three seconds on its own locks while it is being
                // written.
                目标.BusyTimeout = TimeSpan.FromSeconds(3);
                句柄 = sqlite3_backup_init(目标.Handle.DangerousGetHandle(), "main", cnn.Handle.DangerousGetHandle(), "main");
                // A zero handle means backup_init failed, and the error message is read from the
                // destination connection.
                if (句柄 == IntPtr.Zero) throw SQLiteException.New(SQLite3.Result.Error, SQLite3.GetErrmsg(目标.Handle));
                SQLite3.Result 状态; int 忙重试 = 0;
                do
                {
                    状态 = sqlite3_backup_step(句柄, 128);
                    if (状态 == SQLite3.Result.Busy || 状态 == SQLite3.Result.Locked)
                    {
                        忙重试++;
                        if(忙重试>=60) throw SQLiteException.New(状态, "数据库持续繁忙，无法创建一致性备份");
                        Thread.Sleep(50);
                    }
                    else 忙重试=0;
                }
                while (状态 == SQLite3.Result.OK || 状态 == SQLite3.Result.Busy || 状态 == SQLite3.Result.Locked);
                if (状态 != SQLite3.Result.Done) throw SQLiteException.New(状态, SQLite3.GetErrmsg(目标.Handle));
                状态 = sqlite3_backup_finish(句柄); 句柄 = IntPtr.Zero;
                if (状态 != SQLite3.Result.OK) throw SQLiteException.New(状态, SQLite3.GetErrmsg(目标.Handle));
            }
            finally
            {
                if (句柄 != IntPtr.Zero) sqlite3_backup_finish(句柄);
                if (目标 != null) 目标.Dispose();
            }
        }

        public void 删除数据main库文件()
        {
            lock (objForLock)
            {
                lock (ConnDic)
                {
                    // Refuses while a transaction is open. Otherwise it deletes this helper's file
                    // and, if this helper is main, empties the slot so the next use of 主 opens the
                    // database again.
                    if (cnn.IsInTransaction)
                        throw new InvalidOperationException("数据库事务尚未完成，不能删除数据库。");
                    删除数据库文件();
                    if (SQLiteHelper.main == this) SQLiteHelper.main = null;
                }
            }
        }

        public void 清空数据库()
        {
            lock (objForLock)
            {
                lock (ConnDic)
                {
                    确保允许创建连接();
                    if (cnn.IsInTransaction)
                        throw new InvalidOperationException("数据库事务尚未完成，不能清空数据库。");
                    // Deletes the file, then opens a fresh empty database at the same path with
                    // the original flags plus Create and the same busy timeout. It also updates
                    // the cache entry for that path. Helpers that already held the old connection
                    // keep the closed one.
                    string path = cnn.DatabasePath;
                    var 忙等待=cnn.BusyTimeout;
                    删除数据库文件();
                    cnn = new SQLiteConnection(path, 打开标志 | SQLiteOpenFlags.Create, false);
                    cnn.BusyTimeout=忙等待;
                    ConnDic[path] = cnn;
                }
            }
        }

        // 删除失败时必须重新打开原路径，
        // 不能让调用方拿着一个已被 Close() 关闭的 SQLite 连接继续使用。
        private void 删除数据库文件()
        {
            // Closes first so the connection does not hold the file during deletion. If deletion
            // fails, the original file is reopened without Create and recached, then the delete
            // error is rethrown; if reopening also fails, both errors are wrapped together. On
            // success, cnn stays the closed connection until the caller replaces it.
            string path = cnn.DatabasePath;
            var 忙等待=cnn.BusyTimeout;
            Close();
            try { File.Delete(path); }
            catch (Exception exception)
            {
                try
                {
                    cnn = new SQLiteConnection(path, 打开标志 & ~SQLiteOpenFlags.Create, false);
                    cnn.BusyTimeout=忙等待;
                    ConnDic[path] = cnn;
                }
                catch (Exception recoverException) { throw new AggregateException("删除数据库失败，且原数据库连接恢复失败。", exception, recoverException); }
                throw;
            }
        }

        public List<T> ToListAll<T>() where T : new()
        {
            Type type = typeof(T);
            // The table name is the type's simple name, not its mapping's table name, and the
            // query runs without the shared lock.
            string sql = "select * from " + type.Name;
            return cnn.Query<T>(sql);
        }


        /// <summary>
        /// 恢复一张全新的数据库表. 只能恢复当前版本的表. 用于移动应用初始化数据库表.
        /// </summary>
        public List<T> 恢复ListAll<T>(Func<System.Collections.Generic.IEnumerable<object>> 缺省初始化) where T : new()
        {
            // Returns the stored rows when there are any. For an empty table, or one created here
            // after the exact "no such table" error, the default items from 缺省初始化 are both
            // inserted and appended to the result. Any other error propagates.
            List<T> list;
            try
            {
                list = ToListAll<T>();
                if (list.Count != 0) return list;
            }
            catch (SQLiteException ex)
            {
                if (ex.Result != SQLite3.Result.Error || !string.Equals(
                    ex.Message, "no such table: " + typeof(T).Name, StringComparison.OrdinalIgnoreCase)) throw;
                CreateTables<T>();
                list = new List<T>();
            }
            if (缺省初始化 != null)
            {
                var items = 缺省初始化().ToList();
                foreach (T item in items)
                {
                    list.Add(item);
                }
                // Items that are not T throw during the loop above before anything is inserted.
                // The factory's sequence is enumerated once, so the list holds the inserted objects.
                InsertAll(items);
            }
            return list;
        }

        public void 清理()
        {
            // VACUUM rewrites the file to reclaim space. Failures, such as one inside an open
            // transaction, are ignored.
            try { Execute("VACUUM"); } catch (Exception) { }
        }

        public List<T> ToListSql<T>(string sql) where T : new()
        {
            return cnn.Query<T>(sql);
        }

        public List<object> ToListSql(System.Type tp, string sql)
        {
            var tm = cnn.GetMapping(tp);
            return cnn.Query(tm, sql);
        }

        public bool ValidateSQL(string sql)
        {
            return cnn.ValidateSQL(sql);
        }

        /// <summary>
        /// 按条件搜索. 如果不存在表 就创建. 自动创建表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        public List<T> ToList<T>(string sql) where T : new()
        {
            try
            {
                // On a missing table or column, detected by message text, it creates or extends
                // the table for T and queries once more. A second failure propagates.
                return cnn.Query<T>(sql);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such") || ex.Message.Contains("no column"))
                {
                    //数据库表不存在 或没有字段时其报错不一致
                    CreateTables(typeof(T)); //重试一次.
                    return cnn.Query<T>(sql);
                }
                else
                    throw;
            }
        }

        public T Find<T>(string sql) where T : class, new()
        {
            try
            {
                // Unlike ToList, this creates nothing: a missing table or column yields null, just
                // as an empty result does.
                var list = cnn.Query<T>(sql);
                if (list.Count == 0) return null;
                else return list[0];
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such") || ex.Message.Contains("no column"))
                {
                    //数据库表不存在 或没有字段时其报错不一致
                    return null;
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// 按条件搜索. 如果不存在表 就创建.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        public IEnumerable<object> Query(Type tp, string sqlText, Func<System.Collections.Generic.IEnumerable<object>> 缺省初始化 = null)
        {
            TableMapping tm = cnn.GetMapping(tp);
            try
            {
                // On a missing table or column, the table is created and either an empty list or
                // the inserted default items are returned. The defaults come back as given,
                // without sqlText being run over them.
                return cnn.Query(tm, sqlText);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such ") || ex.Message.Contains("no column"))
                {
                    //数据库表不存在 或没有字段时其报错不一致
                    CreateTables(tp);
                    if (缺省初始化 == null)
                        return new List<object>();
                    else
                    {
                        var items = 缺省初始化().ToList();
                        InsertAll(items);
                        return items;
                    }
                }
                else
                    throw;
            }

        }

        /// <summary>
        /// 安全的找
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="属性"></param>
        /// <param name="条件值"></param>
        /// <returns></returns>
        public T 查找<T>(string 属性名称, object 条件值) where T : class, new()
        {
            // Only the value is quoted, and inner single quotes are doubled, so O'Neil becomes
            // 'O''Neil'. The property name is inserted as written, and the comparison is against
            // the value's string form.
            return 查找<T>(string.Format("{0} ='{1}'", 属性名称, Convert.ToString(条件值).Replace("'", "''")));
        }

        /// <summary>
        /// 安全的找T对象 找不到返回null
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="条件">如 字段 ='值' </param>
        /// <returns></returns>
        public T 查找<T>(string 条件)
             where T : class, new()
        {
            Type type = typeof(T);
            // limit 0,1 keeps at most the first row, so Find returns that row or null.
            return Find<T>(@"select * from " + type.Name + " where " + 条件 + " limit 0,1");
        }

        public object 查找(Type tp, string 条件)
        {
            // Goes through Query, so a missing table is created and null is returned.
            return Query(tp, @"select * from " + tp.Name + " where " + 条件 + " limit 0,1").FirstOrDefault();
        }

        public T 查找值<T>(string 表名称, string 条件字段, object 条件值, string 返回字段)
        {
            string cmdText = string.Format(@"select {0} from {1} where {2} =? limit 0,1",
                返回字段, 表名称, 条件字段);
            // The condition value is bound as a string parameter, while the table and column names
            // are spliced into the text.
            return cnn.CreateCommand(cmdText, Convert.ToString(条件值)).ExecuteScalar<T>();
        }

        /// <summary>
        /// 执行sql. 自动创建表.
        /// </summary>
        public T sqlTo<T>(Type tp, string sql, Func<System.Collections.Generic.IEnumerable<object>> 缺省初始化 = null)
        {
            lock (objForLock)
            {
                // Recovers only from plain Error results for a missing table or a missing mapped
                // column. If a missing table now exists, the query simply runs again; otherwise
                // the table is created or extended and the query rerun. Defaults are inserted only
                // in the missing-table case, after the first lock is left, and the query then runs
                // a third time.
                var tm = cnn.GetMapping(tp);
                try
                {
                    return cnn.CreateCommand(sql).ExecuteScalar<T>();
                }
                catch (SQLiteException ex)
                {
                    if (ex.Result != SQLite3.Result.Error) throw;
                    var 缺表 = string.Equals(ex.Message, "no such table: " + tm.TableName, StringComparison.OrdinalIgnoreCase);
                    if (!缺表)
                    {
                        if (!ex.Message.StartsWith("no such column: ", StringComparison.OrdinalIgnoreCase)) throw;
                        // Strips the fixed prefix to get the column name SQLite reports, which may
                        // be bare or table-qualified. Both forms are matched against the mapping.
                        var 缺列名 = ex.Message.Substring("no such column: ".Length);
                        var 缺列 = tm.Columns.FirstOrDefault(c => string.Equals(缺列名, c.Name, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(缺列名, tm.TableName + "." + c.Name, StringComparison.OrdinalIgnoreCase));
                        // If the mapping doesn't know the column, or the table already has it,
                        // creating tables can't help, so the original error is rethrown.
                        if (缺列 == null || cnn.GetTableInfo(tm.TableName).Any(c => string.Equals(c.Name, 缺列.Name, StringComparison.OrdinalIgnoreCase))) throw;
                    }
                    else if (cnn.GetTableInfo(tm.TableName).Count != 0)
                    {
                        return cnn.CreateCommand(sql).ExecuteScalar<T>();
                    }
                    CreateTables(tp);
                    T 初始化后结果 = cnn.CreateCommand(sql).ExecuteScalar<T>();
                    if (!缺表 || 缺省初始化 == null) return 初始化后结果;
                }
            }
            var 初始记录 = 缺省初始化().ToArray();
            InsertAll(初始记录);
            lock (objForLock)
            {
                return cnn.CreateCommand(sql).ExecuteScalar<T>();
            }
        }

        public T To<T>(string sql)
        {
            // Runs without the shared lock.
            return cnn.CreateCommand(sql).ExecuteScalar<T>();
        }

        /// <summary>
        /// 转为对象
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public IList<object> ToListByTableName(string tableName)
        {
            // Returns null when no type in this assembly has the table's name. Otherwise rows are
            // mapped with that type's mapping but selected from tableName as given.
            Type type = GetTypeByTableName(tableName);
            if (type == null)
                return null;
            TableMapping tableInfo = cnn.GetMapping(type);
            return cnn.Query(tableInfo, "select * from " + tableName);
        }

        /// <summary>
        /// Returns the first type in the executing assembly whose simple name equals tableName,
        /// compared case-sensitively. Namespaces are ignored, so two classes with the same name
        /// resolve to whichever comes first.
        /// </summary>
        public static Type GetTypeByTableName(string tableName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Type[] types = asm.GetTypes();
            foreach (var type in types)
            {
                if (type.Name == tableName) return type;
            }
            return null;
        }

        public int GetCountOfTable(string tableName)
        {
            return cnn.CreateCommand("select count(*) from " + tableName).ExecuteScalar<int>();
        }

        public string SqliteDateTimeStr(DateTime dt)
        {
            // Formats as year-month-day, a T, then 24-hour time to the second, the text form these
            // date comparisons use.
            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        public string SqliteDateTimeStr_EndDayTime(DateTime dt)
        {
            // Keeps the date and fixes the time at 23:59:59, so together with the 00:00:00 variant
            // it bounds a whole day at second precision.
            return dt.ToString("yyyy-MM-ddT23:59:59");
        }

        public string SqliteDateTimeStr_BeginDayTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddT00:00:00");
        }

        /// <summary>
        /// 实现接口.为了在using 语句中自动关闭文件.
        /// 不真正的关闭 数据库..
        /// </summary>
        public void Dispose()
        {

        }

        public int 保存数据(object selectedObject)
        {
            // Updates by primary key first and inserts only if no row matched. Both paths set the
            // backup flag and notify.
            int n = Update(selectedObject);
            if (n == 0)
                n = Add(selectedObject);
            return n;
        }

        /// <summary>
        /// Per-object snapshot: mapping and key are taken before the transaction and the
        /// fingerprint inside it. The snapshot is handed back as 原状态 when the batch is retried.
        /// </summary>
        private sealed class 保存前状态
        {
            internal TableMapping 映射;
            internal object 主键;
            internal string 行指纹;
        }

        /// <summary>
        /// Base for records with an auto-increment 编号, which 保存 checks against 0 to choose between
        /// insert and update.
        /// </summary>
        public class 存储类型
        {
            [PrimaryKey]
            [AutoIncrement]
            public int 编号 { get; set; }
        }
    }
}
