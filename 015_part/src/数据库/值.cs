/*
 * Resolves stored values through owners. A z records an owning object, a version and an optional
 * property name. 值<T>.GetT casts that owner directly, or asks the owning 对象 for the named property
 * and unwraps the result recursively. 变量<T>.取值 searches the shared static logs list.
 */
using SQLite;
using System.Collections.Generic;

namespace 数据库
{
    public class z
    {
        static List<z> zs = new List<z>();
        public object 所属对象;
        public int 对象版本号;
        public 值<string> 属性名称;
        public static z to<T>(object v)
        {
            // Matches on reference equality of 所属对象 and returns null when no entry holds v.
            foreach (var b in zs)
            {
                if (b.所属对象 == v)
                    return b;
            }
            return null;
        }
    }
    public class 值<T> : z
    {
        public T GetT()
        {
            if (属性名称 == null)
                return (T)所属对象;
            return (T)((对象)所属对象).获取属性值(属性名称, 对象版本号).GetT();
        }
    }
    public class 变量<T>
    {
        public class log
        {
            public int 变量号;
            public 值<object> 值;
        }
        public static List<log> logs = new List<log>();

        public int 变量号;
        void 设置值(int 变量号)
        {

        }
        void 重命名(int 变量号)
        {

        }
        T 取值(int 版本)
        {
            // Walking down from index 版本 returns the latest matching entry at or before it, or
            // default(T) when none matches.
            for (int i = 版本; i >= 0; i--)
            {
                var ll = logs[i];
                if (ll.变量号 == 变量号)
                {
                    return (T)ll.值.GetT();
                }
            }
            return default(T);
        }
    }
    class 对象
    {
        List<属性值> 属性s = new List<属性值>();
        class 属性值
        {
            public 值<string> 属性名称;
            public 值<object> 值;
        }

        public 值<object> 获取属性值(值<string> 属性名称, int 对象版本号)
        {
            return 属性s.Find(a => a.属性名称 == 属性名称)?.值;
        }
    }
}
