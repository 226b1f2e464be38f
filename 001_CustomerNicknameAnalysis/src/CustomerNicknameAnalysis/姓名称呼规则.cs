/*
 * Finds personal names and forms of address in a customer nickname, masks the given-name
 * characters for display, and picks a short spoken form. 尝试处理 splits the text on separator
 * characters and passes each segment to 分析片段, which tries a fixed order of patterns and records
 * each hit as a 人员片段 or keeps leftover business-like text as a short subject. Back in 尝试处理, every
 * recorded segment that has a surname is masked after the surname. A spoken form is set only when
 * exactly one person was found.
 */
using System;
using System.Collections.Generic;

namespace CustomerNicknameAnalysis
{
    static class 姓名称呼规则
    {
        static readonly string[] 亲属尾词 = { "外婆", "外公", "奶奶", "爷爷", "姥姥", "姥爷", "妈妈", "爸爸" };
        static readonly string[] 原有称谓 = { "老师", "师傅", "经理", "队长", "老板", "先生", "女士", "哥", "姐", "仔", "工" };
        static readonly string[] 业务边界 = { "装饰", "装修", "装潢", "设计", "维修", "安装", "保洁", "美缝", "油漆", "家具", "家电", "建材", "门窗", "空调", "吊顶", "隔墙", "工程", "施工", "石材", "汽修", "汽车", "配件", "机械", "五金", "电器", "批发", "零售", "经营部", "有限公司", "公司", "门店", "商行", "回收", "拆除", "网络", "科技", "农业", "食品", "广告", "物流", "服装", "教育", "顾问", "诚信", "专业", "综合维修" };

        internal static bool 尝试处理(string 主体, out string 播报, out string 显示, out bool 姓名过滤)
        {
            姓名过滤 = false; 播报 = string.Empty; 显示 = 主体 ?? string.Empty;
            if (string.IsNullOrWhiteSpace(主体)) return false;
            if (规则词汇.是普通词(主体)) return false;
            // Text that already contains '*' counts as handled and always returns true; 姓名过滤 is
            // set only when 尝试掩码称呼 accepts the masked shape.
            if (主体.IndexOf('*') >= 0) { if (尝试掩码称呼(主体, out 播报)) { 姓名过滤 = true; return true; } return true; }
            List<人员片段> 人员 = new List<人员片段>(); List<string> 短主体 = new List<string>();
            int 起点 = 0;
            // The loop runs to i == Length so the last segment is flushed; "张三,李四" gives segments
            // (0,2) and (3,2).
            for (int i = 0; i <= 主体.Length; i++)
            {
                if (i != 主体.Length && !是片段分隔(主体[i])) continue;
                if (i > 起点) 分析片段(主体, 起点, i - 起点, 人员, 短主体);
                起点 = i + 1;
            }
            if (人员.Count == 0) return false;
            char[] 改写 = 主体.ToCharArray();
            // Only segments with a surname are masked, from the end of the surname to the end of
            // the segment; a three-character segment with a one-character surname keeps its first
            // character and gets two '*'.
            foreach (人员片段 片段 in 人员) if (片段.姓氏 != null) { 姓名过滤 = true; for (int i = 片段.起点 + 片段.姓氏.Length; i < 片段.起点 + 片段.长度; i++) 改写[i] = '*'; }
            显示 = new string(改写);
            // With two or more persons 播报 stays empty. For one person, an address marked as
            // preferred wins, then the first short subject, then the address, and the result is
            // still cleared if the length budget rejects it.
            if (人员.Count == 1)
            {
                人员片段 主人员 = 人员[0];
                if (主人员.优先称呼) 播报 = 主人员.称呼;
                else if (短主体.Count > 0) 播报 = 短主体[0];
                else 播报 = 主人员.称呼;
                if (!播报长度预算.允许(播报)) 播报 = string.Empty;
            }
            return true;
        }

        static void 分析片段(string 全文, int 起点, int 长度, List<人员片段> 人员, List<string> 短主体)
        {
            string 片段 = 全文.Substring(起点, 长度);
            if (规则词汇.是普通词(片段)) { 添加短主体(片段, 短主体); return; }
            foreach (string 词 in 亲属尾词)
            {
                // The segment must be longer than the kinship word, so a bare "奶奶" is skipped
                // here.
                if (!片段.EndsWith(词, StringComparison.Ordinal) || 片段.Length <= 词.Length) continue;
                string 前部 = 片段.Substring(0, 片段.Length - 词.Length); string 姓 = 取姓名姓氏(前部);
                // Only the name part before the kinship word is recorded, so only it gets masked;
                // a surname of 李 with 奶奶 gives the address 李奶奶.
                if (姓 != null) { 添加姓名(起点, 前部.Length, 姓, 姓.Substring(0, 1) + 词, true, 人员); return; }
                if (尝试连续多姓名(前部, 起点, 人员)) return;
                if (是原有短称呼(前部) && 片段.Length <= 6) { 添加称呼(起点, 长度, 片段, 人员); return; }
            }
            if (是原有短称呼(片段)) { 添加称呼(起点, 长度, 片段, 人员); return; }
            string 姓名 = 取姓名姓氏(片段); if (姓名 != null) { 添加姓名(起点, 长度, 姓名, 姓名.Substring(0, 1), false, 人员); return; }
            if (尝试中英姓名(片段, 起点, 人员)) return;
            // Tries a name of 4, 3, then 2 characters at the end, longest first, behind a prefix
            // that ends in a business word or is a common word; that prefix must be at least 3
            // characters or start with a business word.
            for (int 后部 = 4; 后部 >= 2; 后部--)
            {
                if (片段.Length <= 后部) continue;
                string 前部 = 片段.Substring(0, 片段.Length - 后部); string 称呼 = 取姓名姓氏(片段.Substring(片段.Length - 后部));
                if (称呼 != null && 是可分离前部(前部) && (前部.Length >= 3 || 以业务词开头(前部))) { 添加姓名(起点 + 前部.Length, 后部, 称呼, 称呼.Substring(0, 1), false, 人员); 添加短主体(前部, 短主体); return; }
            }
            // An address of 2 or 3 characters at the start, followed by text that starts with a
            // business word.
            for (int 后部 = 2; 后部 <= 3 && 后部 < 片段.Length; 后部++) { string 前部 = 片段.Substring(0, 后部); if (是原有短称呼(前部) && 以业务词开头(片段.Substring(后部))) { 添加称呼(起点, 后部, 前部, 人员); return; } }
            // A name at the start (4 down to 2 characters) followed by a business word; the
            // business part is kept as a short subject.
            for (int 后部 = 4; 后部 >= 2; 后部--)
            {
                if (片段.Length <= 后部) continue;
                string 前部 = 片段.Substring(0, 后部); string 业务 = 片段.Substring(后部); string 称呼 = 取姓名姓氏(前部);
                if (称呼 != null && 以业务词开头(业务)) { 添加姓名(起点, 后部, 称呼, 称呼.Substring(0, 1), false, 人员); 添加短主体(业务, 短主体); return; }
            }
            添加短主体(片段, 短主体);
        }

        static string 取姓名姓氏(string 候选)
        {
            // Cheap filters run before the surname lookup: length 2 to 4, all Han, not a common
            // word, no particles, business words or kinship words, no title ending and no age
            // suffix.
            if (候选.Length < 2 || 候选.Length > 4 || !全是汉字(候选) || 规则词汇.是普通词(候选)) return null;
            if (候选.IndexOfAny(new[] { '的', '了', '着', '啦', '呀', '啊', '呢' }) >= 0) return null;
            foreach (string 边界 in 业务边界) if (候选.IndexOf(边界, StringComparison.Ordinal) >= 0) return null;
            foreach (string 亲属 in 亲属尾词) if (候选.IndexOf(亲属, StringComparison.Ordinal) >= 0) return null;
            foreach (string 称谓 in 原有称谓) if (候选.EndsWith(称谓, StringComparison.Ordinal)) return null;
            if (候选.EndsWith("岁", StringComparison.Ordinal) || 候选.EndsWith("歲", StringComparison.Ordinal)) return null;
            return 姓名候选判定.取姓氏(候选);
        }

        static bool 尝试掩码称呼(string 主体, out string 播报)
        {
            播报 = string.Empty;
            if (主体.Length < 2 || 主体.Length > 4) return false;
            foreach (char c in 主体) if (c != '*' && !是汉字(c)) return false;
            // A mask in the first position hides the surname, so no spoken form is given.
            if (主体[0] == '*') return true;
            // '*' is replaced by a Han placeholder so the surname lookup sees a full Han string;
            // if the mask falls inside the surname, no spoken form is given.
            string 姓 = 姓名候选判定.取姓氏(主体.Replace('*', '甲'));
            if (姓 == null || 主体.IndexOf('*') < 姓.Length) return true;
            播报 = 主体.Substring(0, 1); return true;
        }

        static bool 尝试中英姓名(string 片段, int 起点, List<人员片段> 人员)
        {
            int 开始 = -1; int 结束 = -1; bool 英文 = false;
            // Only Han characters and ASCII letters are allowed, and the Han part must be one run;
            // for "Tom张伟" the run starts at 3, 结束 stays -1 and becomes 5, giving length 2.
            for (int i = 0; i < 片段.Length; i++) { if (是汉字(片段[i])) { if (结束 >= 0) return false; if (开始 < 0) 开始 = i; } else if (是英文字母(片段[i])) { 英文 = true; if (开始 >= 0 && 结束 < 0) 结束 = i; } else return false; }
            if (!英文 || 开始 < 0) return false; if (结束 < 0) 结束 = 片段.Length; int 长度 = 结束 - 开始;
            if (长度 < 2 || 长度 > 3) return false;
            string 姓 = 取姓名姓氏(片段.Substring(开始, 长度)); if (姓 == null) return false;
            添加姓名(起点 + 开始, 长度, 姓, 姓.Substring(0, 1), true, 人员); return true;
        }

        /// <summary>
        /// Splits into two adjacent names of 2 to 4 characters, trying first-part lengths 2, 3, 4
        /// and taking the first split where both parts give a surname. Because two entries are
        /// added, 尝试处理 leaves 播报 empty.
        /// </summary>
        static bool 尝试连续多姓名(string 片段, int 起点, List<人员片段> 人员)
        {
            if (片段.Length < 4 || 片段.Length > 8) return false;
            for (int 前部 = 2; 前部 <= 4; 前部++)
            {
                int 后部 = 片段.Length - 前部; if (后部 < 2 || 后部 > 4) continue;
                string 姓甲 = 取姓名姓氏(片段.Substring(0, 前部)); string 姓乙 = 取姓名姓氏(片段.Substring(前部));
                if (姓甲 == null || 姓乙 == null) continue;
                添加姓名(起点, 前部, 姓甲, string.Empty, true, 人员); 添加姓名(起点 + 前部, 后部, 姓乙, string.Empty, true, 人员); return true;
            }
            return false;
        }

        static bool 是原有短称呼(string 候选)
        {
            if (候选.Length < 2 || 候选.Length > 6 || !全是汉字(候选)) return false;
            // 小, 老 or 阿 plus one character always passes; plus two characters, they must give a
            // surname and not be a common word.
            if (候选.Length <= 3 && "小老阿".IndexOf(候选[0]) >= 0) { string 后部 = 候选.Substring(1); return 后部.Length == 1 || (!规则词汇.是普通词(后部) && 取姓名姓氏(后部) != null); }
            // Exactly one character must precede the title. 仔, 哥 and 姐 accept any character; other
            // titles need that character plus a placeholder to give a surname.
            foreach (string 称谓 in 原有称谓) if (候选.EndsWith(称谓, StringComparison.Ordinal)) { string 前部 = 候选.Substring(0, 候选.Length - 称谓.Length); if (前部.Length != 1) return false; if (称谓 == "仔" || 称谓 == "哥" || 称谓 == "姐") return true; return 姓名候选判定.取姓氏(前部 + "甲") != null; }
            return false;
        }

        /// <summary>
        /// A short subject must be at most 6 Han characters and be a common word, end in a business
        /// word or start with one.
        /// </summary>
        static void 添加短主体(string 文本, List<string> 候选) { if (文本.Length == 0 || 文本.Length > 6 || !全是汉字(文本)) return; if (规则词汇.是普通词(文本) || 是可分离前部(文本) || 以业务词开头(文本)) 候选.Add(文本); }
        static bool 是可分离前部(string 文本) { if (规则词汇.是普通词(文本)) return true; foreach (string 边界 in 业务边界) if (文本.EndsWith(边界, StringComparison.Ordinal)) return true; return false; }
        static bool 以业务词开头(string 文本) { foreach (string 边界 in 业务边界) if (文本.StartsWith(边界, StringComparison.Ordinal)) return true; return false; }
        static void 添加姓名(int 起点, int 长度, string 姓氏, string 称呼, bool 优先, List<人员片段> 人员) { 人员.Add(new 人员片段 { 起点 = 起点, 长度 = 长度, 姓氏 = 姓氏, 称呼 = 称呼, 优先称呼 = 优先 }); }
        static void 添加称呼(int 起点, int 长度, string 称呼, List<人员片段> 人员) { 人员.Add(new 人员片段 { 起点 = 起点, 长度 = 长度, 称呼 = 称呼, 优先称呼 = true }); }
        static bool 全是汉字(string 文本) { foreach (char c in 文本) if (!是汉字(c)) return false; return 文本.Length > 0; }
        /// <summary>
        /// CJK Extension A through the main unified block, plus the compatibility ideographs.
        /// </summary>
        static bool 是汉字(char c) { return (c >= 0x3400 && c <= 0x9fff) || (c >= 0xf900 && c <= 0xfaff); }
        static bool 是英文字母(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'); }
        static bool 是片段分隔(char c) { return char.IsWhiteSpace(c) || "，,、;；|｜/\\:：()（）[]【】·&＆+～~@".IndexOf(c) >= 0; }
        /// <summary>
        /// 起点 and 长度 index the whole input text; 姓氏 is null for address-only entries, and these are
        /// never masked.
        /// </summary>
        sealed class 人员片段 { internal int 起点; internal int 长度; internal string 姓氏; internal string 称呼; internal bool 优先称呼; }
    }
}
