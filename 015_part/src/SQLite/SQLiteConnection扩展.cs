using System;
using System.Collections;
using System.Collections.Generic;

namespace SQLite
{
    /// <summary>
    /// 本项目在 sqlite-net 连接上的补充操作。
    /// </summary>
    public static class SQLiteConnection扩展
    {
        /// <summary>
        /// 把另一个数据库文件里同名同结构的表的行导入本库，已有的主键跳过；返回导入的行数。
        /// </summary>
        public static int importData(this SQLiteConnection cnn, string name, IList<string> tables)
        {
            cnn.Execute("ATTACH DATABASE ? AS 导入源", name);
            // The alias is detached in finally, even when the transaction throws, so a later
            // import can attach 导入源 again.
            try
            {
                int n = 0;
                cnn.RunInTransaction(() =>
                {
                    foreach (var t in tables)
                    {
                        // The table name is wrapped in double quotes with any inner quotes
                        // doubled, so a name that contains a quote stays one identifier.
                        var 表 = "\"" + t.Replace("\"", "\"\"") + "\"";
                        // SELECT * depends on both tables having the same columns in the same
                        // order. OR IGNORE skips rows whose key or unique value already exists,
                        // and skipped rows are not counted.
                        n += cnn.Execute("INSERT OR IGNORE INTO main." + 表 + " SELECT * FROM 导入源." + 表);
                    }
                });
                return n;
            }
            finally { cnn.Execute("DETACH DATABASE 导入源"); }
        }

        /// <summary>插入全部对象，主键已存在的跳过；返回插入的行数。</summary>
        public static int TryInsertAll(this SQLiteConnection cnn, IEnumerable objects)
        {
            // "OR IGNORE" is passed as the insert modifier, so conflicting rows are skipped
            // instead of throwing.
            return cnn.InsertAll(objects, "OR IGNORE");
        }

        /// <summary>在一个事务里逐个保存：先更新，没有这一行就插入。</summary>
        public static int 保存All(this SQLiteConnection cnn, IEnumerable objects)
        {
            int n = 0;
            cnn.RunInTransaction(() =>
            {
                foreach (var o in objects)
                {
                    int r = cnn.Update(o);
                    // Update returns 0 when no row has the object's primary key, and only then is
                    // the object inserted. The count adds rows from both paths.
                    n += r != 0 ? r : cnn.Insert(o);
                }
            });
            return n;
        }

        /// <summary>只编译不执行，语句有效时为真。</summary>
        public static bool ValidateSQL(this SQLiteConnection cnn, string sql)
        {
            try
            {
                // Prepare2 throws SQLiteException when the statement does not compile, so the
                // catch turns that into false. A compiled statement is finalized without being
                // run.
                var stmt = SQLite3.Prepare2(cnn.Handle, sql);
                SQLite3.Finalize(stmt);
                return true;
            }
            catch (SQLiteException) { return false; }
        }

        public static int DropTable(this SQLiteConnection cnn, string name)
        {
            return cnn.Execute("drop table if exists \"" + name.Replace("\"", "\"\"") + "\"");
        }

        public static int DropTable(this SQLiteConnection cnn, Type type)
        {
            return cnn.DropTable(cnn.GetMapping(type));
        }
    }
}
