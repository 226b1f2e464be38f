/*
 * Builds sets of object numbers by testing stored records against attribute conditions. 筛选 turns
 * an operator and a target value into a predicate over raw value bytes, then either scans every
 * record in 数据记录s.Def or checks only the members of its base set. 运算生成集合 caches each computed set
 * and rebuilds it whenever the record count has grown. It chains filters through 取交集, where each
 * new 筛选 takes the current set as its base. It also offers aggregates (max, min, sum, grouping)
 * that decode each member's attribute value through ByteConvertHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace 数据库
{
    /// <summary>
    /// A set defined by one attribute test; with no 基集合 it filters the whole store, otherwise it
    /// narrows the base set.
    /// </summary>
    public class 筛选 : 运算生成集合
    {
        /// <summary>
        /// Number of the attribute to test; in a full scan, records for other attribute numbers are
        /// skipped.
        /// </summary>
        public int 属性号;
        public 值比较符号 筛选方法;
        /// <summary>
        /// Target value; its runtime type decides how the stored bytes are decoded for the ordering
        /// operators.
        /// </summary>
        public object 属性值;
        /// <summary>
        /// Works in two phases: the switch builds one predicate over a record's value bytes, then
        /// the loop below collects the object numbers whose record passes it.
        /// </summary>
        public override 数值集合 运算生成()
        {
            Func<byte[], bool> 判断 = null;
            switch (筛选方法)
            {
                case 值比较符号.等于:
                    // Equality and inequality compare whole byte arrays through ig, which
                    // re-encodes 属性值 on every call rather than once per query.
                    判断 = bs => ig(bs); break;
                case 值比较符号.不等于:
                    判断 = bs => !ig(bs); break;
                case 值比较符号.大于:
                    // Unboxing to int needs a boxed int, or an enum whose underlying type is int;
                    // other enums throw InvalidCastException here.
                    if (属性值 is int || this.属性值.GetType().IsEnum)
                    {
                        int 整数 = (int)属性值;
                        // Decodes the first four stored bytes in machine byte order. For example,
                        // on a little-endian machine the bytes {5,0,0,0} give 5, so 5 > 3 passes.
                        判断 = bs => BitConverter.ToInt32(bs, 0) > 整数;
                    }
                    else if (属性值 is System.Drawing.Color)
                    {
                        // Colors are ordered by the signed ARGB integer, so any color with alpha
                        // 0x80 or more, including every opaque color, is negative and sorts below
                        // translucent ones.
                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                        判断 = bs => BitConverter.ToInt32(bs, 0) > 整数;
                    }
                    else if (属性值 is uint)
                    {
                        uint 整数 = (uint)属性值;
                        判断 = bs => BitConverter.ToUInt32(bs, 0) > 整数;
                    }
                    else if (属性值 is DateTime)
                    {
                        DateTime 整数 = (DateTime)属性值;
                        // The record is taken to hold DateTime.ToBinary output; DateTime
                        // comparison uses ticks only and ignores Kind.
                        判断 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) > 整数;
                    }
                    else if (属性值 is TimeSpan)
                    {
                        TimeSpan 整数 = (TimeSpan)属性值;
                        判断 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) > 整数;
                    }
                    else if (属性值 is long)
                    {
                        long 整数 = (long)属性值;
                        判断 = bs => BitConverter.ToInt64(bs, 0) > 整数;
                    }
                    else if (属性值 is ulong)
                    {
                        ulong 整数 = (ulong)属性值;
                        判断 = bs => BitConverter.ToUInt64(bs, 0) > 整数;
                    }
                    else if (属性值 is short || 属性值 is char)
                    {
                        // A char target is narrowed to short; chars above 32767 make
                        // Convert.ToInt16 throw OverflowException.
                        short 整数 = Convert.ToInt16(属性值);
                        判断 = bs => BitConverter.ToInt16(bs, 0) > 整数;
                    }
                    else if (属性值 is ushort)
                    {
                        ushort 整数 = (ushort)属性值;
                        判断 = bs => BitConverter.ToUInt16(bs, 0) > 整数;
                    }
                    else if (属性值 is byte)
                    {
                        byte 整数 = (byte)属性值;
                        // Only the first stored byte is compared, for both byte and sbyte.
                        判断 = bs => bs[0] > 整数;
                    }
                    else if (属性值 is sbyte)
                    {
                        sbyte 整数 = (sbyte)属性值;
                        // Reinterprets the byte as signed, so a stored 0xFF reads as -1 and is
                        // less than 0.
                        判断 = bs => (sbyte)bs[0] > 整数;
                    }
                    else if (this.属性值 is float)
                    {
                        float 整数 = (float)属性值;
                        判断 = bs => BitConverter.ToSingle(bs, 0) > 整数;
                    }
                    else if (属性值 is double)
                    {
                        double 整数 = (double)属性值;
                        判断 = bs => BitConverter.ToDouble(bs, 0) > 整数;
                    }
                    else if (this.属性值 is decimal)
                    {
                        decimal 整数 = (decimal)属性值;
                        // Decimal targets read the stored bytes as a double, format it and parse
                        // it back as decimal, both in the current culture. For example, a stored
                        // 1.5 becomes "1.5" and then 1.5m.
                        判断 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) > 整数;
                    }
                    else throw new Exception("未实现" + this.属性值.GetType().Name + "比较");
                    break;
                // Uses the same type dispatch and byte decoding as 大于, with only the operator
                // changed.
                case 值比较符号.小于:
                    if (属性值 is int || this.属性值.GetType().IsEnum)
                    {
                        int 整数 = (int)属性值;
                        判断 = bs => BitConverter.ToInt32(bs, 0) < 整数;
                    }
                    else if (属性值 is System.Drawing.Color)
                    {
                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                        判断 = bs => BitConverter.ToInt32(bs, 0) < 整数;
                    }
                    else if (属性值 is uint)
                    {
                        uint 整数 = (uint)属性值;
                        判断 = bs => BitConverter.ToUInt32(bs, 0) < 整数;
                    }
                    else if (属性值 is DateTime)
                    {
                        DateTime 整数 = (DateTime)属性值;
                        判断 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) < 整数;
                    }
                    else if (属性值 is TimeSpan)
                    {
                        TimeSpan 整数 = (TimeSpan)属性值;
                        判断 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) < 整数;
                    }
                    else if (属性值 is long)
                    {
                        long 整数 = (long)属性值;
                        判断 = bs => BitConverter.ToInt64(bs, 0) < 整数;
                    }
                    else if (属性值 is ulong)
                    {
                        ulong 整数 = (ulong)属性值;
                        判断 = bs => BitConverter.ToUInt64(bs, 0) < 整数;
                    }
                    else if (属性值 is short || 属性值 is char)
                    {
                        short 整数 = Convert.ToInt16(属性值);
                        判断 = bs => BitConverter.ToInt16(bs, 0) < 整数;
                    }
                    else if (属性值 is ushort)
                    {
                        ushort 整数 = (ushort)属性值;
                        判断 = bs => BitConverter.ToUInt16(bs, 0) < 整数;
                    }
                    else if (属性值 is byte)
                    {
                        byte 整数 = (byte)属性值;
                        判断 = bs => bs[0] < 整数;
                    }
                    else if (属性值 is sbyte)
                    {
                        sbyte 整数 = (sbyte)属性值;
                        判断 = bs => (sbyte)bs[0] < 整数;
                    }
                    else if (this.属性值 is float)
                    {
                        float 整数 = (float)属性值;
                        判断 = bs => BitConverter.ToSingle(bs, 0) < 整数;
                    }
                    else if (属性值 is double)
                    {
                        double 整数 = (double)属性值;
                        判断 = bs => BitConverter.ToDouble(bs, 0) < 整数;
                    }
                    else if (this.属性值 is decimal)
                    {
                        decimal 整数 = (decimal)属性值;
                        判断 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) < 整数;
                    }
                    else throw new Exception("未实现" + this.属性值.GetType().Name + "比较");
                    break;
                // Uses the same type dispatch as 大于, with the test made inclusive.
                case 值比较符号.大于或等于:
                    if (属性值 is int || this.属性值.GetType().IsEnum)
                    {
                        int 整数 = (int)属性值;
                        判断 = bs => BitConverter.ToInt32(bs, 0) >= 整数;
                    }
                    else if (属性值 is System.Drawing.Color)
                    {
                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                        判断 = bs => BitConverter.ToInt32(bs, 0) >= 整数;
                    }
                    else if (属性值 is uint)
                    {
                        uint 整数 = (uint)属性值;
                        判断 = bs => BitConverter.ToUInt32(bs, 0) >= 整数;
                    }
                    else if (属性值 is DateTime)
                    {
                        DateTime 整数 = (DateTime)属性值;
                        判断 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) >= 整数;
                    }
                    else if (属性值 is TimeSpan)
                    {
                        TimeSpan 整数 = (TimeSpan)属性值;
                        判断 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) >= 整数;
                    }
                    else if (属性值 is long)
                    {
                        long 整数 = (long)属性值;
                        判断 = bs => BitConverter.ToInt64(bs, 0) >= 整数;
                    }
                    else if (属性值 is ulong)
                    {
                        ulong 整数 = (ulong)属性值;
                        判断 = bs => BitConverter.ToUInt64(bs, 0) >= 整数;
                    }
                    else if (属性值 is short || 属性值 is char)
                    {
                        short 整数 = Convert.ToInt16(属性值);
                        判断 = bs => BitConverter.ToInt16(bs, 0) >= 整数;
                    }
                    else if (属性值 is ushort)
                    {
                        ushort 整数 = (ushort)属性值;
                        判断 = bs => BitConverter.ToUInt16(bs, 0) >= 整数;
                    }
                    else if (属性值 is byte)
                    {
                        byte 整数 = (byte)属性值;
                        判断 = bs => bs[0] >= 整数;
                    }
                    else if (属性值 is sbyte)
                    {
                        sbyte 整数 = (sbyte)属性值;
                        判断 = bs => (sbyte)bs[0] >= 整数;
                    }
                    else if (this.属性值 is float)
                    {
                        float 整数 = (float)属性值;
                        判断 = bs => BitConverter.ToSingle(bs, 0) >= 整数;
                    }
                    else if (属性值 is double)
                    {
                        double 整数 = (double)属性值;
                        判断 = bs => BitConverter.ToDouble(bs, 0) >= 整数;
                    }
                    else if (this.属性值 is decimal)
                    {
                        decimal 整数 = (decimal)属性值;
                        判断 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) >= 整数;
                    }
                    else throw new Exception("未实现" + this.属性值.GetType().Name + "比较");
                    break;
                // Uses the same type dispatch as 小于, with the test made inclusive.
                case 值比较符号.小于或等于:
                    if (属性值 is int || this.属性值.GetType().IsEnum)
                    {
                        int 整数 = (int)属性值;
                        判断 = bs => BitConverter.ToInt32(bs, 0) <= 整数;
                    }
                    else if (属性值 is System.Drawing.Color)
                    {
                        int 整数 = ((System.Drawing.Color)属性值).ToArgb();
                        判断 = bs => BitConverter.ToInt32(bs, 0) <= 整数;
                    }
                    else if (属性值 is uint)
                    {
                        uint 整数 = (uint)属性值;
                        判断 = bs => BitConverter.ToUInt32(bs, 0) <= 整数;
                    }
                    else if (属性值 is DateTime)
                    {
                        DateTime 整数 = (DateTime)属性值;
                        判断 = bs => DateTime.FromBinary(BitConverter.ToInt64(bs, 0)) <= 整数;
                    }
                    else if (属性值 is TimeSpan)
                    {
                        TimeSpan 整数 = (TimeSpan)属性值;
                        判断 = bs => TimeSpan.FromTicks(BitConverter.ToInt64(bs, 0)) <= 整数;
                    }
                    else if (属性值 is long)
                    {
                        long 整数 = (long)属性值;
                        判断 = bs => BitConverter.ToInt64(bs, 0) <= 整数;
                    }
                    else if (属性值 is ulong)
                    {
                        ulong 整数 = (ulong)属性值;
                        判断 = bs => BitConverter.ToUInt64(bs, 0) <= 整数;
                    }
                    else if (属性值 is short || 属性值 is char)
                    {
                        short 整数 = Convert.ToInt16(属性值);
                        判断 = bs => BitConverter.ToInt16(bs, 0) <= 整数;
                    }
                    else if (属性值 is ushort)
                    {
                        ushort 整数 = (ushort)属性值;
                        判断 = bs => BitConverter.ToUInt16(bs, 0) <= 整数;
                    }
                    else if (属性值 is byte)
                    {
                        byte 整数 = (byte)属性值;
                        判断 = bs => bs[0] <= 整数;
                    }
                    else if (属性值 is sbyte)
                    {
                        sbyte 整数 = (sbyte)属性值;
                        判断 = bs => (sbyte)bs[0] <= 整数;
                    }
                    else if (this.属性值 is float)
                    {
                        float 整数 = (float)属性值;
                        判断 = bs => BitConverter.ToSingle(bs, 0) <= 整数;
                    }
                    else if (属性值 is double)
                    {
                        double 整数 = (double)属性值;
                        判断 = bs => BitConverter.ToDouble(bs, 0) <= 整数;
                    }
                    else if (this.属性值 is decimal)
                    {
                        decimal 整数 = (decimal)属性值;
                        判断 = bs => decimal.Parse(BitConverter.ToDouble(bs, 0).ToString()) <= 整数;
                    }
                    else throw new Exception("未实现" + this.属性值.GetType().Name + "比较");
                    break;
                case 值比较符号.包含:
                case 值比较符号.Start包含:
                case 值比较符号.End包含:
                    // The target bytes are computed once and captured by whichever of the three
                    // closures is chosen.
                    byte[] bs2 = ByteConvertHelper.ToBytes(属性值);
                    if (筛选方法 == 值比较符号.包含)
                    {
                        判断 = bs => 基础功能.包含(bs, bs2);
                    }
                    else if (筛选方法 == 值比较符号.Start包含)
                    {
                        判断 = bs1 => 基础功能.Start包含(bs1, bs2);
                    }
                    else
                    {
                        判断 = bs1 => 基础功能.End包含(bs1, bs2);
                    }
                    break;
            }
            // A fresh set is built on every call; reuse between calls is handled by Get in the
            // base class.
            数值集合 对象号集合缓存 = new 数值集合();
            // With no base set, every record is replayed in store order. A negative object number
            // removes that object, so the result depends on the order of records: an add followed
            // by a later negative record ends absent. Membership is removed only by such negative
            // records.
            if (基集合 == null)
            {
                for (int i = 0; i < 数据记录s.Def.Count; i++)
                {
                    Put记录 记录 = 数据记录s.Def[i];
                    if (记录.对象号 < 0)
                        对象号集合缓存.Remove(-记录.对象号);
                    else if (记录.属性号 == 属性号 && 判断(记录.值))
                    {
                        对象号集合缓存.Add(记录.对象号);
                    }
                }
            }
            else
            {
                // With a base set, only the base's members are tested, against their record for
                // this attribute. The result is therefore always a subset of the base. Members
                // that have no record for this attribute are dropped.
                数值集合 集合 = 基集合.Get();
                集合.遍历处理(对象号 =>
                {
                    Put记录 记录 = 数据记录s.Def.Get(对象号, 属性号);
                    if (记录 != null && 判断(记录.值))
                    {
                        对象号集合缓存.Add(记录.对象号);
                    }
                    return true;
                });
            }
            return 对象号集合缓存;
        }
        public 筛选()
        {
        }
        /// <summary>
        /// The attribute name is mapped to its number through Bytes编号表 before the filter is stored.
        /// </summary>
        public 筛选(string 属性号, object 属性值, 值比较符号 比较符号)
        {

            this.属性号 = Bytes编号表.取编号(属性号);
            this.属性值 = 属性值;
            筛选方法 = 比较符号;
        }
        public 筛选(int 属性号, object 属性值, 值比较符号 比较符号)
        {

            this.属性号 = 属性号;
            this.属性值 = 属性值;
            筛选方法 = 比较符号;
        }
        /// <summary>
        /// Equality is tested on the encoded bytes, so two values match only if ByteConvertHelper
        /// encodes them identically.
        /// </summary>
        private bool ig(byte[] bs)
        {
            byte[] std = ByteConvertHelper.ToBytes(属性值);
            return 基础功能.等于(bs, std);
        }
    }
    /// <summary>
    /// Selects objects whose 表名称 attribute equals the simple name of T. Because it has no base, it
    /// always does a full scan.
    /// </summary>
    public class 表集合<T>:筛选
    {
        public 表集合() : base("表名称", typeof(T).Name, 值比较符号.等于)
        {
        }
    }
    /// <summary>
    /// Same as the generic form, but takes the table name as a string.
    /// </summary>
    public class 表集合 : 筛选
    {
        public 表集合(string 表名称) : base("表名称", 表名称, 值比较符号.等于)
        {

        }
    }
    /// <summary>
    /// Keeps a list of values that is meant to be topped up from a base 属性 whenever the base's 版本号
    /// is ahead of the recorded 基版本号.
    /// </summary>
    internal class 属性
    {
        private 属性 基;
        List<int> 值缓存;
        public int 版本号;
        private int 基版本号;
        /// <summary>
        /// Yields the cached values from index 起始 onward. Because this is an iterator, Gets runs
        /// only when enumeration starts.
        /// </summary>
        public IEnumerable<int> 增量迭代器(int 起始)
        {
            List<int> gets = Gets();
            // The count is taken once, so values appended during enumeration are not yielded.
            int 终 = gets.Count;
            for (int i = 起始; i < 终;i++)
            {
                yield return gets[i];
            }
        }
        private List<int> Gets()
        {
            // Base values from index 基版本号 onward are passed to 处理 only when the base reports a
            // newer version.
            if(基.版本号 > 基版本号)
            {
                IEnumerable<int> ies = 基.增量迭代器(基版本号);
                foreach (var item in ies)
                {
                    处理(item);
                }
            }
            return 值缓存;
        }
        public void 处理(int k)
        {

        }
    }
    /// <summary>
    /// Base class for computed sets. Subclasses supply 运算生成, and Get caches its result against the
    /// store's record count. 基集合 lets a subclass narrow an earlier set.
    /// </summary>
    public abstract class 运算生成集合
    {
        int 集合号;
        int 基集合号;
        public 运算生成集合 基集合;
        /// <summary>
        /// Last result of 运算生成, returned by Get until the record count grows.
        /// </summary>
        数值集合 缓存;
        比较表达式 终集合;
        /// <summary>
        /// Record count of 数据记录s.Def when 缓存 was last built.
        /// </summary>
        int 版本号;
        public abstract 数值集合 运算生成();
        /// <summary>
        /// Reading Count may trigger a full recompute through Get.
        /// </summary>
        public int Count
        {
            get
            {
                return Get().Count;
            }
        }
        /// <summary>
        /// A missing record yields default(T). For example, an int attribute reads as 0, so absent
        /// values take part in max, min, sums and groups as 0.
        /// </summary>
        static T Get值<T>(int 属性号, int 对象号)
        {
            byte[] v = 数据记录s.Def.Get(对象号, 属性号)?.值;
            if (v == null) return default(T);
            return (T)ByteConvertHelper.ToObject(v, typeof(T));
        }
        /// <summary>
        /// 返回当前集合中指定属性的最大值
        /// </summary>
        public T GetMax<T>(string 属性)
        {
            // An empty set returns default(T) without reading any attribute.
            List<int> list = Get().ToList();
            if (list.Count == 0)
                return default(T);
            List<inttobytes<T>> inttobyteslist = inttobytes<T>.Tointtobytes(list, 属性);
            // Uses the default comparer for T, so T must be comparable. Objects missing the
            // attribute count as default(T): if the values are {-3, -1} plus one missing, the
            // result is 0.
            return inttobyteslist.Max(a => a.b);
        }
        /// <summary>
        /// 返回当前集合中指定属性的和
        /// </summary>
        public static float Sum<T>(数值集合 数值List, string 属性) where T : IConvertible
        {
            // Sums over the set passed in, not over this instance's own set. Each value is widened
            // to float through IConvertible.
            if (数值List.Count == 0)
                return 0;
            int 属性号 = Bytes编号表.取编号(属性);
            float sum = 0;
            数值List.遍历处理(item =>
            {
                // A null provider means culture-default conversion; missing records add 0.
                float max = Get值<T>(属性号, item).ToSingle(null);
                sum += max;
                return true;
            });
            return sum;
        }
        /// <summary>
        /// Supports only int, float, double and decimal. Any other T returns default(T), so
        /// Add&lt;long&gt;(2,3) gives 0 while Add&lt;int&gt;(2,3) gives 5.
        /// </summary>
        public static T Add<T>(T num1, T num2) where T : struct, IComparable
        {
            if (typeof(T) == typeof(int))
            {
                int n1 = (int)Convert.ChangeType(num1, typeof(int));
                int n2 = (int)Convert.ChangeType(num2, typeof(int));
                int sum = n1 + n2;
                return (T)Convert.ChangeType(sum, typeof(T));
            }
            else if (typeof(T) == typeof(float))
            {
                float n1 = (float)Convert.ChangeType(num1, typeof(float));
                float n2 = (float)Convert.ChangeType(num2, typeof(float));
                float sum = n1 + n2;
                return (T)Convert.ChangeType(sum, typeof(T));
            }
            else if (typeof(T) == typeof(double))
            {
                double n1 = (double)Convert.ChangeType(num1, typeof(double));
                double n2 = (double)Convert.ChangeType(num2, typeof(double));
                double sum = n1 + n2;
                return (T)Convert.ChangeType(sum, typeof(T));
            }
            else if (typeof(T) == typeof(decimal))
            {
                decimal n1 = (decimal)Convert.ChangeType(num1, typeof(decimal));
                decimal n2 = (decimal)Convert.ChangeType(num2, typeof(decimal));
                decimal sum = n1 + n2;
                return (T)Convert.ChangeType(sum, typeof(T));
            }
            return default(T);
        }
        public List<分组<T>> GroupBy<T>(string 属性)
        {
            List<int> list = Get().ToList();
            // An empty set returns null rather than an empty list, so callers must check for null.
            if (list.Count == 0)
                return null;
            List<inttobytes<T>> inttobyteslist = inttobytes<T>.Tointtobytes(list, 属性);
            // Groups by equality of the decoded value, with groups in order of first appearance.
            // Objects without the attribute fall into the default(T) group.
            var a = inttobyteslist.GroupBy(b => b.b);
            List<分组<T>> grouplist = new List<分组<T>>();
            foreach (var g in a)
            {
                数值集合 数值List = new 数值集合();
                foreach (var item in g)
                {
                    数值List.Add(item.i);
                }
                // The group key is stored in the field nmae.
                grouplist.Add(new 分组<T>() { nmae = g.Key, 集合 = 数值List });
            }
            return grouplist;
        }
        /// <summary>
        /// 返回当前集合中指定属性的最小值
        /// </summary>
        public T GetMin<T>(string 属性)
        {
            List<int> list = Get().ToList();
            // An empty set returns default(T), just as GetMax<T> does.
            if (list.Count == 0)
                return default(T);
            List<inttobytes<T>> inttobyteslist = inttobytes<T>.Tointtobytes(list, 属性);
            // Missing values count as default(T) here as well; for values {2, 5} plus one missing,
            // the minimum is 0.
            return inttobyteslist.Min(a => a.b);
        }
        /// <summary>
        /// 返回当前集合中指定属性取最大值的对象号
        /// </summary>
        int? GetMax(string 属性, Type 字段type)
        {
            List<int> list = Get().ToList();
            // Returns null for an empty set, so callers can tell "no members" apart from a real
            // object number.
            if (list.Count == 0)
                return null;

            // 有序集合.Tointtobytes pairs each object number with its decoded value for the given
            // field type.
            List<有序集合.inttobytes> inttobyteslist = 有序集合.Tointtobytes(list, 属性, 字段type);
            有序集合.inttobytes m = inttobyteslist[0];
            var comparer = Comparer<object>.Default;
            // Scans from the last element down to index 1 and replaces only on a strictly greater
            // value. With values [1,5,5], index 2 wins: at index 1, 5 is not greater than 5. The
            // values must be mutually comparable, or Comparer<object> throws.
            for (int i = inttobyteslist.Count - 1; i >= 1; i--)
                if (comparer.Compare(inttobyteslist[i].b, m.b) > 0)
                    m = inttobyteslist[i];
            return m.i;
        }
        /// <summary>
        /// A null time attribute returns this set unchanged. Otherwise it chains two filters that
        /// keep times in the half-open range [Min, Max), so a value equal to Max is excluded.
        /// </summary>
        public 运算生成集合 附加StringTo时间段表达式(DateTime Now, string 时间段名称, string 时间属性名称, int 第几)
        {
            if (时间属性名称 == null)
            {
                return this;
            }
            时间段 时间段 = 数据库.时间段.FromString(Now, 时间段名称, 第几);
            int 属性号 = Bytes编号表.取编号(时间属性名称);
            运算生成集合 运算生成集合 = this.取交集(属性号, 时间段.Min, 值比较符号.大于或等于);
            // The second filter takes the first as its base, so it tests only the members that
            // already passed the lower bound.
            return 运算生成集合.取交集(时间属性名称, 时间段.Max, 值比较符号.小于);
        }
        public 运算生成集合 取交集(string 属性名,object 属性值,值比较符号 比较符号)
        {
            int 属性号 = Bytes编号表.取编号(属性名);
            return 取交集(属性号, 属性值, 比较符号);
        }
        /// <summary>
        /// Builds the filter lazily; nothing is evaluated until Get or Count is called on the
        /// result.
        /// </summary>
        private 运算生成集合 取交集(int 属性号, object 属性值, 值比较符号 比较符号)
        {
            筛选 筛选 = new 筛选(属性号, 属性值, 比较符号);
            筛选.基集合 = this;
            return 筛选;
        }
        public enum 值比较符号
        {
            等于 = 0,
            不等于 = 1,
            大于 = 2,
            小于 = 3,
            大于或等于 = 4,
            小于或等于 = 5,
            包含 = 6,
            Start包含 = 7,
            End包含 = 8,
        }
        public enum 表达式关系
        {
            无 = 0,
            并 = 1,
            交 = 2,
            补 = 3,
            左括号 = 4,
            右括号 = 5,
        }
        private enum 表达式终结类型
        {
            终结符 = 0,
            非终结符 = 1,
        }
        /// <summary>
        /// Pairs an object number i with its decoded attribute value b for sorting, min, max and
        /// grouping.
        /// </summary>
        public class inttobytes<T>
        {
            public int i;
            public T b;
            public static List<inttobytes<T>> Tointtobytes(List<int> list, string 属性名)
            {
                int 属性号 = Bytes编号表.取编号(属性名);
                var k = list.Select(对象号 => new inttobytes<T> { i = 对象号, b = 运算生成集合.Get值<T>(属性号, 对象号) });
                return k.ToList();
            }
        }
        /// <summary>
        /// 返回当前集合的引用
        /// </summary>
        public 数值集合 Get()
        {
            // Rebuilds when records have been appended since the last build, or when there is no
            // cache yet. For example, with 版本号 10 and Count 12 it recomputes and stores 12. Base
            // sets check their own staleness when 运算生成 calls their Get. The cached instance itself
            // is returned, so changing it changes later results.
            if (版本号 < 数据记录s.Def.Count ||缓存==null)
            {
                缓存 = 运算生成();
                版本号 = 数据记录s.Def.Count;
            }
            return 缓存;
        }
        public List<int> GetToList()
        {
            数值集合 集合 = Get();
            return 集合.ToList();
        }
        /// <summary>
        /// One group from GroupBy: the shared value and the object numbers that hold it.
        /// </summary>
        public class 分组<T>
        {
            public T nmae;
            public 数值集合 集合;
        }
        static List<运算生成集合> List = new List<运算生成集合>();
    }
    public class 比较表达式
    {
        /// <summary>
        /// Holds the same three inputs as 筛选: attribute number, target value and operator.
        /// </summary>
        public int 属性号;
        public object 属性值;
        public 运算生成集合.值比较符号 比较符号;
        数值集合 对象号集合缓存;
        public 数值集合 Get()
        {
            if (对象号集合缓存==null)
            {
            }
            return 对象号集合缓存;
        }
    }
    
}
