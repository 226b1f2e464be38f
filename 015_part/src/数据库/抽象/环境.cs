/*
 * Models values as a chain of owners. Each 描述所属<T> pairs an owner with a number, and reads go from
 * 值 through 变量 and 对象 to 数组 using that number. Writes go from 变量 through 对象 to log, which appends
 * an entry holding the object number, the property number and an interned value number. 值编号
 * interns values by their serialized bytes in a shared static list, so equal contents share one
 * number and a reference count.
 */
using 数据库;
using 基础功能;
using DraveLor.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;

namespace 数据库.抽象
{
    class 环境 : List<环境.a>
    {
        public class a
        {
            int 名称;
            数据值 值;
        }
        class  数据值
        {
            Func<环境, 环境>  func;
            int 函数名称;
            环境 环境;
            环境 Get()
            {
                return func(this.环境);
            }
        }
        环境 基环境;
    }
    class 描述所属<T>
    {
        public T 所属;
        public int 编号;
    }
    class 值 : 描述所属<变量>
    {
        object Get() { return 所属.GetValue(编号); }
    }
    class 变量 : 描述所属<对象>
    {
        /// <summary>
        /// Row 编号 of the owning 对象 gives that property's history, and 版本号 picks an entry from it.
        /// </summary>
        internal object GetValue(int 版本号) { return 所属.At(编号)[版本号]; }
        void SetValue (object value) { 所属.SetValue(编号, value); }
        void 重命名(string name) { }
    }

    class 对象 : 描述所属<数组>
    {
        public IList<object> At(int 属性号)
        {
            var 属性记录 = 所属.At(编号);
            return 属性记录[属性号];
        }
        public void SetValue(int 属性编号, object value)
        {
            log.SetValue(编号, 属性编号, value);
        }
    }
    abstract class 序列<T>
    {
        public abstract T At(int i);
    }
    class 数组 : 描述所属<集合>
    {
        排序信息类型 排序方式;
        internal List<List<object>> At(int 索引)
        {
            throw new Exception();
        }
    }
    public class 值编号
    {
        int 编号;
        int 引用数量;
        byte[] bytes;
        static List<值编号> list = new List<值编号>();
        /// <summary>
        /// Matching compares byte content, not object identity. For example, the first value gets
        /// 编号 0 and a new distinct value gets 1. A value whose bytes equal the first returns 0 and
        /// raises its 引用数量 to 2. New numbers come from list.Count, so they match list positions.
        /// </summary>
        public static int 引用(object Value)
        {
            byte[] bs = ByteConvertHelper.ToBytes(Value);
            var b = list.Find(a => 基础功能.等于(a.bytes, bs));
            if (b == null)
            {
                b = new 值编号 { bytes = bs, 编号 = list.Count };
                list.Add(b);
            }
            b.引用数量 ++;
            return b.编号;
        }
        static object GetObject(int 编号, Type type)
        {
            // Looks up by the stored 编号 rather than by list index, and returns null for an unknown
            // number instead of throwing.
            var b = list.Find(a => a.编号 == 编号);
            if (b == null)
                return null;
            return ByteConvertHelper.ToObject(b.bytes, type);
        }

        static void 删除(object Value)
        {
        }
    }
    class log
    {
        static List<log> list = new List<log>();
        int 对象编号;
        int 属性编号;
        int 值编号;
        public static void SetValue(int 对象编号, int 属性编号, object value)
        {
            var a = new log { 对象编号 = 对象编号, 属性编号 = 属性编号, 值编号 = 数据库.抽象.值编号.引用(value) };
            list.Add(a);
        }

        class 命名log 
        {
            int 对象编号;
            int 属性编号;
            int 值编号;
        }
    }
    class 集合 : 描述所属<集合>
    {
        int 运算方法;
        public List<int> 获取增量(int 曾经版本号)
        {
            throw new Exception();
        }
        public List<int> 获取减量(int 曾经版本号)
        {
            throw new Exception();
        }
        internal List<int> 排序(int 排序方法)
        {
            if (运算方法 == 0)
            { }
            throw new Exception();
        }
    }
}
