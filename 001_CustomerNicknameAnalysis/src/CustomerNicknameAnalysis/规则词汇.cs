/*
 * Loads two embedded word lists once, drops empty lines, and sorts them ordinally so membership
 * checks can binary-search them; null text is never a member.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CustomerNicknameAnalysis
{
    static class 规则词汇
    {
        static readonly string[] 普通词 = 读取("普通词.txt");
        static readonly string[] 短语 = 读取("短语.txt");

        internal static bool 是普通词(string 文本) { return 文本 != null && Array.BinarySearch(普通词, 文本, StringComparer.Ordinal) >= 0; }
        internal static bool 是短语(string 文本) { return 文本 != null && Array.BinarySearch(短语, 文本, StringComparer.Ordinal) >= 0; }

        static string[] 读取(string 文件名)
        {
            var 列表 = new List<string>();
            using (Stream 流 = typeof(规则词汇).Assembly.GetManifestResourceStream("CustomerNicknameAnalysis.Resources." + 文件名))
            {
                if (流 == null) throw new InvalidOperationException("缺少内置识词资料：" + 文件名);
                using (var 读取器 = new StreamReader(流, Encoding.UTF8, true))
                {
                    string 行;
                    while ((行 = 读取器.ReadLine()) != null) if (行.Length > 0) 列表.Add(行);
                }
            }
            // BinarySearch is only correct with the same ordinal comparer the array was sorted
            // with.
            string[] 排序 = 列表.ToArray(); Array.Sort(排序, StringComparer.Ordinal); return 排序;
        }
    }
}
