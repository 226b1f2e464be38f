/*
 * In-memory table model: 表s creates and caches 表 instances by name, and each 表 holds 一条 rows. Each
 * row keeps an append-only list of named int values, where the newest wins and a missing name
 * reads as 0. 属性线 and 属性线0 keep the history of a single int. The first keys it by a 1-based change
 * counter in a dictionary, the second by 0-based list position.
 */
using System;
using System.Collections.Generic;

namespace 数据库
{
    class 理论数据库
    {
        public class 表s
        {
            enum 类型 { 属性名, }

            internal class 记录
            {
                int 属性;
                int 值;
                DateTime 时间;
            }

            List<记录> 修改记录s = new List<记录>();
            Dictionary<string, 表> 字典 = new Dictionary<string, 表>();

            void 重命名(int 字, string NewName)
            {
            }

            /// <summary>
            /// Takes or creates the 收款记录 table and finds rows whose "" attribute is 0. If any
            /// exist, it appends the value 2 to the first one.
            /// </summary>
            void 执行()
            {
                表 收款记录 = 取表("收款记录");
                List<一条> 一s = 收款记录.查询("", 0);
                if (一s.Count == 0) return;
                一条 一 = 一s[0];
                一.存值("", 2);
            }

            void 修改(int 表, int 条, int 字)
            {
            }
            void 修改(int 字, int 值)
            {
            }
            void 添加(string 名称)
            {
            }
            void 删除(string 名称)
            {
            }
            /// <summary>
            /// Repeated calls with one name return the same 表, created on first use.
            /// </summary>
            表 取表(string 名称)
            {
                表 表;
                if (字典.TryGetValue(名称, out 表))
                    return 表;
                表 = new 表();
                字典.Add(名称, 表);
                return 表;
            }
        }
        public class 表
        {
            List<一条> 条s = new List<一条>();
            /// <summary>
            /// Because a missing attribute reads as 0, asking for 值 0 also matches rows that never
            /// set it.
            /// </summary>
            public List<一条> 查询(string 属性名, int 值)
            {
                List<一条> 一s = new List<一条>();
                foreach (var item in 条s)
                {
                    if (item.查询(属性名) == 值)
                        一s.Add(item);
                }
                return 一s;
            }
        }
        public class 一条
        {
            class 属性的值记录
            {
                public string 名;
                public int 值;
            }

            List<属性的值记录> 记录s = new List<属性的值记录>();
            int 取值(string 属性名, int 偏移时间)
            {
                for (int i = 记录s.Count - 1; i >= 0; i--)
                {
                    if (记录s[i].名 == 属性名)
                        return 记录s[i].值;
                }
                return 0;
            }
            /// <summary>
            /// Appends rather than overwrites: after 存值("a",1) and 存值("a",5), 查询("a") returns 5 and
            /// the 1 stays in the history.
            /// </summary>
            public void 存值(string 属性名, int 值)
            {
                记录s.Add(new 属性的值记录 { 名 = 属性名, 值 = 值 });
            }
            public int 查询(string 属性名)
            {
                for (int i = 记录s.Count - 1; i >= 0; i--)
                {
                    if (记录s[i].名 == 属性名)
                        return 记录s[i].值;
                }
                return 0;
            }
        }

        public class 属性线
        {
            int 当前我时间 = 0;
            Dictionary<int, int> 值记录s = new Dictionary<int, int>();
            /// <summary>
            /// The counter is incremented first, so the first change is stored under time 1.
            /// </summary>
            int 更改(int z)
            {
                当前我时间++;
                值记录s.Add(当前我时间, z);
                return 当前我时间;
            }
            int 取未来值(int 绝对我时间)
            {
                throw new Exception();
            }

            /// <summary>
            /// A time that was never recorded makes the dictionary throw KeyNotFoundException.
            /// </summary>
            int 取历史值(int 绝对我时间)
            {
                return 值记录s[绝对我时间];
            }
            /// <summary>
            /// Before any change this looks up key 0, which is absent, so the dictionary throws
            /// KeyNotFoundException.
            /// </summary>
            int 取当前值()
            {
                return 值记录s[当前我时间];
            }
        }

        public class 属性线0
        {
            List<int> 值记录s = new List<int>();
            /// <summary>
            /// Returns the 0-based position of the new value, so the first change is time 0.
            /// </summary>
            int 更改(int z)
            {
                值记录s.Add(z);
                return 值记录s.Count - 1;
            }
            int 取未来值(int 绝对我时间)
            {
                throw new Exception();
            }

            int 取历史值(int 绝对我时间)
            {
                return 值记录s[绝对我时间];
            }
            /// <summary>
            /// On an empty history the index is -1, and the list throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            int 取当前值()
            {
                return 值记录s[值记录s.Count - 1];
            }
        }
    }
}
