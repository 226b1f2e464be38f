/*
 * Opens a second SQLite connection and keeps two pending-change lists that 保存 flushes in one pass.
 * 添加保存 queues objects for update without duplicates. GetPropertiesNadkey splits a type's public
 * properties into its int primary key and the remaining readable, writable, non-ignored columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite;
using System.IO;
namespace 数据库
{
    public class 数据基础功能
    {
        static 数据基础功能()
        {
            // The path is resolved against the current directory when the class is first used, so
            // the working folder must already be set by then.
            string sqlitePath = Path.Combine(Directory.GetCurrentDirectory(), "数据库");
            Directory.CreateDirectory(sqlitePath);
            SQLite = new SQLiteHelper(Path.Combine(sqlitePath, "收钱快报数据库.sqlite")
                         , SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
        }
        public static SQLiteHelper SQLite;

        public static List<Object> 主需要保存变化记录s = new List<object>();
        public static List<Object> 主需要添加变化记录s = new List<object>();

        public class PropertiesNadKey : List<PropertyInfo>
        {
            public PropertyInfo Key;
            public PropertiesNadKey(int capacity) : base(capacity) { }
            /// <summary>
            /// 调用次函数是添加数据库，设置唯一编号
            /// </summary>
            /// <param name="对象号"></param>
            internal void Set对象号(object o, int 对象号)
            {
                if (Key != null) Key.SetValue(o, 对象号, null);
            }
        }
        public static PropertiesNadKey GetPropertiesNadkey(Type type)
        {
            var list = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // 预分配容量，避免动态扩容
            PropertiesNadKey listT = new PropertiesNadKey(list.Length);
            foreach (var pro in list)
            {
                // An int property marked PrimaryKey becomes Key and is left out of the list. A
                // PrimaryKey property of another type falls through to the checks below.
                if (pro.PropertyType == typeof(int) 
                    && pro.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Length > 0)
                    listT.Key = pro;
                else if (pro.GetCustomAttributes(typeof(IgnoreAttribute), true).Length > 0) continue;
                else if (pro.CanWrite && pro.CanRead) listT.Add(pro);
            }
            return listT;
        }

        public static void 添加保存(object o)
        {
            if (!主需要保存变化记录s.Contains(o)) 主需要保存变化记录s.Add(o);
            
        }
        /// <summary>
        /// 永远在单一线程中执行
        /// </summary>
        public static void 保存()
        {
            // Each list is swapped for a fresh one before writing, so items queued during the
            // write land in the new list. Inserts run before updates.
            var 添加组记录 = 主需要添加变化记录s;
            主需要添加变化记录s = new List<object>();
            SQLite.InsertAll(添加组记录);
            var 保存组记录 = 主需要保存变化记录s;
            主需要保存变化记录s = new List<object>();

            SQLite.UpdateAll(保存组记录);
        }


    }


}
