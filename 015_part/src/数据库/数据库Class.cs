/*
 * Nested types model objects with named byte-array properties, expressions with parameter lists,
 * and data blocks with an offset and a size. 存入 reflects over the public fields of whatever object
 * it is given and writes one console line per field, showing property a of a new 数据库Class. The a
 * getter uses reflection and a stack trace to gather the namespace, class and method names of
 * itself and of its caller into a string, then returns 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace 数据库
{
    public class 数据库Class
    {
        class 对象类型
        {
            string 类型;
        }
        class 表达式
        {
            public string 方法名;
            public 参数class[] 参数表;
        }
        class 参数class
        {
            public string 名称;
            public 表达式 参数;
        }

        class 数据块Class
        {
            public string 名称;
            public int 偏移;
            public int 大小;
        }

        class 数据集Class
        {
        }

        class 对象
        {
            class 属性
            {
                public string 名称;
                public byte[] 值;
            }

            List<属性> 属性s;
            public List<数据库Class.对象> 子对象s;

            class 操作记录
            {
                操作类型 操作类型;
                string name;
                byte[] value;
            }
            enum 操作类型
            {
                set, del, get
            }

            /// <summary>
            /// Linear scan that returns the first property whose name matches exactly by string ==,
            /// or null when none matches. Later duplicates are never reached.
            /// </summary>
            public byte[] 查询(string 名称)
            {
                for (int i = 0; i < 属性s.Count; i++)
                {
                    if (属性s[i].名称 == 名称)
                        return 属性s[i].值;
                }
                return null;
            }
        }

        /// <summary>
        /// 将数据修改为
        /// </summary>
        private void 修改为(string 名称, string 数据)
        {
        }

        public static void 存入(object 数据)
        {
            Type type = 数据.GetType();
            FieldInfo[] myFieldInfo;
            // Type.GetFields() with no binding flags returns only public fields, so private fields
            // add no lines.
            myFieldInfo = type.GetFields();
            数据库Class test = new 数据库Class();
            // Each line prints test.a, which always evaluates to 0, so the output is one "Field:0"
            // line per public field.
            foreach (FieldInfo i in myFieldInfo)
                Console.WriteLine("     Field:{0}", test.a);
            Console.WriteLine();
        }
        public static void get(string 名称, int 下标,byte[] 数据)
        {

        }
        public static void set(string 路径, int 下标, byte[] 数据)
        {

        }
        public static void 删除(string 名称)
        {

        }
        private void 打包(string 名称)
        {
        }
        public int a {
            get {
                string str = "";
                // Inside a property getter, GetCurrentMethod returns the accessor itself, get_a.
                System.Reflection.MethodBase method = System.Reflection.MethodBase.GetCurrentMethod();
                str = str + "命名对象名:" + method.DeclaringType.Namespace + "\n";
                //类的全名称
                str = str + "类名:" + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "\n";
                //该方法的名称
                str = str + "方法名:" + System.Reflection.MethodBase.GetCurrentMethod().Name + "\n";

                str += "\n";
                //取得调用了该方法的所有对象

                System.Diagnostics.StackTrace m_sw = new System.Diagnostics.StackTrace(true);
                // Frame 0 is this getter, so frame 1 is the method that read a, such as 存入.
                System.Reflection.MethodBase callMethod = m_sw.GetFrame(1).GetMethod();
                //命名对象
                str += callMethod.DeclaringType.Namespace + "\n";

                //类 的名称
                str += callMethod.DeclaringType.Name + "\n";
                //类的全名称
                str += callMethod.DeclaringType.FullName + "\n";
                //该方法的名称
                str += callMethod.Name + "\n";
                return 0;
            }
            }
    }
}
