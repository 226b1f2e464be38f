/*
 * Reads rows selected by a 运算生成集合. The collection yields row ids, which may be reordered by the
 * property named in 排序信息. Then one property, or whole objects, are built from 数据记录s.Def. Sorting
 * first decodes each row's stored bytes for that property into the given type, then orders the ids
 * by the decoded value. 创建终结 builds a filter-backed instance from a property name or number, a
 * value and a comparison.
 */
using 基础功能;
using 数据库.抽象;
using DraveLor.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace 数据库
{
    public class 有序集合
    {
        public class inttobytes
        {
            public int i;
            public object b;
        }
        public 运算生成集合 集合;
        public 排序信息类型 排序信息;
        private List<int> 排序(List<int> list, string 属性名, Type 排序属性类型, bool 降序排序)
        {
            // OrderBy and OrderByDescending are stable, so rows with equal keys keep their
            // original id order.
            var 排序键s = Tointtobytes(list, 属性名, 排序属性类型);
            IEnumerable<inttobytes> sortedValues;
            if (降序排序)
                sortedValues = 排序键s.OrderByDescending(a => a.b);
            else
                sortedValues = 排序键s.OrderBy(a => a.b);
            return sortedValues.Select(a => a.i).ToList();
        }
        public static List<inttobytes> Tointtobytes(List<int> list, string 属性名, Type 排序属性类型)
        {
            // The property name is turned into a number once through Bytes编号表, and that number is
            // reused for every row.
            int 属性号 = Bytes编号表.取编号(属性名);
            var 排序键s = list.Select(a => new inttobytes
            {
                i = a,
                b = ByteConvertHelper.ToObject(数据记录s.Def.Get(a, 属性号)?.值, 排序属性类型)
            });
            return 排序键s.ToList();
        }
        public object 查询(string 返回值属性名, Type 返回值类型, int 数组编号)
        {
            var 行编号s = 集合.GetToList();
            if (排序信息 != null && 排序信息.属性名称 != null)
                行编号s = 排序(行编号s, 排序信息.属性名称, 排序信息.属性类型,排序信息.降序排序);
            // 数组编号 is a position in the sorted list, and an out-of-range position throws from the
            // array index.
            int 行编号 = 行编号s.ToArray()[数组编号];
            int 属性编号 = Bytes编号表.取编号(返回值属性名);
            var a = 数据记录s.Def.Get(行编号, 属性编号);
            if (a != null)
                return ByteConvertHelper.ToObject(a.值, 返回值类型);
            return null;
        }

        public List<object> ToObjectList(Type type, int 起始 = 0, int 数量 = -1)
        {
            var 行编号s = 集合.GetToList();
            if (行编号s.Count == 0)
                return new List<object>();
            var 属性s = 数据基础功能.GetPropertiesNadkey(type);
            if (排序信息 != null && 排序信息.属性名称 != null)
            {
                // Sorting happens only when the requested type has a property with that name;
                // otherwise the ids keep the collection's order.
                var b = 属性s.Find(a => a.Name == 排序信息.属性名称);
                if (b != null)
                    行编号s = 排序(行编号s, b.Name, b.PropertyType, 排序信息.降序排序);
            }
            // A negative 数量 takes everything from 起始 to the end, through the clamp below.
            if (数量 < 0)
                数量 = 行编号s.Count();
            // Clamps the page end; for example 起始 = 8, 数量 = 5 over 10 ids gives 结束 = 10, 数量 = 2.
            int 结束 = 起始 + 数量;
            if (结束 > 行编号s.Count)
            {
                结束 = 行编号s.Count;
                数量 = Math.Max(结束 - 起始, 0);
            }
            List<object> obj = new List<object>(数量);
            for (int i = 起始; i < 结束; i++)
            {
                int id = 行编号s[i];
                obj.Add(数据记录s.Def.GetObject(id, type,属性s));
            }
            return obj;
        }

        public static 有序集合 创建终结(string 属性号, object 属性值, 运算生成集合.值比较符号 比较符号)
        {
            return 创建终结符(Bytes编号表.取编号(属性号), 属性值, 比较符号);
        }
        public static 有序集合 创建终结符(int 属性号, object 属性值, 运算生成集合.值比较符号 比较符号)
        {
            return new 有序集合 { 集合 = new 筛选(属性号, 属性值, 比较符号) };
        }
    }
    public class 排序信息类型
    {
        public string 属性名称;
        public Type 属性类型;
        public bool 降序排序;
    }
}
