/*
 * Stores every object as an append-only log of Put记录 entries. Each entry holds an object number,
 * an attribute number from Bytes编号表 and a byte value, and Def is the shared store loaded from
 * SQLite. PutWork writes each object under a fresh object number, together with a "表名称" entry
 * naming its type. UpWork rewrites existing objects and appends only the attributes that changed,
 * and deletion appends an entry under the negated number. Reads go through 对象号分组, a cache that
 * groups log entries by object number and catches up on new entries on each Get; the latest entry
 * for an attribute is its current value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite;
using static 数据库.SQLiteHelper;

namespace 数据库
{
    public class 数据记录s : 存储类型
    {
        /// <summary>
        /// Process-wide store: PutWork, UpWork, the deletion helpers and the cache all append to or
        /// read through it.
        /// </summary>
        static public 数据记录s Def;

        static 数据记录s()
        {
            // The lambda supplies a default list holding one record with Max对象号 0; only the first
            // restored record becomes Def.
            List<数据记录s> datas = 数据基础功能.SQLite.恢复ListAll<数据记录s>(() => new List<数据记录s>() { new 数据记录s() { Max对象号 = 0 } });
            Def = datas[0];
        }
        public 数据记录s()
        {
            // Every instance, Def included, loads the whole Put记录 table into memory. The property
            // is marked [Ignore], so it is not itself stored as a column.
            Put记录List = 数据基础功能.SQLite.恢复ListAll<Put记录>(null);
        }

        对象号分组对象 对象号分组 = new 对象号分组对象();

        List<Action<Put记录>> 处理变动记录s = new List<Action<Put记录>>();
        /// <summary>
        /// Log length, which the cache compares against its cursor to decide whether to catch up.
        /// </summary>
        public int Count => Put记录List.Count;

        [Ignore]
        public List<Put记录> Put记录List { get; set; }

        public int Max对象号 { get; set; }

        /// <summary>
        /// Copies every row of the SQLite table named after the type into the log; each row becomes
        /// a new object number, and one save runs at the end.
        /// </summary>
        public void 迁移数据(Type type)
        {
            var 表名 = type.Name;
            string sql = "select * from "+ 表名;
            var 表对象记录s = SQLiteHelper.主.ToListSql(type, sql);
            var 表名ANDKey = 数据基础功能.GetPropertiesNadkey(type);
            new PutWork(表名, 表对象记录s, 表名ANDKey);
        }
        public class PutWork
        {
            /// <summary>
            /// Number of items written by whichever constructor ran.
            /// </summary>
            internal int 返回值;
            public PutWork()
            {
            }
            public PutWork(string 表名称, System.Collections.IEnumerable s, 数据基础功能.PropertiesNadKey properties)
            {
                foreach (var item in s)
                {
                    PutProperties(表名称, properties, item);
                    返回值++;
                }
                // Saving once after the loop batches all rows into a single 保存 call.
                数据基础功能.保存();
            }

            public PutWork(System.Collections.IEnumerable s)
            {
                返回值 = PutObjs(s);
            }

            public int PutObjs(System.Collections.IEnumerable s)
            {
                int i = 0;
                foreach (var item in s)
                {
                    NoSave_PutObj(item);
                    i++;
                }
                数据基础功能.保存();
                return i;
            }

            /// <summary>
            /// Writes one object without saving; PutObjs calls this per item and saves once
            /// afterwards.
            /// </summary>
            public virtual void NoSave_PutObj(object item)
            {
                GetPropertiesAndNmae(item, out var 表名称, out var Properties);
                int 新对象号 = PutProperties(表名称, Properties, item);
                Properties.Set对象号(item, 新对象号);
            }

            /// <summary>
            /// The number is claimed first, then the 表名称 entry is written, then each property, so
            /// an object's entries begin with its type name.
            /// </summary>
            int PutProperties(string 表名称, List<PropertyInfo> Properties, object item)
            {
                int 新对象号 = Def.申请新对象号();
                Put表名称(新对象号, 表名称);
                PutObj(新对象号, Properties, item);
                return 新对象号;
            }
            void Put表名称(int 对象号, string 表名称)
            {
                int 编号 = Bytes编号表.取编号("表名称");
                Put(对象号, 编号, 表名称);
            }

            /// <summary>
            /// Virtual so UpWork can skip unchanged values; this base version always appends.
            /// </summary>
            public virtual Put记录 Put(int 对象号, int 属性名, object 值)
            {
                var bs = ByteConvertHelper.ToBytes(值);
                return Def.Put(对象号, 属性名, bs);
            }
            /// <summary>
            /// Every property is written, null ones included, so an update can clear a value.
            /// </summary>
            public void PutObj(int 对象号, IList<PropertyInfo> Properties, object 值)
            {
                foreach (PropertyInfo p in Properties)
                {
                    int 编号 = Bytes编号表.取编号(p.Name);
                    var v = p.GetValue(值, null);
                    if (v != null)
                    {
                        // Empty strings are turned into null before conversion, so "" and null are
                        // written alike.
                        if (v is string && (string)v == "")
                            v = null;
                    }
                    Put(对象号, 编号, v);
                }
            }
        }
        /// <summary>
        /// Rewrites existing objects under their current numbers and appends an entry only where
        /// the bytes differ from the attribute's latest entry.
        /// </summary>
        public class UpWork : PutWork
        {
            public UpWork(System.Collections.IEnumerable s)
            {
                返回值 = PutObjs(s);
            }
            /// <summary>
            /// Entries of the object being written. NoSave_PutObj sets this before PutObj runs, so
            /// Put can compare against it.
            /// </summary>
            List<Put记录> list;

            public override void NoSave_PutObj(object item)
            {
                GetPropertiesAndNmae(item, out var 表名称, out var Properties);
                // The key property must hold a boxed int; otherwise the unboxing cast throws
                // InvalidCastException.
                int 对象号 = (int)Properties.Key.GetValue(item, null);
                list = Def.Get对象Put记录s(对象号);
                PutObj(对象号, Properties, item);
            }

            public override Put记录 Put(int 对象号, int 属性名, object 值)
            {
                var bs = ByteConvertHelper.ToBytes(值);
                // If the latest entry for this attribute holds equal bytes, nothing is appended
                // and that entry is returned. Otherwise a new entry is appended and the earlier
                // entry is returned, or null when there was none.
                var put记录 = LastPut记录(list, 属性名);
                if (put记录 != null && 基础功能.等于(put记录.值, bs))
                    return put记录;
                base.Put(对象号, 属性名, bs);
                return put记录;
            }
        }


        /// <summary>调用这个方法需要加锁
        /// </summary>
        internal int 删除All对象<T>()
        {
            // Selects the object numbers whose "表名称" entry equals the type's simple name.
            var 表名ToS = new 筛选("表名称", typeof(T).Name, 运算生成集合.值比较符号.等于).GetToList();
            foreach (var 号 in 表名ToS)
            {
                删除对象(号);
            }
            数据基础功能.保存();
            // Returns how many objects matched.
            return 表名ToS.Count;
        }
        public void 删除对象(object 对象)
        {
            GetPropertiesAndNmae(对象, out var 表名称, out var Properties);
            int 对象号 = (int)Properties.Key.GetValue(对象, null);
            删除对象(对象号);
            数据基础功能.保存();
        }
        /// <summary>
        /// Deletion appends an entry under the negated number; for example, object 7 gets an entry
        /// under -7. The object's earlier entries stay in the log.
        /// </summary>
        public void 删除对象(int 对象号)
        {
            Put(new Put记录 { 对象号 = -对象号 });
        }

        public static void GetPropertiesAndNmae(object item, out string 表名称, out 数据基础功能.PropertiesNadKey Properties)
        {
            System.Type type = item.GetType();
            // Type.Name omits the namespace, so same-named types from different namespaces share
            // one 表名称.
            表名称 = type.Name;
            Properties = 数据基础功能.GetPropertiesNadkey(type);
        }
        public Put记录 Put(int 对象号, int 属性名, byte[] 值bytes)
        {
            Put记录 put记录 = new Put记录(对象号, 属性名, 值bytes);
            Put(put记录);
            return put记录;
        }
        /// <summary>
        /// Besides going into the in-memory log, the entry is queued in 主需要添加变化记录s and passed to
        /// the handlers registered on Def, whichever instance this is.
        /// </summary>
        public void Put(Put记录 a)
        {
            Put记录List.Add(a);
            数据基础功能.主需要添加变化记录s.Add(a);
            foreach (var item in Def.处理变动记录s)
                item(a);
        }
        /// <summary>
        /// Numbers start at 1 when Max对象号 begins at 0 and are never handed out twice. The store
        /// itself is queued through 添加保存 because Max对象号 changed.
        /// </summary>
        int 申请新对象号()
        {
            Max对象号++;
            数据基础功能.添加保存(this);
            return Max对象号;
        }

        public Put记录 Get(int 对象号, int 属性号)
        {
            List<Put记录> a = null;
            a = Get对象Put记录s(对象号);
            return LastPut记录(a, 属性号);
        }

        /// <summary>
        /// Calling Get first folds any new log entries into the grouping; an unknown number yields
        /// null.
        /// </summary>
        public List<Put记录> Get对象Put记录s(int 对象号)
        {
            List<Put记录> a = null;
            if (对象号分组.Get().Count != 0)
            {
                if (对象号分组.Get().TryGetValue(对象号, out a))
                {
                }
            }
            return a;
        }

        public static Put记录 LastPut记录(List<Put记录> 记录s, int 属性号)
        {
            if (记录s == null)
                return null;
            // Entries are appended in order, so FindLast gives the current value; the result is
            // null when the attribute was never written.
            return 记录s.FindLast(a => a.属性号 == 属性号);
        }

        public List<T> GetAllObjList<T>()
            where T : new()
        {
            Type type = typeof(T);
            var toList = new 筛选("表名称", type.Name, 运算生成集合.值比较符号.等于).GetToList();
            var keyAndp = 数据基础功能.GetPropertiesNadkey(type);
            // Capacity is preset to the number of matches.
            var rs = new List<T>(toList.Count);
            foreach (var item in toList)
            {
                rs.Add((T)GetObject(item, type, keyAndp));
            }
            return rs;
        }

        /// <summary>
        /// Builds an instance through the public parameterless constructor, assigns the number,
        /// then sets each property from its latest entry. Properties with no entry, or whose
        /// conversion gives null, keep their constructor default.
        /// </summary>
        public object GetObject(int 对象号, Type type, 数据基础功能.PropertiesNadKey Properties)
        {
            object o = Activator.CreateInstance(type);
            var Put记录列表 = Get对象Put记录s(对象号);
            Properties.Set对象号(o, 对象号);
            foreach (PropertyInfo p in Properties)
            {
                string p名称 = p.Name;
                int 属性号 = Bytes编号表.取编号(p名称);
                // The list is dereferenced directly, so the number must have at least one entry.
                var 记录 = Put记录列表.FindLast(a => a.属性号 == 属性号);
                if (记录 != null)
                {
                    var v = ByteConvertHelper.ToObject(记录.值, p.PropertyType);
                    if (v != null)
                    {
                        p.SetValue(o, v, null);
                    }
                }
            }
            return o;
        }

        private List<Put记录> GetPuts(int 对象号)
        {
            if (对象号分组.Get().Count != 0)
            {
                List<Put记录> rs;
                if (对象号分组.Get().TryGetValue(对象号, out rs))
                {
                    return rs;
                }
            }
            return null;
        }

        private object 获取属性值(int 对象号, string 属性名, Type type)
        {
            return null;
        }
        /// <summary>
        /// The log length doubles as the current time number.
        /// </summary>
        int 最新时间号 => Put记录List.Count;

        [Ignore]
        public Put记录 this[int index] { get => Put记录List[index]; set => Put记录List[index] = value; }
        /// <summary>更新方式
        /// </summary>
        enum 更新方式
        {
            /// <summary>在变化的时候做出改变
            /// </summary>
            有变动时则更新,
            /// <summary>使用时检查更新
            /// </summary>
            使用时检查更新,
        }

        /// <summary>
        /// Grouping cache: it starts from an empty dictionary at log index 0, then appends each
        /// entry to the list for its 对象号.
        /// </summary>
        class 对象号分组对象 : 缓存对象<Dictionary<int, List<Put记录>>>
        {
            public override int 初始化()
            {
                缓存 = new Dictionary<int, List<Put记录>>();
                // Returning 0 makes Get replay the whole log from the first entry.
                return 0;
            }
            public override bool 处理a变动(Put记录 a)
            {
                List<Put记录> ps;
                //并发的时候,可能当前线程还未初始化,其他线程就修改
                if (!缓存.TryGetValue(a.对象号, out ps))
                {
                    try
                    {
                        ps = new List<Put记录>();
                        缓存.Add(a.对象号, ps);
                    }
                    catch (Exception)
                    {
                        // If another thread added the key first, Add throws and the existing list
                        // is fetched instead.
                        缓存.TryGetValue(a.对象号, out ps);
                    }
                }
                ps.Add(a);
                return true;
            }
        }

        /// <summary>
        /// Base for caches built from Def's log. 时间号 is the index of the next entry to fold in, and
        /// Get advances it.
        /// </summary>
        public abstract class 缓存对象<T>
        {
            int 时间号 = 0;
            int 有影响时间号 = 0;
            public T 缓存;

            /// <summary>处理a变动
            /// </summary>
            public abstract bool 处理a变动(Put记录 a);

            public abstract int 初始化();

            /// <summary>
            /// Always Def's log, whichever store the cache belongs to.
            /// </summary>
            IList<Put记录> list => 数据记录s.Def.Put记录List;

            /// <summary>
            /// With 5 entries, the first Get initializes, folds entries 0 to 4 and leaves 时间号 at 5.
            /// After two more Puts, the next Get folds only entries 5 and 6.
            /// </summary>
            public T Get()
            {
                if ((object)缓存 == null)
                {
                    lock (this)
                    {
                        时间号 = 初始化();
                    }
                }
                if (时间号 < 数据记录s.Def.Count)
                {
                    lock (this)
                    {
                        for (; 时间号 < list.Count; 时间号++)
                        {
                            if (处理a变动(list[时间号]))
                                有影响时间号 = 时间号;
                        }
                    }
                }
                return 缓存;
            }

        }

    }
}
