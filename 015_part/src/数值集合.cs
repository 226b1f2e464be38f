/*
 * Represents integer sets in two ways: 数值集合 stores values as a sorted list of inclusive intervals,
 * and 数值集合Array stores them as bits in an int array indexed by a shifted value. Every addition to
 * 数值集合 goes through Add(min, max), which merges overlapping or touching ranges. Union,
 * intersection and the enumerable constructor all rely on it to keep the list ordered. 字典 adds a
 * locked get-or-create call to Dictionary, and 数据包 holds named values that a delegate can combine,
 * as 整数加法 does for two ints. The remaining classes declare fields and enums with little or no
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

public static class EnumerableExtensions
{
    public static int IndexOf<T>(this IEnumerable<T> obj, T value)
    {
        // Gives the index of the first matching element, or -1 when there is none. This line
        // throws NullReferenceException when an element is null.
        return obj.Select((a, i) => a.Equals(value) ? i : -1).Where(i => i >= 0).DefaultIfEmpty(-1).First();
    }
    public static int IndexOf<T>(this IEnumerable<T> obj, T value, IEqualityComparer<T> comparer)
    {
        // Same scan as the overload above, but equality goes through the supplied comparer, so
        // null elements are passed to comparer.Equals instead of having Equals called on them.
        return obj.Select((a, i) => comparer.Equals(a, value) ? i : -1).Where(i => i >= 0).DefaultIfEmpty(-1).First();
    }
}
public class 数值集合
{
    /// <summary>
    /// An inclusive range Min..Max; the one-argument constructor makes a range holding a single
    /// value.
    /// </summary>
    public class 整数区间
    {
        public int Min;
        public int Max;
        public bool 等于(int min, int max) => Min == min && Max == max;
        public 整数区间() { }
        public 整数区间(int v)
        {
            Min = Max = v;
        }
    }
    /// <summary>
    /// Add, Remove and the constructors keep these intervals in ascending order with a gap of at
    /// least one value between neighbours, so each value lies in at most one interval; the search
    /// loops in Add, Remove and 取交集 depend on this order.
    /// </summary>
    public List<整数区间> list;
    public int Count 
    {
        get 
        {
            // Each interval holds Max - Min + 1 values, and starting from the interval count
            // supplies the +1 for each. For [1,3] and [5,5] this gives 2 + 2 + 0 = 4.
            int count = list.Count;
            foreach (var item in list)
            {
                count += item.Max - item.Min;
            }
            return count;  
        }
    }
    /// <summary>
    /// Visits values in ascending order; a false return from 处理 ends the whole walk, not just the
    /// current interval.
    /// </summary>
    public void 遍历处理(Func<int,bool> 处理)
    {
        foreach (var item in list)
        {
            for (int i = item.Min; i <= item.Max; i++)
            {
                if (!处理(i)) return;
            }
        }
    }
    public List<int> ToList()
    {
        // Count presizes the list so it doesn't regrow while every value is expanded.
        var ls = new List<int>(Count);
        foreach (var item in list)
        {
            for (int i = item.Min; i <= item.Max; i++)
            ls.Add(i);
        }
        return ls;
    }
    /// <summary>
    /// Values may arrive unordered or repeated; each goes through Add, which merges it into the
    /// interval list.
    /// </summary>
    public 数值集合(IEnumerable<int> ls)
    {
        list = new List<整数区间>(1);
        foreach (var item in ls)
        {
            Add(item);
        }
    }
    public 数值集合()
    {
        list = new List<整数区间>(1);
    }
    public 数值集合(int min, int max)
    {
        // Stores the range as given, without checking that min <= max.
        list = new List<整数区间>(1) { new 整数区间 { Min = min, Max = max } };
    }
    public void Add(int v)
    {
        Add(v, v);
    }

    private bool Contains(int v)
    {
        foreach (var item in list)
        {
            if (v >= item.Min && v <= item.Max) return true;
        }
        return false;
    }
    /// <summary>
    /// Scanning from the end, the first interval with Min &lt;= the value is the only one that can
    /// contain it. An endpoint value shrinks that interval, and a single-value interval is removed.
    /// An inner value splits it: removing 3 from [1,5] inserts [1,2] before the old entry, which
    /// becomes [4,5]. A value above that interval's Max, or below every Min, changes nothing.
    /// </summary>
    public void Remove(int min)
    {
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var item = list[i];
            if (min >= item.Min)
            {
                if (min == item.Min && min == item.Max)
                    list.RemoveAt(i);
                else if (min == item.Min)
                    item.Min++;
                else if (min == item.Max)
                    item.Max--;
                else if (min < item.Max)
                {
                    list.Insert(i, new 整数区间
                    {
                        Min = item.Min,
                        Max = min - 1
                    });
                    item.Min = min + 1;
                }
                return;
            }
        }
    }
    /// <summary>
    /// Returns the list position of the interval containing v, or -1.
    /// </summary>
    private int GetContains(int v)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var item = list[i];
            if (v >= item.Min && v <= item.Max) return i;
        }
        return -1;
    }
    /// <summary>
    /// Neither set is changed; the overlaps go into a new set through Add, so the result stays
    /// merged.
    /// </summary>
    public 数值集合 取交集(数值集合 集合)
    {
        var R = new 数值集合();
        foreach (var item in 集合.list)
        {
            var i = 0;
            整数区间 tmp = null;
            // Finds the first interval of this set that ends at or after item.Min; every earlier
            // one lies wholly before item.
            for (; i < list.Count; i++)
            {
                if (item.Min <= list[i].Max)
                {
                    tmp = list[i];
                    break;
                }
            }
            if (tmp == null || item.Max < tmp.Min) continue;
            // Adds the overlap with tmp, which starts at the larger Min. If item ends inside tmp,
            // no later interval can overlap it.
            if (item.Min <= tmp.Min)
            {
                if (item.Max <= tmp.Max)
                {
                    R.Add(tmp.Min, item.Max);
                    continue;
                }
                else
                {
                    R.Add(tmp.Min, tmp.Max);
                }
            }
            else
            {
                if (item.Max <= tmp.Max)
                {
                    R.Add(item.Min, item.Max);
                    continue;
                }
                else
                {
                    R.Add(item.Min, tmp.Max);
                }
            }
            // Here item extends past tmp. Intervals it covers are added whole, and the first one
            // it ends inside is clipped. E.g. this set [1,3],[6,9] with item [2,7] gives [2,3] and
            // then [6,7].
            i++;
            for (; i < list.Count; i++)
            {
                tmp = list[i];
                if (item.Max >= tmp.Max)
                    R.Add(tmp.Min, tmp.Max);
                else {
                    if (item.Max >= tmp.Min)
                        R.Add(tmp.Min, item.Max);
                    break;
                }
            }
        }
        return R;
    }
    public 数值集合(数值集合 集合)
    {
        // Copies each interval, so later changes to either set leave the other intact.
        list = 集合.list.Select(item => new 整数区间 { Min = item.Min, Max = item.Max }).ToList();
    }
    public 数值集合 取并集(数值集合 集合)
    {
        // Starts from a copy, so the union leaves this set unchanged.
        var R = new 数值集合(this);
        R.Add(集合);
        return R;
    }
    public void Add(数值集合 集合)
    {
        foreach (var item in 集合.list)
        {
            Add(item.Min, item.Max);
        }
    }
    public void Add(int min, int max)
    {
        var i = 0;
        整数区间 tmp = null;
        while (i < list.Count)
        {
            // The first interval with Max + 1 >= min is where the new range belongs: the range
            // overlaps it, touches it, or lies wholly before it.
            if (min <= list[i].Max + 1)
            {
                tmp = list[i];
                break;
            }
            i++;
        }
        // Either no interval reaches min, or the new range ends before the found interval starts.
        // Touching on the right is not "before" here; the branch below handles max ==
        // tmp.Min - 1 separately.
        if (tmp == null || (long)max + 1 < tmp.Min)
        {
            // Inserting at i keeps ascending order, because every earlier interval ends more than
            // one below min.
            list.Insert(i, new 整数区间 { Min = min, Max = max });
        }
        else
        {
            if (min < tmp.Min)
            {
                // The range touches tmp on the left and ends before tmp.Max, so nothing to the
                // right is affected.
                if (max == tmp.Min - 1)
                {
                    tmp.Min = min;
                    return;
                }
                else
                    tmp.Min = min;
            }
            // After any left extension, a range ending within tmp is fully absorbed.
            if (max <= tmp.Max) return;
            tmp.Max = max;
            i++;
            // Intervals ending below max are swallowed and removed. The first one reaching max is
            // merged if it overlaps or touches, and then the scan stops. E.g. [1,2],[5,6],[9,12]
            // with Add(3,9) extends [1,2] to [1,9], removes [5,6] and absorbs [9,12], leaving
            // [1,12].
            while (i < list.Count)
            {
                var item = list[i];
                if (max <= item.Max)
                {
                    if (max >= item.Min - 1)
                    {
                        tmp.Max = item.Max;
                        list.RemoveAt(i);
                    }
                    return;
                }
                list.RemoveAt(i);
            }
        }
    }
}
/// <summary>
/// 模拟字典
/// </summary>
/// <typeparam name="k">键类型</typeparam>
/// <typeparam name="v">值类型</typeparam>
public class 字典<k, v> : Dictionary<k, v>
{
    public 字典() : base() { }
    public 字典(int c) : base(c) { }
    /// <summary>
    /// 读写字典
    /// </summary>
    /// <param name="key"></param>
    /// <param name="d"></param>
    /// <returns></returns>
    public v 创建(k key, 创建函数 d)
    {
        v v;
        lock (this)
        {
            // The lookup, the call to d and the insert all run while holding the lock on this
            // dictionary, so concurrent 创建 calls for one key don't both store a value. A null from
            // d is returned but not stored, so the next call for that key runs d again.
            if (!TryGetValue(key, out v))
            {
                v = d();
                if (v != null) Add(key, v);
            }
        }
        return v;
    }
    /// <summary>
    /// 创建委托
    /// </summary>
    /// <returns></returns>
    public delegate v 创建函数();
}
/// <summary>
/// 按int【加一】的形式获取元素的array
/// </summary>
public class 数值集合Array
{
    private int[] m_array;
    /// <summary>
    /// Number of bits in use; after Length shrinks without reallocating, the array can hold more
    /// than this.
    /// </summary>
    private ulong m_length;

    /// <summary>
    /// Ceiling division: 33 bits at 32 per int gives 32 / 32 + 1 = 2 ints, 32 bits gives 1, and 0
    /// gives 0.
    /// </summary>
    private static int GetArrayLength(ulong n, ulong div)
    {
        if (n == 0)
        {
            return 0;
        }
        return (int)((n - 1) / div + 1);
    }
    private static int GetArrayLength(int n, int div)
    {
        if (n <= 0)
        {
            return 0;
        }
        return (n - 1) / div + 1;
    }

    public 数值集合Array(ulong length)
    {
        m_array = new int[GetArrayLength(length, 32)];
        m_length = length;
    }

    /// <summary>
    /// Shifts the index so int.MinValue lands on bit 0 and -1 on bit 2147483647. Length grows to
    /// include that bit before the bit is set.
    /// </summary>
    public void Add(int index)
    {
        ulong current;
        unchecked
        {
            current = (ulong)index - 0xFFFFFFFF80000000uL;
        }
        if (current >= m_length)
        {
            Length = current + 1;
        }
        Set(current, value: true);
    }

    public bool Get(int index)
    {
        ulong current;
        unchecked
        {
            // Uses the same shift as Add. A bit at or past the current length has never been
            // set, so it reads as absent.
            current = (ulong)index - 0xFFFFFFFF80000000uL;
        }
        if (current >= m_length) return false;
        // Tests bit current % 32 of int current / 32.
        return (m_array[current / 32] & (1 << (int)(current % 32))) != 0;
    }

    /// <summary>
    /// True sets the bit and false clears it; the int at index / 32 must already exist in m_array.
    /// </summary>
    private void Set(ulong index, bool value)
    {
        if (value)
        {
            m_array[index / 32] |= 1 << (int)(index % 32);
        }
        else
        {
            m_array[index / 32] &= ~(1 << (int)(index % 32));
        }
    }

    public ulong Length
    {
        get
        {
            return m_length;
        }
        set
        {
            int arrayLength = GetArrayLength(value, 32);
            // Reallocates when the bits no longer fit, or when shrinking would leave more than 256
            // spare ints. Otherwise the old array is kept and may still hold bits past the new
            // length.
            if (arrayLength > m_array.Length || arrayLength + 256 < m_array.Length)
            {
                int[] array = new int[arrayLength];
                // Copies only the ints that both arrays share.
                Array.Copy(m_array, array, (arrayLength > m_array.Length) ? m_array.Length : arrayLength);
                m_array = array;
            }
            // Growing can expose bits set before an earlier shrink, so they are cleared: the last
            // partly used int keeps only its low m_length % 32 bits, and the ints after it are
            // zeroed. For m_length 40 this keeps bits 0 to 7 of int 1 and clears from int 2
            // onward.
            if (value > m_length)
            {
                int num = GetArrayLength(m_length, 32) - 1;
                int num2 = (int)(m_length % 32);
                if (num2 > 0)
                {
                    m_array[num] &= (1 << num2) - 1;
                }
                Array.Clear(m_array, num + 1, arrayLength - num - 1);
            }
            m_length = value;
        }
    }
}


/// <summary>
/// 表示属性是否显示
/// </summary>
public class 可视Attribute : Attribute
{
    /// <summary>
    /// 是否显示
    /// </summary>
    public bool Browsable { get; set; }
    /// <summary>
    /// 是否显示
    /// </summary>
    /// <param name="browsable">是否显示</param>
    public 可视Attribute(bool browsable) => Browsable = browsable;
}
/// <summary>
/// 数据包是一种数据容器形式
/// 装载不同类型的数据
/// 不同的数据可以进行加工
/// </summary>
public class 数据包 : List<数据包.数据表达式>
{
    #region directory
    /// <summary>
    /// 计算方法
    /// </summary>
    /// <param name="包">包参数</param>
    /// <returns>数据</returns>
    public delegate object 计算方法(数据包 包);
    /// <summary>
    /// A named slot that either holds a stored object or, when f is set, computes its value by
    /// passing the 数据包 stored in 包 to f.
    /// </summary>
    public class 数据表达式
    {
        public string name;
        public 计算方法 f;
        List<object> 包;
        public 数据表达式(string name, object o)
        {
            this.name = name;
            this.包 = new List<object> { o };
        }
        public 数据表达式(string name, 计算方法 计算方法)
        {
            this.name = name;
            f = 计算方法;
        }
        public 数据表达式(计算方法 计算方法, 数据包 数据包)
        {
            f = 计算方法;
            包 = new List<object> { 数据包 };
        }
        /// <summary>
        /// Without f, returns the stored object at i. With f, the object at i must be a 数据包, and
        /// f's result is recomputed on each call and never stored.
        /// </summary>
        public object Get(int i)
        {
            if (f == null)
                return 包[i];
            else
            {
                var p = (数据包)包[i];
                return f(p);
            }
        }
        /// <summary>
        /// 包 is created with a single element, so i must be 0.
        /// </summary>
        public void Set(int i, object o)
        {
            包[i] = o;
        }
    }
    /// <summary>
    /// A new name gets a new slot holding b, and i is ignored; for an existing name, the slot is
    /// overwritten at i.
    /// </summary>
    void Set(string name, object b, int i = 0)
    {
        var exp = Find(item => item.name == name);
        if (exp == null)
        {
            exp = new 数据表达式(name, b);
            Add(exp);
        }
        else
            exp.Set(i, b);
    }
    object Get(string name, int i = 0)
    {
        // Find returns null for an unknown name, so the name must have been set first.
        var exp = Find(item => item.name == name);
        return exp.Get(i);
    }
    #endregion
    #region func
    /// <summary>
    /// E.g. 整数加法(2, 3) stores 加数 = 2 and 被加数 = 3 in a fresh 数据包 and wraps it with 加法. Get(0) then
    /// runs 加法 on it, returning a boxed 5 that is unboxed to int.
    /// </summary>
    public static int 整数加法(int a, int b)
    {
        var pkg = new 数据包();
        pkg.Set("加数", a);
        pkg.Set("被加数", b);
        var exp = new 数据表达式(加法, pkg);
        return (int)exp.Get(0);
    }
    static object 加法(数据包 数据包)
    {
        var a = 数据包.Get("加数");
        var b = 数据包.Get("被加数");
        // dynamic resolves + from the runtime types of the boxed values, so two ints are added as
        // ints.
        return (dynamic)a + (dynamic)b;
    }
    #endregion
}


class 包
{
    #region callBack
    class 表达式
    {
        delegate int 计算(包 包);
        int 方法;
        包 包;
        /// <summary>
        /// Returns null.
        /// </summary>
        包 Get()
        {
            包 result = null;
            return result;
        }
    }
    public 包() { }
    #endregion
    #region func
    #endregion
    #region value
    包 Base;
    Dictionary<int, int> KeyValues;
    bool 有副作用;
    #endregion
    #region function
    /// <summary>
    /// Get and Set both throw Exception on every call.
    /// </summary>
    int Get(int key)
    {
        throw new Exception();
    }
    int Set(int key, int Value)
    {
        throw new Exception();
    }
    #endregion
}

/// <summary>
/// Declares nested types, an enum and fields, but no methods.
/// </summary>
class 类型
{
    #region main
    class 属性
    {
        string 名称;
        类型 类型;
    }
    class 对象
    {
        类型 类型;
        Dictionary<string, 值> keyValues;
        class 值
        {
            int 方法;
            对象 参数;
        }
    }
    #endregion
    enum 操作类型 : int
    {
        创建类型,
        添加属性,
        创建对象,
        设置对象属性值
    }
    int 内置类型;
    类型 基类型;
}



static class 不使用类
{
    #region main
    enum 类型 : int
    {
        不能缓存,
        内存缓存,
        硬盘缓存,
        云缓存
    }
    class 值缓存
    {
        public int 方法;
        public int 包;
        public object 缓存;
    }
    static List<值缓存> 值缓存s;
    #endregion
    #region func
    /// <summary>
    /// Linear cache lookup keyed by the (方法, 包) pair. On a miss the result of 执行方法, null included,
    /// is appended, so later calls with the same pair return it without running 执行方法 again.
    /// </summary>
    static object Get(int 方法, int 包)
    {
        foreach (var item in 值缓存s)
        {
            if (item.方法 == 方法 && item.包 == 包) return item.缓存;
        }
        var temp = 执行方法(方法, 包);
        值缓存s.Add(new 值缓存
        {
            包 = 包,
            方法 = 方法,
            缓存 = temp
        });
        return temp;
    }
    static object 执行方法(int 方法, int 包)
    {
        // FileMode.Open throws if the file doesn't exist, and relative names resolve against the
        // process's current directory. After opening both files the method returns null.
        var 数据库 = new System.IO.FileStream("变量库.db", System.IO.FileMode.Open);
        var 缓存 = new System.IO.FileStream("缓存库.db", System.IO.FileMode.Open);
        return null;
    }
    #endregion
}

class 值
{
    int 类型;
    int 编号;
}
class 字段
{
    int 类型;
    int name;
}
class 类
{
    int 构造方法;
}

class list
{
    int 类型;
    int name;
}
