/*
 * Static facade over the process's SQLite storage. It picks and records a working folder, opens
 * the main database with retries, and forwards synchronous CRUD, query, backup and table calls to
 * SQLiteHelper.主. Asynchronous adds and saves go through one shared 异步保存责任队列, which commits
 * batches through SQLiteHelper.主 and reports failures to 异步保存失败报告. Startup order matters: 初始化工作文件夹
 * sets the current directory that 数据基础功能 builds its path from, and 打开数据库 reads 工作文件夹. A one-way
 * quiet flag set by 进入母盘清理静默状态 stops the queue from taking more items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SQLite;

namespace 数据库
{
    static public class 默认
    {
        /// <summary>
        /// 默认工作目录,系统的应用程序工作目录
        /// </summary>
        static public string 工作文件夹;
        /// <summary>
        /// Both notification delegates default to writing the text to Trace, and callers may
        /// replace them. 打开数据库 uses 提示 to report open failures it is about to retry.
        /// </summary>
        static public 提醒函数 提醒 = v => System.Diagnostics.Trace.WriteLine(v), 提示 = v => System.Diagnostics.Trace.WriteLine(v);
        static public string 路径;
        public static Action<Exception> 异步保存失败报告;
        /// <summary>
        /// Quiet flag: 0 normally, 1 after 进入母盘清理静默状态. It is read atomically with
        /// Interlocked.CompareExchange(ref x, 0, 0) and is never set back to 0 here.
        /// </summary>
        private static int 已进入母盘清理静默状态;
        /// <summary>
        /// 使用windows首选项，选择DLL调用路径
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]

        public static extern bool SetDllDirectory(string lpPathName);
        static private void 适配CPU平台(string 工作文件夹)
        {
        }

        static public string  Get默认工作目录()
        {
            // Only fixed, ready drives are candidates. Non-C drives are tried first in GetDrives
            // order, each with a 收款数据 folder. For example, with C:\ and D:\ both writable the
            // result is D:\收款数据\, with a trailing separator. C: is the fallback, and an empty
            // string means no drive passed the write test.
            var 磁盘s = System.IO.DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady==true).ToList();
            //非c盘
            foreach (var d in 磁盘s)
                if (!d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase))
                {
                    string p = Path.Combine(d.Name, "收款数据");
                    try {
                        if (TestDirectoryWritable(p)) return p + Path.DirectorySeparatorChar;
                    }
                    catch
                    {
                        continue;
                    }
                }
            // 如果只有 C 盘，也尝试使用
            var c盘 = 磁盘s.FirstOrDefault(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
            if (c盘 != null)
            {
                string p = Path.Combine(c盘.Name, "收款数据");
                if (TestDirectoryWritable(p)) return p + Path.DirectorySeparatorChar;
            }
            return string.Empty;
        }
        static bool TestDirectoryWritable(string dir)
        {
            try
            {
                // Creates the folder if needed and proves write access by writing and deleting
                // test.tmp. Any failure yields false, though a folder created before a failed
                // write is left in place.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string tempFile = Path.Combine(dir, "test.tmp");
                File.WriteAllText(tempFile, "test");
                File.Delete(tempFile);
                return true;
            }
            catch
            {
                return false;
            }
        }
        static public void 清理缓存(string v)
        {
            try
            {
                // If the first deletion throws, the second is skipped; the error is swallowed
                // either way.
                基础功能.批量删除文件夹其中(Path.Combine(v, "用于程序加速(可删除)", "语音"));
                基础功能.清空文件夹尽可能(Path.Combine(v, "安装包"));
            }
            catch (Exception ex)
            {

            }
        }
        static public void 初始化工作文件夹()
        {
            try
            {
                try
                {
                    工作文件夹 = 基础功能.读注册项值("RALVANEX", "工作文件夹");
                }
                catch (Exception ex) when (!(ex is UnauthorizedAccessException) && !(ex is IOException))
                {
                    // 保持旧版注册表缺失/读取不可用时的启动兼容。
                    // 权限和 IO 错误必须继续传出，不能伪装成没有历史配置。
                }
                if (!string.IsNullOrWhiteSpace(工作文件夹))
                {
                    try
                    {
                        // A configured path that exists as a directory is kept; returning here
                        // still runs finally, which makes it current. A path that exists as a file
                        // raises IOException, which the catches below do not handle.
                        if ((File.GetAttributes(工作文件夹) & FileAttributes.Directory) != 0) return;
                        throw new IOException("已配置的数据目录不是文件夹。");
                    }
                    catch (FileNotFoundException)
                    {
                        // 配置的文件夹不存在，改用下面的默认位置。
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // 配置的文件夹已移动或删除，改用下面的默认位置。
                    }
                }

                // Legacy data location under roaming AppData. It ends with a separator, like the
                // result of Get默认工作目录, so the two strings compare equal when they name the same
                // folder.
                string 提醒数据存储文件夹 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "收款语音播报") + Path.DirectorySeparatorChar;

                基础功能.提醒("正在更改数据文件夹");

                工作文件夹 = Get默认工作目录();
                // With no writable fixed drive, the legacy AppData folder becomes the working
                // folder and nothing is written to the registry.
                if (工作文件夹 == string.Empty)
                {
                    工作文件夹 = 提醒数据存储文件夹;
                    return;
                }

                基础功能.提示("数据文件夹要更改到：" + 工作文件夹);

                //用户可能一直在使用C盘数据,程序升级时判断D盘目录不存在则创建D盘目录
                //并复制原有数据到D盘后再更新工作目录
                //用户将第一次看到"数据文件夹更改到:"后跟更改目录的信息相应修改了界面提示
                if (Directory.Exists(提醒数据存储文件夹) && 工作文件夹 != 提醒数据存储文件夹)
                {
                    // Cache folders are cleared first so they are not copied, then everything is
                    // copied with overwrite. If copying throws, the working folder reverts to the
                    // legacy folder and the registry is left unchanged.
                    清理缓存(提醒数据存储文件夹);

                    //copy all
                    try
                    {
                        复制软件数据(提醒数据存储文件夹, 工作文件夹, true);


                    }

                    catch (Exception ex)
                    {
                        基础功能.提醒("数据复制失败");
                        工作文件夹 = 提醒数据存储文件夹;
                        return;
                    }
                }
                // Only a fresh location, or one whose data was copied successfully, reaches here
                // and is stored for the next start.
                基础功能.写注册项值("RALVANEX", "工作文件夹", 工作文件夹);

            }
            finally
            {
                // Runs on every exit path, exceptions included, so whatever 工作文件夹 holds at that
                // moment becomes the current directory.
                设置工作文件夹(工作文件夹);
            }
        }
        public static void 设置工作文件夹(string 文件夹路径)
        {
            if (string.IsNullOrEmpty(文件夹路径))
            {
                return;
            }
            // SetCurrentDirectory is process-wide, and 数据基础功能's static constructor resolves its
            // database path against it. This must therefore run before that class is first used.
            if (!Directory.Exists(文件夹路径)) Directory.CreateDirectory(文件夹路径);
            Directory.SetCurrentDirectory(文件夹路径);
            适配CPU平台(文件夹路径);
        }

        public static void 打开数据库()
        {
            string v = Path.Combine(工作文件夹, "数据库");
            Directory.CreateDirectory(v);
            // Up to five attempts. Native-library load failures, and a corrupt or non-database
            // file, are rethrown at once. Other errors are reported through 提示 and retried after
            // 2000*i ms: failures at i=0..3 wait 0, 2, 4 and 6 seconds, and a fifth failure at i=4
            // is rethrown.
            int i = 0;
            while (i < 5)
            {
                try
                {
                    路径 = Path.Combine(v, "数据库.sqlite");
                    SQLiteHelper.打开(v, 路径);
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    throw;
                }
                catch (DllNotFoundException)
                {
                    throw;
                }
                catch (BadImageFormatException)
                {
                    throw;
                }
                catch (SQLiteException ex) when (((int)ex.Result & 0xFF) == (int)SQLite3.Result.Corrupt
                    || ((int)ex.Result & 0xFF) == (int)SQLite3.Result.NonDBFile)
                {
                    // 损坏的文件是确定性失败，不再重试。
                    throw;
                }
                catch (Exception ex)
                {
                    if (i >= 4) throw;
                    提示(ex.Message);
                }
                Thread.Sleep(2000 * i);
                i++;
            }
        }
        public static SQLiteHelper 次要 => SQLiteHelper.次要;

        public static string 备份()
        {
            return SQLiteHelper.主.备份();
        }

        public static void 结束()
        {
            // Each diagnostic call is wrapped on its own, so a diagnostics failure never prevents
            // the wait on the save queue.
            try { 保存诊断.确保已启动(); } catch (Exception) { }
            try { 保存诊断.记录默认结束开始(); } catch (Exception) { }
            try
            {
                // Waits at most 30 seconds for queued asynchronous saves. If the wait throws, the
                // failure is logged and the exception is rethrown to the caller.
                保存队列.等待当前完成(TimeSpan.FromSeconds(30), false, true);
                try { 保存诊断.记录默认结束结束(); } catch (Exception) { }
            }
            catch (Exception)
            {
                try { 保存诊断.记录默认结束失败(); } catch (Exception) { }
                throw;
            }
        }
        /// <summary>
        /// Single queue shared by every asynchronous add and save. Batches are committed through
        /// SQLiteHelper.主.保存异步批次, with SQLiteHelper.数据库同步锁 as the commit lock. A failed receipt's
        /// summary and exception are wrapped in an InvalidOperationException and passed to
        /// 异步保存失败报告, or dropped when no reporter is set.
        /// </summary>
        private static readonly 异步保存责任队列 保存队列 = new 异步保存责任队列(
            (项目, 仅添加) => SQLiteHelper.主.保存异步批次(项目, 仅添加),
            回执 => 异步保存失败报告?.Invoke(new InvalidOperationException(回执.取得报告摘要(), 回执.异常))) { 提交同步锁 = SQLiteHelper.数据库同步锁 };

        public static void 异步添加(object data)
        {
            // While the quiet flag is set, items are dropped silently with no receipt. Add
            // overloads pass true as the second 接收 argument and save overloads pass false;
            // single-object overloads pass true as the third.
            if (System.Threading.Interlocked.CompareExchange(
                    ref 已进入母盘清理静默状态, 0, 0) != 0)
                return;
            保存队列.接收(new[] { data }, true, true);
        }
        public static void 异步添加<T>(IEnumerable<T> data)
        {
            if (System.Threading.Interlocked.CompareExchange(
                    ref 已进入母盘清理静默状态, 0, 0) != 0)
                return;
            保存队列.接收(data.Cast<object>(), true, false);
        }

        public static void 异步保存<T>(IEnumerable<T> data)
        {
            if (System.Threading.Interlocked.CompareExchange(
                    ref 已进入母盘清理静默状态, 0, 0) != 0)
                return;
            保存队列.接收(data.Cast<object>(), false, false);
        }
        public static void 异步保存(object data)
        {
            if (System.Threading.Interlocked.CompareExchange(
                    ref 已进入母盘清理静默状态, 0, 0) != 0)
                return;
            保存队列.接收(new[] { data }, false, true);
        }

        public static 异步保存回执 异步添加并取得回执<T>(IEnumerable<T> data)
        {
            // Unlike the other async entry points, this one throws while quiet, so a caller that
            // needs a receipt learns that the data was not accepted.
            if (System.Threading.Interlocked.CompareExchange(
                    ref 已进入母盘清理静默状态, 0, 0) != 0)
                throw new InvalidOperationException("母盘清理已停止接收数据，本次保存未接收");
            return 保存队列.接收(data.Cast<object>(), true, false);
        }

        public static 异步保存回执[] 取得异步保存未决责任() => 保存队列.取得未决();

        public static void 覆盖已接收的异步保存项目(System.Predicate<object> 匹配)
            => 保存队列.覆盖已接收项目(匹配);

        public static bool Run执行线程结束 { get => 保存队列.已完成; }

        public static void 保存工作进行时() => 结束();

        /// <summary>非终止模式版本的关闭等待。</summary>
        public static void 停止异步保存接收并等待完成(TimeSpan 最长等待时间)
        {
            // Passes true, false for the last two arguments where 结束 passes false, true, and uses
            // the caller's timeout instead of 30 seconds.
            保存队列.等待当前完成(最长等待时间, true, false);
        }

        public static void 进入母盘清理静默状态(TimeSpan 最长等待时间)
        {
            // Negative timeouts are clamped to zero. The order matters: the flag is raised first
            // so new async items are refused, then new connections are blocked, the queue is
            // drained within the limit, and only then are all connections closed.
            if (最长等待时间 < TimeSpan.Zero) 最长等待时间 = TimeSpan.Zero;
            System.Threading.Interlocked.Exchange(
                    ref 已进入母盘清理静默状态, 1);
            SQLiteHelper.禁止创建新连接();
            保存队列.母盘清理并等待(最长等待时间);
            SQLiteHelper.关闭全部连接并保持静默();
        }

        public static int 添加(object data)
        {
            return SQLiteHelper.主.Insert(data);
        }

        public static int Add(object data)
        {
            return 添加(data);
        }

        public static int InsertAll(System.Collections.IEnumerable objects)
        {
           return SQLiteHelper.主.InsertAll(objects);
        }
        public static int TryInsertAll(System.Collections.IEnumerable objects)
        {
            return SQLiteHelper.主.TryInsertAll(objects);
        }

        public static int Set(object 对象, string 字段, object val)
        {
            return SQLiteHelper.主.Update(对象, 字段, val);
        }

        public static int Update(string 表名, string key字段名, object key字段值, string 要改的字段名, object val)
        {
            // This wrapper takes the key column before the target column, but forwards the
            // arguments as table, target column, key column, key value, new value.
            return SQLiteHelper.主.Update(表名, 要改的字段名, key字段名, key字段值, val);
        }
        /// <summary>
        /// 更新对象至数据库
        /// </summary>
        /// <param name="data"></param>
        public static int Update(object data)
        {
           return SQLiteHelper.主.Update(data);

        }
        public static int UpdateAll(System.Collections.IEnumerable objects)
        {
            return SQLiteHelper.主.UpdateAll(objects);
        }

        public static int 保存All(System.Collections.IEnumerable objects)
        {
            
            return SQLiteHelper.主.保存All(objects);
        }

        public static int 保存(SQLiteHelper.存储类型 o)
        {
            // 编号 0 marks an object not yet stored, so it is inserted; any other value updates the
            // existing row.
            if (o.编号 == 0) return Add(o);
            else return Update(o);
        }
        public static int 保存数据(object selectedObject)
        {
            
            // Update first, and insert only when the update reports zero affected rows.
            int r = Update(selectedObject);
            if (r == 0) r = Add(selectedObject);

            return r;
            
        }
        
        public static int DeleteRange<T>(IEnumerable<T> objects)
        {
            return SQLiteHelper.主.DeleteRange<T>(objects);
        }

        public static int Delete(object obj)
        {            
            return SQLiteHelper.主.Delete(obj);
        }

        public static int DeleteAll<T>()
        {            
            return SQLiteHelper.主.DeleteAll<T>();
        }

        public static int 删除表(string n)
        {
            return SQLiteHelper.主.删除表(n);
        }
        public static int 删除表<T>()
        {
            return SQLiteHelper.主.删除表<T>();
        }


        public static void Close()
        {
            SQLiteHelper.主.Close();
        }

        public static string Backup(string destFileName)
        {
            return SQLiteHelper.主.Backup(destFileName);
        }
        public static void 删除数据库文件()
        {
            SQLiteHelper.main.删除数据main库文件();           
        }


        /// <summary>
        /// 不为存在的表自动生成
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static List<T> ToListAll<T>() where T : new()
        {
            return SQLiteHelper.主.ToListAll<T>();
        }

        /// <summary>
        /// 转若不存在，生成表，用缺省初始化插入行
        /// 缺省初始化
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static List<T> 恢复ListAll<T>(Func<IEnumerable<object>> 缺省初始化) where T : new()
        {
            return SQLiteHelper.主.恢复ListAll<T>(缺省初始化);
        }
        public static T To<T>(string v)
        {
            return SQLiteHelper.主.To<T>(v);
        }
        public static int CreateTables<T>()
        {
            return SQLiteHelper.主.CreateTables<T>();
        }
        public static int Execute(string sql)
        {
            return SQLiteHelper.主.Execute(sql);
        }
        public static int Execute(string sql, params object[] args)
        {
            return SQLiteHelper.主.Execute(sql, args);
        }
        public static List<T> ToListSql<T>(string sql) where T : new()
        {         
            return SQLiteHelper.主.ToListSql<T>(sql);         
        }
        public static List<object> ToListSql(Type tp, string sql)
        {

            return SQLiteHelper.主.ToListSql(tp, sql);
        }
        public static bool ValidateSQL(string sql )
        {
            return SQLiteHelper.主.ValidateSQL(sql);
        }
        public static List<T> ToList<T>(string sql) where T : new()
        {
            
            return SQLiteHelper.主.ToList<T>(sql);
        }

        
        
        public static T Find<T>(string sql) where T : class, new()
        {
            return SQLiteHelper.主.Find<T>(sql);
        }


        /// <summary>
        /// 一种SQL如果返回的是表中的数据转化成该表类型数据：
        /// select * from Person
        /// </summary>
        /// <param name="tp">类型：typeof(Post)，typeof(Person)...</param>
        /// <param name="sqlText"></param>
        /// <param name="缺省初始化">不存在表时候生成缺省表数据，</param>
        /// <returns>select * from Person ,如果没有表则，以，缺省初始化插入</returns>
        public static IEnumerable<object> Query(Type tp, string sqlText, Func<IEnumerable<object>> 缺省初始化 = null)
        {
            return SQLiteHelper.主.Query(tp, sqlText, 缺省初始化);
        }
        public static T 查找<T>(string 属性名称, string 条件值) where T : class, new()
        {
           // Null becomes an empty string and single quotes are doubled; for example, O'Neil gives
           // Name ='O''Neil'. The property name is inserted unchanged.
           return 查找<T>(属性名称 + " ='" + (条件值 ?? string.Empty).Replace("'", "''") + "'");
        }
        public static T 查找<T>(string 条件) where T : class, new()
        {
            var tp = typeof(T);
            // The table name is the CLR type name and the condition is inserted verbatim. limit
            // 0,1 returns at most the first matching row.
            return Find<T>("select * from " + tp.Name + " where " + 条件 + " limit 0,1");
        }
        public static object 查找(Type tp, string 条件)
        {
            return Query (tp, "select * from " + tp.Name + " where " + 条件 + " limit 0,1").FirstOrDefault();
        }
        public static T sqlTo<T>(Type tp, string sql,Func<IEnumerable<object>> 缺省初始化 = null)
        {           

            return SQLiteHelper.主.sqlTo<T>(tp,sql,缺省初始化);
        }
        public static void 删除表(Type 类型)
        {
            SQLiteHelper.主.删除表(类型);
        }
        public static void 清理()
        {
            try
            {
                // VACUUM rebuilds the database file to reclaim free pages; any failure is
                // swallowed.
                Execute("VACUUM");

            }
            catch (Exception ex)
            {
                     
            }
       }
       public static void 备份数据库(object obj)
        {
            SQLiteHelper.主.备份数据库();
        }
        public static string 立即备份数据库()
        {
            return SQLiteHelper.主.立即备份数据库();
        }
        public static int 更新(object obj)
        {
            return Update(obj);
        }

        public static void 复制软件数据(string SourcePath, string 目的地Path, bool 覆盖数据)
        {

            // Exceptions from CopyDirectory propagate, so the completion notice appears only after
            // a successful copy. 初始化工作文件夹 relies on that exception to fall back.
            基础功能.提醒("正在复制数据,请稍后...");
            基础功能.CopyDirectory(SourcePath, 目的地Path, 覆盖数据);
            基础功能.提醒("数据复制完成");
          
        }
        public delegate void 提醒函数(string v);
        
        public static void 删除(object 收款记录)
        {
           
            SQLiteHelper.主.Delete(收款记录);
        }
    }
}
