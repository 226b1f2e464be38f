/*
 * Stores entity data in SQLite as a log of property writes that only grows, and answers set-style
 * queries over that log. Each write records an object number and a reference to an interned pair
 * of property number and value bytes. It is stamped with a time number equal to the log length
 * just after it is appended. New rows wait in the add and update lists until 保存 writes them.
 * Reading an object takes the last write for each property, through a per-object index that
 * catches up by replaying newer entries. Queries form a tree of 集合表达式 nodes whose leaves scan the
 * log for one comparison and whose inner nodes combine the resulting object-number sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace 数据库
{
    class 复制
    {

        /// <summary>
        /// Holds the in-memory write log and the object-number counter, and is itself loaded as a
        /// stored row through SQLiteHelper.存储类型, which is where Max对象号 is kept between runs.
        /// </summary>
        public class 数据记录s : SQLiteHelper.存储类型
        {
            /// <summary>
            /// Set by the constructor; the nested query and cache types read the log through it, so
            /// an instance must exist before any query or cache Get.
            /// </summary>
            public static 数据记录s one;
            /// <summary>
            /// Assigned in 创建0 before any instance or 实体属性 is touched, because both load their
            /// tables through it.
            /// </summary>
            public static SQLiteHelper SQLite;
            /// <summary>
            /// Every write in time-number order, loaded whole at construction and appended to by
            /// Put; nothing here removes entries from it.
            /// </summary>
            private List<Put记录> Put记录List;
            /// <summary>
            /// Rows queued for UpdateAll on the next 保存, filled by 添加保存.
            /// </summary>
            private List<object> 主需要保存变化记录s = new List<object>();
            /// <summary>
            /// Rows queued for InsertAll on the next 保存: new Put记录 entries from Put and new 实体属性
            /// pairs from 实体属性.添加, which is why it is public.
            /// </summary>
            public List<object> 主需要添加变化记录s = new List<object>();

            class 查询表达式
            {
                string 属性名;
                byte[] 属性值;
                int 时间号位置 = 0;
                bool 处理方向 = false; //true向后处理
            }
            class 条件表达式类
            {
                string 条件属性;
                object 最大值;
                object 最小在;
            }
            public class 并集表达式
            {
                集合表达式 基表达式;
                集合表达式 表达式2;
            }
            /// <summary>
            /// Per-object index over the log, brought up to date lazily on each Get.
            /// </summary>
            private 对象号分组对象 对象号分组 = new 对象号分组对象();

            /// <summary>
            /// Callbacks run on each new record right after Put appends it.
            /// </summary>
            private List<Action<Put记录>> 处理变动记录s = new List<Action<Put记录>>();
            /// <summary>
            /// Only 并 and 交 are acted on by 集合表达式.Get; any other value leaves a node's base result
            /// unchanged.
            /// </summary>
            public enum 表达式关系
            {
                无,
                并,
                交,
                补,
                左括号,
                右括号,
            }
            /// <summary>
            /// 等于 matches through the interned value table, while the other operators test the
            /// stored bytes of every write for the property.
            /// </summary>
            public enum 比较符号
            {
                等于,
                不等于,
                大于,
                小于,
                大于或等于,
                小于或等于,
                包含,
                Start包含,
                End包含
            }

            /// <summary>
            /// Needs SQLite to be set already. one is assigned after the log is loaded, so code
            /// reading one.Put记录List through it sees a filled list.
            /// </summary>
            public 数据记录s()
            {
                Put记录List = SQLite.恢复ListAll<Put记录>(null);

                one = this;
            }

            /// <summary>
            /// Opens or creates the database file in a 数据库 folder under the current directory and
            /// returns the first stored 数据记录s row, passing a factory that yields one row with
            /// Max对象号 = 0. SQLite is set before 恢复ListAll because constructing a 数据记录s reads the
            /// log through it. The file path is joined with a backslash rather than Path.Combine.
            /// </summary>
            public static 数据记录s 创建0()
            {
                string 目录 = Path.Combine(Directory.GetCurrentDirectory(), "数据库");
                Directory.CreateDirectory(目录);
                SQLite = new SQLiteHelper(目录 + "\\收钱快报数据库.sqlite", global::SQLite.SQLiteOpenFlags.ReadWrite | global::SQLite.SQLiteOpenFlags.Create);
                List<数据记录s> list = SQLite.恢复ListAll<数据记录s>(() => new List<object>() { new 数据记录s() { Max对象号 = 0 } });
                return list[0];
            }

            public class 集合表达式0
            {
                int 表达式编号;
            }
            enum 表达式终结类型
            {
                终结符,
                非终结符
            }
            /// <summary>
            /// A node of a query tree. A leaf wraps one 终结表达式, and an inner node takes its base
            /// result and combines it with 附加表达式. Each node keeps its result after the first Get,
            /// so it reflects the log as it stood at that call.
            /// </summary>
            public class 集合表达式
            {
                public class 时间段表达式
                {
                    public DateTime Min;
                    public DateTime Max;
                    /// <summary>
                    /// True for the range To时间段 builds for 全部.
                    /// </summary>
                    public bool IsAll => Min == DateTime.MinValue && Max == DateTime.MaxValue;
                }
                public enum 时间段枚举
                {
                    全部,
                    今天,
                    昨天,
                    近日,
                    本周,
                    上周,
                    近一周,
                    本月,
                    上月,
                    本季度,
                    上季度,
                    本年,
                    去年
                }

                /// <summary>
                /// Turns a named period into the half-open test Min &lt;= property &lt; Max, built
                /// as two leaves on the same time property joined with 交. An unknown name makes
                /// StringTo时间段 return null, and reading .Min on it then throws, so the name has to
                /// be a 时间段枚举 member.
                /// </summary>
                public static 集合表达式 StringTo时间段表达式(DateTime Now, string 时间段名称, string 时间属性名称)
                {
                    var 时间段 = StringTo时间段(Now, 时间段名称);
                    var 大于集合 = 创建终结符(时间属性名称, 时间段.Min, 比较符号.大于或等于);
                    var 小于集合 = 创建终结符(时间属性名称, 时间段.Max, 比较符号.小于);
                    var 表达式 = new 集合表达式(大于集合,小于集合,表达式关系.交);
                    return 表达式;
                }
                /// <summary>
                /// Enum.TryParse here is case-sensitive and returns null for a non-member. A
                /// numeric string also parses, so "1" gives 今天.
                /// </summary>
                public static 时间段表达式 StringTo时间段(DateTime Now, string 时间段名称)
                {
                    时间段枚举 时间段;
                    if (!Enum.TryParse(时间段名称, out 时间段)) return null;
                    return To时间段(Now, 时间段);
                }
                /// <summary>
                /// Every range is [Min, Max) with Max exclusive. All ranges except 近日 are anchored
                /// to midnight of Now, and for 全部 the range spans all of DateTime.
                /// </summary>
                public static 时间段表达式 To时间段(DateTime Now, 时间段枚举 时间段)
                {
                    时间段表达式 时间段表达式 = new 时间段表达式();
                    if (时间段 == 时间段枚举.全部)
                    {
                        时间段表达式.Min = DateTime.MinValue;
                        时间段表达式.Max = DateTime.MaxValue;
                    }
                    else
                    {
                        // Midnight of the given day; the calendar periods below are measured from
                        // it.
                        var 今天 = Now.Date;

                        switch (时间段)
                        {
                            case 时间段枚举.今天:
                                时间段表达式.Min = 今天;
                                时间段表达式.Max = 今天.AddDays(1);
                                break;
                            case 时间段枚举.昨天:
                                时间段表达式.Min = 今天.AddDays(-1);
                                时间段表达式.Max = 今天;
                                break;
                            // A rolling 24 hours ending at the given moment, not a calendar day.
                            case 时间段枚举.近日:
                                时间段表达式.Min = Now.AddDays(-1);
                                时间段表达式.Max = Now;
                                break;
                            case 时间段枚举.本周:
                            case 时间段枚举.上周:
                                {
                                    // Weeks start on Monday. DayOfWeek counts Sunday as 0, so (d +
                                    // 6) % 7 is the number of days since Monday: Wednesday 3 steps
                                    // back 2 days, and Sunday 0 steps back 6.
                                    var 本周开始日期 = 今天.AddDays(-(((int)今天.DayOfWeek + 6) % 7));
                                    if (时间段 == 时间段枚举.本周)
                                    {
                                        时间段表达式.Min = 本周开始日期;
                                        时间段表达式.Max = 本周开始日期.AddDays(7);
                                    }
                                    else
                                    {
                                        时间段表达式.Min = 本周开始日期.AddDays(-7);
                                        时间段表达式.Max = 本周开始日期;
                                    }
                                }
                                break;
                            // Seven calendar days ending with today: from six days back through
                            // the end of today.
                            case 时间段枚举.近一周:
                                时间段表达式.Min = 今天.AddDays(-6);
                                时间段表达式.Max = 今天.Date.AddDays(1);
                                break;
                            case 时间段枚举.本月:
                            case 时间段枚举.上月:
                            case 时间段枚举.本季度:
                            case 时间段枚举.上季度:
                            case 时间段枚举.本年:
                            case 时间段枚举.去年:
                                {
                                    // First day of this month: on day 15, AddDays(1 - 15) steps
                                    // back 14 days to day 1.
                                    var 本月开始月份 = 今天.AddDays(1 - 今天.Day);
                                    if (时间段 == 时间段枚举.本月)
                                    {
                                        时间段表达式.Min = 本月开始月份;
                                        时间段表达式.Max = 本月开始月份.AddMonths(1);
                                    }
                                    else if (时间段 == 时间段枚举.上月)
                                    {
                                        时间段表达式.Min = 本月开始月份.AddMonths(-1);
                                        时间段表达式.Max = 本月开始月份;
                                    }
                                    else if (时间段 == 时间段枚举.本季度 || 时间段 == 时间段枚举.上季度)
                                    {
                                        // Quarters begin in months 1, 4, 7 and 10: in month 8, (8
                                        // - 1) % 3 = 1, so stepping back one month gives month 7.
                                        DateTime 本季度开始月份 = 本月开始月份.AddMonths(-((今天.Month - 1) % 3));
                                        if (时间段 == 时间段枚举.本季度)
                                        {
                                            时间段表达式.Min = 本季度开始月份;
                                            时间段表达式.Max = 本季度开始月份.AddMonths(3);
                                        }
                                        else
                                        {
                                            时间段表达式.Min = 本季度开始月份.AddMonths(-3);
                                            时间段表达式.Max = 本季度开始月份;
                                        }
                                    }
                                    else if (时间段 == 时间段枚举.本年 || 时间段 == 时间段枚举.去年)
                                    {
                                        // Day 1 of month 1 this year: in month 8, AddMonths(1 - 8)
                                        // steps back seven months.
                                        DateTime 本年开始月份 = 本月开始月份.AddMonths(1 - 本月开始月份.Month);
                                        if (时间段 == 时间段枚举.本年)
                                        {
                                            时间段表达式.Min = 本年开始月份;
                                            时间段表达式.Max = 本年开始月份.AddYears(1);
                                        }
                                        else
                                        {
                                            时间段表达式.Min = 本年开始月份.AddYears(-1);
                                            时间段表达式.Max = 本年开始月份;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    return 时间段表达式;
                }
                /// <summary>
                /// Searched by 创建终结符 for an existing leaf with the same property, value and
                /// operator.
                /// </summary>
                static List<集合表达式> 集合表达式List = new List<集合表达式>();

                /// <summary>
                /// Returns a leaf for one comparison, with the property name mapped to its number
                /// through Bytes编号表. A stored leaf matches only when 属性值 is the same instance,
                /// because == on object compares boxed values by reference; otherwise a new leaf is
                /// built.
                /// </summary>
                public static 集合表达式 创建终结符(string 属性名, object 属性值, 比较符号 比较符号)
                {
                    var 属性号 = Bytes编号表.取编号(属性名);
                    var 集合表达式 = 集合表达式List.Find(a => a.终结表达式 != null && a.终结表达式.属性号 == 属性号 && a.终结表达式.属性值 == 属性值 && a.终结表达式.比较符号 == 比较符号);
                    if (集合表达式 == null)
                    {
                        集合表达式 = new 集合表达式();
                        集合表达式.终结表达式 = new 终结表达式() { 属性号 = 属性号, 属性值 = 属性值, 比较符号 = 比较符号 };
                    }
                    return 集合表达式;
                }
                /// <summary>
                /// Set only on leaves. When it is null, Get reads 基表达式 instead, so an inner node
                /// needs a non-null base.
                /// </summary>
                private 终结表达式 终结表达式;
                public 集合表达式 基表达式;
                private 集合表达式 附加表达式;
                public 表达式关系 与基关系;
                public 集合表达式(集合表达式 基表达式, 集合表达式 附加表达式, 表达式关系 关系)
                {
                    this.基表达式 = 基表达式;
                    this.附加表达式 = 附加表达式;
                    与基关系 = 关系;
                }
                public 集合表达式() { }
                /// <summary>
                /// Result of the first Get; every later call returns it unchanged.
                /// </summary>
                private 数值集合 缓存;

                /// <summary>
                /// Chains a new node with this node as the base and a fresh leaf as the second
                /// operand; for example, with 交, the result is this node's set combined by 取交集 with
                /// the leaf's set.
                /// </summary>
                public 集合表达式 创建新表达式(string 属性名, object 属性值, 比较符号 比较符号, 表达式关系 关系)
                {
                    return new 集合表达式(this, 创建终结符(属性名, 属性值, 比较符号), 关系);
                }
                /// <summary>
                /// Replaces the operand and relation in place. A result already cached by Get is
                /// kept, so the change only takes effect before the first Get.
                /// </summary>
                public void 设置附加表达式(集合表达式 表达式, 表达式关系 关系)
                {
                    附加表达式 = 表达式;
                    与基关系 = 关系;
                }
                /// <summary>
                /// Evaluates depth first: the leaf or base result comes first, then the second
                /// operand is combined with 取并集 for 并 or 取交集 for 交. The result is stored in 缓存, so
                /// a node shared by several trees is evaluated only once.
                /// </summary>
                public 数值集合 Get()
                {
                    if (缓存 != null) return 缓存;
                    if (this.终结表达式 != null)
                    {
                        缓存 = this.终结表达式.Get();
                    }
                    else
                    {
                        缓存 = 基表达式.Get();
                    }
                    if (附加表达式 != null)
                    {
                        if (与基关系 == 表达式关系.并) 缓存 = 缓存.取并集(附加表达式.Get());
                        else if (与基关系 == 表达式关系.交) 缓存 = 缓存.取交集(附加表达式.Get());
                    }
                    return 缓存;
                }
            }
            /// <summary>
            /// One comparison of a property number against a value, answered as the set of object
            /// numbers whose log entries pass it; the set is built once and then cached.
            /// </summary>
            public class 终结表达式
            {
                public int 属性号;
                public object 属性值;
                public 比较符号 比较符号;
                /// <summary>
                /// Filled on the first Get and returned by every later call.
                /// </summary>
                private 数值集合 对象号集合缓存;

                /// <summary>
                /// Test over the stored value bytes of one log entry.
                /// </summary>
                private delegate bool 比较(byte[] bs);

                /// <summary>
                /// For 等于, looks up the interned pair for the value without adding one and collects
                /// every log entry that points at it; no pair means no entry ever held that value,
                /// so the set is empty. Other operators build a predicate and scan the whole log.
                /// Both paths look at every write ever made, not only each object's latest value,
                /// and one object can be yielded once for each matching write.
                /// </summary>
                public 数值集合 Get()
                {
                    if (对象号集合缓存 == null)
                    {
                        比较 比较 = null;
                        if (比较符号 == 比较符号.等于)
                        {
                            // 查询 encodes 属性值 with the same ByteConvertHelper.ToBytes that Put
                            // uses, so equal values reach the same interned pair.
                            var 实体属性 = Put记录.实体属性.查询(属性号, 属性值);
                            if (实体属性 == null) 对象号集合缓存 = new 数值集合();
                            else
                            {
                                var 属性编号 = 实体属性.编号;
                                // Compares pair numbers only, so no byte comparison is done per
                                // entry.
                                var 对象号 = from a in one.Put记录List where a.实体属性号 == 属性编号 select a.对象号;
                                对象号集合缓存 = new 数值集合(对象号);
                            }
                        }
                        else
                        {
                            switch (比较符号)
                            {
                                case 比较符号.不等于:
                                    // Negates 等于, which encodes 属性值 again on every call.
                                    比较 = bs => !等于(bs);
                                    break;
                                case 比较符号.大于:
                                    // Each branch captures the value once and reads the stored
                                    // bytes at the matching width from offset 0; an int, for
                                    // example, reads four bytes with BitConverter.ToInt32. Enums
                                    // are unboxed to int, which works only when their underlying
                                    // type is int. Any type not listed throws.
                                    if (属性值 is int || 属性值.GetType().IsEnum)
                                    {
                                        int 整数 = (int)属性值;
                                        比较 = bs => BitConverter.ToInt32(bs, 0) > 整数;
                                    }
                                    else if (属性值 is System.Drawing.Color)
                                    {
                                        // Colors are compared by their ToArgb integer, so the
                                        // stored bytes are read as an Int32.
                                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                                        比较 = bs => BitConverter.ToInt32(bs, 0) > 整数;
                                    }
                                    else if (属性值 is uint)
                                    {
                                        uint 整数 = (uint)属性值;
                                        比较 = bs => BitConverter.ToUInt32(bs, 0) > 整数;
                                    }
                                    else if (属性值 is DateTime)
                                    {
                                        DateTime 整数 = (DateTime)属性值;
                                        // The stored eight bytes are decoded with
                                        // DateTime.FromBinary before comparing.
                                        比较 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) > 整数;
                                    }
                                    else if (属性值 is TimeSpan)
                                    {
                                        TimeSpan 整数 = (TimeSpan)属性值;
                                        比较 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) > 整数;
                                    }
                                    else if (属性值 is long)
                                    {
                                        long 整数 = (long)属性值;
                                        比较 = bs => BitConverter.ToInt64(bs, 0) > 整数;
                                    }
                                    else if (属性值 is ulong)
                                    {
                                        ulong 整数 = (ulong)属性值;
                                        比较 = bs => BitConverter.ToUInt64(bs, 0) > 整数;
                                    }
                                    else if (属性值 is short)
                                    {
                                        short 整数 = (short)属性值;
                                        比较 = bs => BitConverter.ToInt16(bs, 0) > 整数;
                                    }
                                    else if (属性值 is ushort || 属性值 is char)
                                    {
                                        // A char is widened to ushort so both share the UInt16
                                        // comparison.
                                        ushort 整数 = 属性值 is char ? (char)属性值 : (ushort)属性值;
                                        比较 = bs => BitConverter.ToUInt16(bs, 0) > 整数;
                                    }
                                    else if (属性值 is byte)
                                    {
                                        byte 整数 = (byte)属性值;
                                        比较 = bs => bs[0] > 整数;
                                    }
                                    else if (属性值 is sbyte)
                                    {
                                        sbyte 整数 = (sbyte)属性值;
                                        比较 = bs => (sbyte)bs[0] > 整数;
                                    }
                                    else if (属性值 is float)
                                    {
                                        float 整数 = (float)属性值;
                                        比较 = bs => BitConverter.ToSingle(bs, 0) > 整数;
                                    }
                                    else if (属性值 is double)
                                    {
                                        double 整数 = (double)属性值;
                                        比较 = bs => BitConverter.ToDouble(bs, 0) > 整数;
                                    }
                                    else if (属性值 is decimal)
                                    {
                                        decimal 整数 = (decimal)属性值;
                                        // Decimal comparisons read the stored bytes as a double
                                        // and parse its string form, so they are only as precise
                                        // as that double.
                                        比较 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) > 整数;
                                    }
                                    else throw new Exception("未实现" + 属性值.GetType().Name + "比较");
                                    break;
                                // Same type table as 大于, with < as the operator.
                                case 比较符号.小于:
                                    if (属性值 is int || 属性值.GetType().IsEnum)
                                    {
                                        int 整数 = (int)属性值;
                                        比较 = bs => BitConverter.ToInt32(bs, 0) < 整数;
                                    }
                                    else if (属性值 is System.Drawing.Color)
                                    {
                                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                                        比较 = bs => BitConverter.ToInt32(bs, 0) < 整数;
                                    }
                                    else if (属性值 is uint)
                                    {
                                        uint 整数 = (uint)属性值;
                                        比较 = bs => BitConverter.ToUInt32(bs, 0) < 整数;
                                    }
                                    else if (属性值 is DateTime)
                                    {
                                        DateTime 整数 = (DateTime)属性值;
                                        比较 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) < 整数;
                                    }
                                    else if (属性值 is TimeSpan)
                                    {
                                        TimeSpan 整数 = (TimeSpan)属性值;
                                        比较 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) < 整数;
                                    }
                                    else if (属性值 is long)
                                    {
                                        long 整数 = (long)属性值;
                                        比较 = bs => BitConverter.ToInt64(bs, 0) < 整数;
                                    }
                                    else if (属性值 is ulong)
                                    {
                                        ulong 整数 = (ulong)属性值;
                                        比较 = bs => BitConverter.ToUInt64(bs, 0) < 整数;
                                    }
                                    else if (属性值 is short)
                                    {
                                        short 整数 = (short)属性值;
                                        比较 = bs => BitConverter.ToInt16(bs, 0) < 整数;
                                    }
                                    else if (属性值 is ushort || 属性值 is char)
                                    {
                                        ushort 整数 = 属性值 is char ? (char)属性值 : (ushort)属性值;
                                        比较 = bs => BitConverter.ToUInt16(bs, 0) < 整数;
                                    }
                                    else if (属性值 is byte)
                                    {
                                        byte 整数 = (byte)属性值;
                                        比较 = bs => bs[0] < 整数;
                                    }
                                    else if (属性值 is sbyte)
                                    {
                                        sbyte 整数 = (sbyte)属性值;
                                        比较 = bs => (sbyte)bs[0] < 整数;
                                    }
                                    else if (属性值 is float)
                                    {
                                        float 整数 = (float)属性值;
                                        比较 = bs => BitConverter.ToSingle(bs, 0) < 整数;
                                    }
                                    else if (属性值 is double)
                                    {
                                        double 整数 = (double)属性值;
                                        比较 = bs => BitConverter.ToDouble(bs, 0) < 整数;
                                    }
                                    else if (属性值 is decimal)
                                    {
                                        decimal 整数 = (decimal)属性值;
                                        比较 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) < 整数;
                                    }
                                    else throw new Exception("未实现" + 属性值.GetType().Name + "比较");
                                    break;
                                // Same type table as 大于, with >= as the operator.
                                case 比较符号.大于或等于:
                                    if (属性值 is int || 属性值.GetType().IsEnum)
                                    {
                                        int 整数 = (int)属性值;
                                        比较 = bs => BitConverter.ToInt32(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is System.Drawing.Color)
                                    {
                                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                                        比较 = bs => BitConverter.ToInt32(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is uint)
                                    {
                                        uint 整数 = (uint)属性值;
                                        比较 = bs => BitConverter.ToUInt32(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is DateTime)
                                    {
                                        DateTime 整数 = (DateTime)属性值;
                                        比较 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) >= 整数;
                                    }
                                    else if (属性值 is TimeSpan)
                                    {
                                        TimeSpan 整数 = (TimeSpan)属性值;
                                        比较 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) >= 整数;
                                    }
                                    else if (属性值 is long)
                                    {
                                        long 整数 = (long)属性值;
                                        比较 = bs => BitConverter.ToInt64(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is ulong)
                                    {
                                        ulong 整数 = (ulong)属性值;
                                        比较 = bs => BitConverter.ToUInt64(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is short)
                                    {
                                        short 整数 = (short)属性值;
                                        比较 = bs => BitConverter.ToInt16(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is ushort || 属性值 is char)
                                    {
                                        ushort 整数 = 属性值 is char ? (char)属性值 : (ushort)属性值;
                                        比较 = bs => BitConverter.ToUInt16(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is byte)
                                    {
                                        byte 整数 = (byte)属性值;
                                        比较 = bs => bs[0] >= 整数;
                                    }
                                    else if (属性值 is sbyte)
                                    {
                                        sbyte 整数 = (sbyte)属性值;
                                        比较 = bs => (sbyte)bs[0] >= 整数;
                                    }
                                    else if (属性值 is float)
                                    {
                                        float 整数 = (float)属性值;
                                        比较 = bs => BitConverter.ToSingle(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is double)
                                    {
                                        double 整数 = (double)属性值;
                                        比较 = bs => BitConverter.ToDouble(bs, 0) >= 整数;
                                    }
                                    else if (属性值 is decimal)
                                    {
                                        decimal 整数 = (decimal)属性值;
                                        比较 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) >= 整数;
                                    }
                                    else throw new Exception("未实现" + 属性值.GetType().Name + "比较");
                                    break;
                                // Same type table as 大于, with <= as the operator.
                                case 比较符号.小于或等于:
                                    if (属性值 is int || 属性值.GetType().IsEnum)
                                    {
                                        int 整数 = (int)属性值;
                                        比较 = bs => BitConverter.ToInt32(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is System.Drawing.Color)
                                    {
                                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                                        比较 = bs => BitConverter.ToInt32(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is uint)
                                    {
                                        uint 整数 = (uint)属性值;
                                        比较 = bs => BitConverter.ToUInt32(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is DateTime)
                                    {
                                        DateTime 整数 = (DateTime)属性值;
                                        比较 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) <= 整数;
                                    }
                                    else if (属性值 is TimeSpan)
                                    {
                                        TimeSpan 整数 = (TimeSpan)属性值;
                                        比较 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) <= 整数;
                                    }
                                    else if (属性值 is long)
                                    {
                                        long 整数 = (long)属性值;
                                        比较 = bs => BitConverter.ToInt64(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is ulong)
                                    {
                                        ulong 整数 = (ulong)属性值;
                                        比较 = bs => BitConverter.ToUInt64(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is short)
                                    {
                                        short 整数 = (short)属性值;
                                        比较 = bs => BitConverter.ToInt16(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is ushort || 属性值 is char)
                                    {
                                        ushort 整数 = 属性值 is char ? (char)属性值 : (ushort)属性值;
                                        比较 = bs => BitConverter.ToUInt16(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is byte)
                                    {
                                        byte 整数 = (byte)属性值;
                                        比较 = bs => bs[0] <= 整数;
                                    }
                                    else if (属性值 is sbyte)
                                    {
                                        sbyte 整数 = (sbyte)属性值;
                                        比较 = bs => (sbyte)bs[0] <= 整数;
                                    }
                                    else if (属性值 is float)
                                    {
                                        float 整数 = (float)属性值;
                                        比较 = bs => BitConverter.ToSingle(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is double)
                                    {
                                        double 整数 = (double)属性值;
                                        比较 = bs => BitConverter.ToDouble(bs, 0) <= 整数;
                                    }
                                    else if (属性值 is decimal)
                                    {
                                        decimal 整数 = (decimal)属性值;
                                        比较 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) <= 整数;
                                    }
                                    else throw new Exception("未实现" + 属性值.GetType().Name + "比较");
                                    break;
                                // The value is encoded once as bs2 and then matched against each
                                // entry's bytes by the 基础功能 helpers.
                                case 比较符号.包含:
                                case 比较符号.Start包含:
                                case 比较符号.End包含:
                                    byte[] bs2 = ByteConvertHelper.ToBytes(属性值);
                                    if (比较符号 == 比较符号.包含)
                                    {
                                        比较 = bs => 基础功能.包含(bs, bs2);
                                    }
                                    else if (比较符号 == 比较符号.Start包含)
                                    {
                                        比较 = bs1 => 基础功能.Start包含(bs1, bs2);
                                    }
                                    else
                                    {
                                        比较 = bs1 => 基础功能.End包含(bs1, bs2);
                                    }
                                    break;
                            }

                            // Local iterator over the whole log. a.属性 resolves the interned pair
                            // lazily, and only entries for this property number are tested.
                            IEnumerable<int> 筛选对象号()
                            {
                                foreach (var a in one.Put记录List)
                                {
                                    if (a.属性.属性号 == 属性号 && 比较(a.属性.值)) yield return a.对象号;
                                }
                            }

                            对象号集合缓存 = new 数值集合(筛选对象号());
                        }
                    }
                    return 对象号集合缓存;
                }

                /// <summary>
                /// Encodes 属性值 on each call and compares the result with the stored bytes through
                /// 基础功能.等于.
                /// </summary>
                private bool 等于(byte[] bs)
                {
                    byte[] 值 = ByteConvertHelper.ToBytes(属性值);
                    return 基础功能.等于(bs, 值);
                }
            }
            /// <summary>
            /// A query plus optional ordering, as taken by 查询 and ToObjectList.
            /// </summary>
            public class 数组表达式
            {
                public 集合表达式 表达式;
                public 排序信息类型 排序 = null;
            }
            /// <summary>
            /// Ordering for query results: the property name, the type its stored bytes decode to,
            /// and the direction.
            /// </summary>
            public class 排序信息类型
            {
                public string 属性名称;
                public Type 属性类型;
                public bool 降序排序;
            }
            #region 二级缓存对象类
            /// <summary>
            /// Lazily built cache over the log that remembers the time number it has caught up to
            /// and replays only newer entries. Subclasses build the full state in 初始化, which
            /// returns the time number it covers, and apply a single entry in 处理a变动.
            /// </summary>
            abstract class 对象<T>
            {
                /// <summary>
                /// Time number of the last log entry already applied.
                /// </summary>
                int 时间号 = 0;
                public T 缓存 = default(T);
                public T Get()
                {
                    // On first use the whole cache is built from the log.
                    if (缓存==null)
                    {
                        时间号 = 初始化();
                    }
                    // Catch-up: find where the last applied entry sits, then apply everything
                    // after it. If the cache was built over an empty log, 时间号 is 0, FindLastIndex
                    // returns -1 and replay starts at index 0. If 时间号 is 5 and that entry sits at
                    // index 4, replay starts at index 5.
                    if (时间号 < one.最新时间号)
                    {
                        int 次序 = one.Put记录List.FindLastIndex(a => a.时间号 == 时间号);
                        次序++;
                        for (; 次序 < one.Put记录List.Count; 次序++)
                        {
                            处理a变动(one.Put记录List[次序]);
                        }
                        时间号 = one.最新时间号;
                    }
                    return 缓存;
                }
                public abstract void 处理a变动(Put记录 a);
                public abstract int 初始化();
            }
            private enum 更新方式
            {
                有变动时则更新, 使用时检查更新
            }
            /// <summary>
            /// Maps each object number to its log entries in log order, so the last entry for a
            /// property holds that property's current value.
            /// </summary>
            private class 对象号分组对象 : 对象<Dictionary<int, List<Put记录>>>
            {
                public override int 初始化()
                {
                    缓存 = new Dictionary<int, List<Put记录>>();
                    IEnumerable<IGrouping<int, Put记录>> 对象号分组 = one.Put记录List.GroupBy(a => a.对象号);
                    foreach (IGrouping<int, Put记录> a in 对象号分组)
                    {
                        缓存.Add(a.Key, a.ToList());
                    }
                    // The covered time number is that of the last entry, or 0 for an empty log.
                    Put记录 最后 = one.Put记录List.LastOrDefault();
                    int 时间号 = 最后 == null ? 0 : 最后.时间号;
                    return 时间号;
                }
                /// <summary>
                /// Appends the entry to its object's list, creating the list the first time an
                /// object appears.
                /// </summary>
                public override void 处理a变动(Put记录 a)
                {
                    if (!缓存.TryGetValue(a.对象号, out List<Put记录> list))
                    {
                        list = new List<Put记录>();
                        缓存.Add(a.对象号, list);
                    }
                    list.Add(a);
                }
            }
            #endregion 二级缓存对象类
            /// <summary>
            /// Evaluates the expression tree and returns its object numbers as a list.
            /// </summary>
            public List<int> 查询全部(集合表达式 比较表达式)
            {
                数值集合 数值 = 比较表达式.Get();
                return 数值.ToList();
            }
            public int 查询数量(集合表达式 比较表达式)
            {
                return 比较表达式.Get().Count;
            }

            /// <summary>
            /// Returns one property value of the result at position 数组编号 after sorting. 排序 must be
            /// set, because its fields are read without a check. An index past the end throws
            /// IndexOutOfRangeException, and an object without that property gives null.
            /// </summary>
            public object 查询(string 返回值属性名, Type 返回值类型, 数组表达式 比较表达式, int 数组编号)
            {
                var list = 查询全部(比较表达式.表达式);
                list = 排序(list, 比较表达式.排序.属性名称, 比较表达式.排序.属性类型, 比较表达式.排序.降序排序);
                var 对象号 = list.ToArray()[数组编号];
                int 属性名 = Bytes编号表.取编号(返回值属性名);
                Put记录 值 = Get(对象号, 属性名);
                if (值 != null) return ByteConvertHelper.ToObject(值.属性.值, 返回值类型);
                return null;
            }
            /// <summary>
            /// Builds a page of matching objects as T, and returns null rather than an empty list
            /// when nothing matches. Sorting uses the PropertyInfo of T named by 排序.属性名称, so that
            /// name must be one of T's mapped properties.
            /// </summary>
            public List<object> ToObjectList<T>(数组表达式 数组表达式, int 起始 = 0, int 数量 = -1) where T : new()
            {
                List<int> list = 查询全部(数组表达式.表达式);
                if (list.Count == 0) return null;
                var Properties = GetProperties<T>();
                if (数组表达式.排序 != null && 数组表达式.排序.属性名称 != null)
                {
                    var pi = Properties.Find(a => a.Name == 数组表达式.排序.属性名称);

                    list = 排序(list, pi.Name, pi.PropertyType, 数组表达式.排序.降序排序);
                }
                // A negative 数量 means every result from 起始 on.
                if (数量 < 0) 数量 = list.Count();

                // Clamps the page to the list: with 10 results, 起始 8 and 数量 5, 末尾 becomes 10 and
                // 数量 becomes 2, returning positions 8 and 9. If 起始 is larger than the count, 数量
                // turns negative and the List constructor throws ArgumentOutOfRangeException.
                int 末尾 = 起始 + 数量;
                if (末尾 > list.Count)
                {
                    末尾 = list.Count;
                    数量 = 末尾 - 起始;
                }
                var SubList = new List<object>(数量);
                for (int i = 起始; i < 末尾; i++)
                {
                    int 对象号 = list[i];
                    SubList.Add(ToObject<T>(对象号, Properties));
                }
                return SubList;
            }

            /// <summary>
            /// Pairs an object number with its decoded sort key.
            /// </summary>
            class inttobytes { public int i; public object b; }
            /// <summary>
            /// Decodes each object's latest value for the property as 排序属性类型 and orders by that
            /// value. Keys go through the default comparer for object, so the decoded type must
            /// implement IComparable. LINQ ordering is stable, so ties keep the query order.
            /// </summary>
            private List<int> 排序(List<int> list, string 属性名, Type 排序属性类型, bool 降序排序)
            {

                var 属性号 = Bytes编号表.取编号(属性名);
                var 排序集合 = list.Select(a => new inttobytes() { i = a, b = ByteConvertHelper.ToObject(Get(a, 属性号)?.属性.值, 排序属性类型) });
                var 排序集合list = 排序集合.ToList();
                IEnumerable<inttobytes> 排序结果;
                if (降序排序) 排序结果 = 排序集合list.OrderByDescending(a => a.b);
                else 排序结果 = 排序集合list.OrderBy(a => a.b);
                return 排序结果.Select(a => a.i).ToList();
            }

            /// <summary>
            /// Builds a T from an object's log entries. For each property the last written entry
            /// wins and is decoded to the property type; null decodes are skipped, so that property
            /// keeps its default. The dictionary indexer throws KeyNotFoundException when the
            /// object number has no entries.
            /// </summary>
            public T ToObject<T>(int 对象号, IList<PropertyInfo> Properties) where T : new()
            {
                var 实体 = new T();
                var 对象属性集合 = 对象号分组.Get();
                var list = 对象属性集合[对象号];
                foreach (var pi in Properties)
                {
                    var PropertyName = pi.Name;
                    int 属性号 = Bytes编号表.取编号(PropertyName);
                    var 记录 = list.FindLast(a => a.属性.属性号 == 属性号);
                    if (记录 != null)
                    {
                        object v = ByteConvertHelper.ToObject(记录.属性.值, pi.PropertyType);
                        if (v != null)
                        {
                            pi.SetValue(实体, v, null);
                        }
                    }

                }
                return 实体;
            }
            /// <summary>
            /// Reserves the next object number (Max对象号 4 gives 5) and queues this row for update,
            /// so 保存 stores the new counter.
            /// </summary>
            private int 申请新对象号()
            {
                Max对象号++;
                添加保存(this);
                return Max对象号;
            }
            /// <summary>
            /// Writes the default property values of a new T under object number 0.
            /// </summary>
            private void 添加默认属性值<T>(IList<PropertyInfo> Properties) where T : new()
            {
                添加变动(0, Properties, new T());
            }
            /// <summary>
            /// Copies every row of T from SQLiteHelper.主 into the log. Each row gets a fresh object
            /// number, one write per mapped property, and a 表名称 write holding the type name.
            /// Nothing reaches the database until the single 保存 at the end.
            /// </summary>
            public void 迁移数据<T>() where T : new()
            {
                List<T> Ts = SQLiteHelper.主.ToListAll<T>();
                string name = typeof(T).Name;
                var Properties = 数据记录s.GetProperties<T>();

                foreach (var 实体 in Ts)
                {
                    var nid = 申请新对象号();
                    添加变动(nid, Properties, 实体);
                    int id = Bytes编号表.取编号("表名称");
                    Put(nid, id, name);
                }
                保存();
            }
            /// <summary>
            /// Public instance properties of T, leaving out any marked with the SQLite Ignore or
            /// PrimaryKey attribute; these are the properties written and read for each object.
            /// </summary>
            private static List<PropertyInfo> GetProperties<T>()
            {
                var PropertyInfos = typeof(T).GetProperties(System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                var list = new List<PropertyInfo>(PropertyInfos.Length);
                foreach (var PropertyInfo in PropertyInfos)
                {
                    if (PropertyInfo.GetCustomAttributes(typeof(SQLite.IgnoreAttribute), true).Length > 0)
                    {
                        continue;
                    }
                    if (PropertyInfo.GetCustomAttributes(typeof(SQLite.PrimaryKeyAttribute), true).Length > 0)
                    {
                        continue;
                    }
                    list.Add(PropertyInfo);
                }
                return list;
            }
            /// <summary>
            /// Queues this row for UpdateAll, at most once.
            /// </summary>
            private void 添加保存(object o)
            {
                if (!主需要保存变化记录s.Contains(o)) 主需要保存变化记录s.Add(this);
            }
            /// <summary>
            /// Inserts come first, then updates, and each list is cleared only after its call. If
            /// InsertAll throws, both lists keep their rows and UpdateAll is not reached.
            /// </summary>
            public void 保存()
            {
                SQLite.InsertAll(主需要添加变化记录s);
                主需要添加变化记录s.Clear();

                SQLite.UpdateAll(主需要保存变化记录s);
                主需要保存变化记录s.Clear();
            }

            /// <summary>
            /// Highest object number handed out so far; stored with this row.
            /// </summary>
            public int Max对象号 { get; set; }
            /// <summary>
            /// Writes one log entry for each property of 值 under the given object number. Empty
            /// strings are passed to Put as null, so they are stored the same way as null, and null
            /// values are written too.
            /// </summary>
            public void 添加变动(int 对象号, IList<PropertyInfo> Properties, object 值)
            {
                foreach (var pi in Properties)
                {
                    var PropertyName = pi.Name;
                    int id = Bytes编号表.取编号(PropertyName);
                    object PropertyValue = pi.GetValue(值, null);
                    if (PropertyValue == null) { }
                    else if (PropertyValue is string && (string)PropertyValue == "") PropertyValue = null;
                    Put(对象号, id, PropertyValue);
                }
            }
            private enum 方向
            {
                先前, 向后
            }
            /// <summary>
            /// Latest entry for one property of an object, or null when the object or the property
            /// has none.
            /// </summary>
            private Put记录 Get(int 对象号, int 属性号)
            {
                Put记录 记录 = null;
                if (对象号分组.Get().Count != 0)
                {
                    if (对象号分组.Get().TryGetValue(对象号, out List<Put记录> list))
                    {
                        记录 = list.FindLast(a => a.属性.属性号 == 属性号);
                    }
                }
                return 记录;
            }
            private object 获取属性值(int 对象号, string 属性名, Type type)
            {
                return null;
            }
            /// <summary>
            /// Time number of the last log entry; Last() throws InvalidOperationException on an
            /// empty log.
            /// </summary>
            private int 最新时间号 => Put记录List.Last().时间号;

            /// <summary>
            /// Appends a write: interns the property/value pair, stamps the time number as the new
            /// log length, queues the row for insert and notifies the listeners. With 12 entries
            /// loaded, the new entry gets time number 13. 对象号分组 picks it up on its next Get.
            /// </summary>
            private Put记录 Put(int 对象号, int 属性名, object 值)
            {
                Put记录 记录 = new Put记录(对象号, 属性名, 值);
                Put记录List.Add(记录);
                记录.时间号 = Put记录List.Count;
                主需要添加变化记录s.Add(记录);
                foreach (Action<Put记录> a in 处理变动记录s) a.Invoke(记录);
                return 记录;
            }
        }

        /// <summary>
        /// One log entry: which object was written and which interned property/value pair it holds
        /// from then on. 时间号 is both the primary key and the position in the log order.
        /// </summary>
        private class Put记录
        {
            public Put记录()
            {

            }
            /// <summary>
            /// The resolved 实体属性, kept after the first lookup.
            /// </summary>
            private 复制.Put记录.实体属性 T属性;

            public int 对象号
            {
                get; set;
            }
            public int 实体属性号
            {
                get; set;
            }
            /// <summary>
            /// Rows loaded from the database carry only 实体属性号, so the pair is looked up by that
            /// number on first access.
            /// </summary>
            public Put记录.实体属性 属性
            {
                get
                {
                    if (T属性 == null) T属性 = Put记录.实体属性.Get(this.实体属性号);
                    return T属性;
                }
            }
            /// <summary>
            /// 属性名 is a property number here. The value is encoded and interned, adding a new pair
            /// when it has not been seen before.
            /// </summary>
            public Put记录(int 对象号, int 属性名, object 值bytes)
            {
                this.对象号 = 对象号;
                this.T属性 = Put记录.实体属性.Get(属性名, 值bytes);
                this.实体属性号 = this.T属性.编号;
            }
            [SQLite.PrimaryKey]
            public int 时间号
            {
                get; set;
            }
            /// <summary>
            /// An interned pair of property number and value bytes. Each distinct pair gets one 编号,
            /// and log entries refer to the pair by that number.
            /// </summary>
            public class 实体属性
            {
                /// <summary>
                /// Highest 编号 assigned so far; each new pair takes the next one.
                /// </summary>
                private static int Max编号;
                public static List<Put记录.实体属性> 编号表;
                /// <summary>
                /// Runs on first use of the type and loads every pair through 数据记录s.SQLite, so that
                /// must already be set; the factory supplies one default pair. Max编号 is taken from
                /// the last loaded pair, and the pairs are grouped by property number for lookups.
                /// </summary>
                static 实体属性()
                {

                    编号表 = 数据记录s.SQLite.恢复ListAll<实体属性>(() => new List<object>() { new Put记录.实体属性() });

                    Max编号 = 编号表.Last().编号;

                    var 属性号分类 = 编号表.GroupBy(a => a.属性号);
                    属性号字典 = new Dictionary<int, List<Put记录.实体属性>>(属性号分类.Count());
                    foreach (IGrouping<int, Put记录.实体属性> a in 属性号分类)
                    {
                        属性号字典.Add(a.Key, a.ToList());
                    }
                }
                /// <summary>
                /// Finds the pair for a value without adding one, and returns null when there is
                /// none.
                /// </summary>
                public static Put记录.实体属性 查询(int 属性号, object 属性值)
                {
                    byte[] 属性值Bytes = ByteConvertHelper.ToBytes(属性值);
                    return Put记录.实体属性.Get(属性号, 属性值Bytes);
                }

                private static Dictionary<int, List<Put记录.实体属性>> 属性号字典;
                /// <summary>
                /// Byte-wise match within the property's pairs; returns null if the property has no
                /// pairs.
                /// </summary>
                public static Put记录.实体属性 Get(int 属性号, byte[] Bytes)
                {
                    if (!属性号字典.TryGetValue(属性号, out List<Put记录.实体属性> list)) return null;
                    return list.Find(a => 基础功能.等于(Bytes, a.值));
                }
                /// <summary>
                /// Find or add: an unseen value gets a new pair, which is queued for insert.
                /// </summary>
                public static Put记录.实体属性 Get(int 属性号, object 属性值)
                {
                    byte[] Bytes = ByteConvertHelper.ToBytes(属性值);
                    Put记录.实体属性 T属性 = Get(属性号, Bytes);
                    if (T属性 != null) return T属性;
                    T属性 = 添加(属性号, Bytes);
                    return T属性;
                }
                /// <summary>
                /// Registers a new pair in the table, in the per-property index and in the insert
                /// queue of 数据记录s.one, so 数据记录s must be constructed first.
                /// </summary>
                private static Put记录.实体属性 添加(int 属性号, byte[] Bytes)
                {
                    Max编号++;
                    Put记录.实体属性 T属性 = new Put记录.实体属性() { 编号 = Max编号, 属性号 = 属性号, 值 = Bytes };
                    Put记录.实体属性.编号表.Add(T属性);
                    数据记录s.one.主需要添加变化记录s.Add(T属性);

                    if (!属性号字典.TryGetValue(属性号, out List<Put记录.实体属性> list))
                    {
                        list = new List<Put记录.实体属性>();
                        属性号字典.Add(属性号, list);
                    }
                    list.Add(T属性);
                    return T属性;
                }
                /// <summary>
                /// Linear search over all pairs by number.
                /// </summary>
                public static Put记录.实体属性 Get(int 编号)
                {
                    return 编号表.Find(a => a.编号 == 编号);
                }
                [SQLite.PrimaryKey]
                public int 编号
                {
                    get; set;
                }
                public int 属性号
                {
                    get; set;
                }
                public byte[] 值
                {
                    get; set;
                }
            }
        }
    }
}
