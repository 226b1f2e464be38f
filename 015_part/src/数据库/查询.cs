/*
 * Groups the object numbers of a table by the stored bytes of one field.
 */
using System.Collections.Generic;

namespace 数据库
{
    class 查询
    {
        abstract class 分组 : 运算生成集合
        {
            public class 组<K,V>:List<V>
            {
                public K Key;
            }
            string 依据字段;

            /// <summary>
            /// Walks every object number in the table and reads its latest value for the field, or
            /// null when absent. It files the number under the first group whose key matches by
            /// 基础功能.等于, creating a group otherwise. Groups keep first-seen order, and each lookup
            /// is linear in the number of groups.
            /// </summary>
            public static List<组<byte[], int>> Group(string 表名称, string 字段)
            {
                var 表 = new 表集合(表名称);
                int 属性号 = Bytes编号表.取编号(字段);
                var 组s = new List<组<byte[], int>>();
                表.Get().遍历处理( a=> {
                    var b = 数据记录s.Def.Get(a, 属性号)?.值;
                    var p = 组s.Find(bs => 基础功能.等于(bs.Key, b));
                    if(p == null)
                    {
                        p = new 组<byte[], int> { Key=b};
                        组s.Add(p);
                    }
                    p.Add(a);
                    return true;
                });
                return 组s;
            }

        }


        private string 表名称;

    }
}
