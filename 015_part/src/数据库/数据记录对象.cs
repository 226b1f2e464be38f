/*
 * Keeps an ordered log of name-value records: 记录值 appends and 取值 scans from the newest end, so the
 * latest binding of a name wins. 对象转编号 numbers distinct 数据记录对象 instances in sequence through 编号表.
 * 测试 only holds a sample script in a string.
 */
using System.Collections.Generic;
using 数据库;

namespace 数据库
{
    class 数据记录对象
    {
        class 记录
        {
            public int 名;
            public 数据记录对象 值;
        }
        class 查询表
        {
            int 默认;
            Dictionary<int, int> 表;
            int 查询(int a)
            {
                return 默认;
            }
        }
        class 数据对象
        {
            int 编号;
            int 所在文件名;
            int 文件偏移指针;
            int 长度;
        }

        Dictionary<数据记录对象, int> 编号表 = new Dictionary<数据记录对象, int>();

        List<记录> 记录s = new List<记录>();
        int max编号 = 0;
        List<记录> 命名表 = new List<记录>();

        static void 测试()
        {
            string test = @"

a=0.01
时间1=
a=100.00
收款记录=null
收款记录.类型='微信收款'
收款记录.类型='支付宝收款'
收款记录.金额=a
设置.播报语音=true
收款记录=null
收款记录.类型=收款记录[-1].类型
收款记录.金额=a[时间1]

收款记录=收款记录[-1]

";
        }

        void 执行(string 代码)
        {
        }

        bool 是否是终结符(int 值)
        {
            // Non-negative values count as terminal, so 0 is terminal and -1 is not.
            return 值 >= 0;
        }

        void 记录值(int 名, 数据记录对象 值)
        {
            记录s.Add(new 记录 { 名 = 名, 值 = 值 });
        }
        /// <summary>
        /// This unnamed overload leaves 名 at 0, so 取值(0) can return these records.
        /// </summary>
        void 记录值(数据记录对象 值)
        {
            记录s.Add(new 记录 { 值 = 值 });
        }
        数据记录对象 取值(int 名)
        {
            for (int i = 记录s.Count - 1; i >= 0; i--)
            {
                if (记录s[i].名 == 名)
                    return 记录s[i].值;
            }
            return null;
        }
        /// <summary>
        /// With no Equals override the lookup compares references. The first new object gets 1
        /// because max编号 is incremented before use.
        /// </summary>
        int 对象转编号(数据记录对象 vs)
        {
            int 编号;
            if (编号表.TryGetValue(vs, out 编号))
                return 编号;
            max编号++;
            编号表.Add(vs, max编号);
            return max编号;
        }

        void 重命名(int 名, int 值)
        {
        }
    }
}
