using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerNicknameAnalysis
{
    /// <summary>可显示昵称 + 本地 TTS 用的可播报昵称；不表达身份语义。</summary>
    public static class 顾客称呼分析器
    {
        public static string 获取全屏显示昵称(string 原始昵称)
        {
            var 显示 = 昵称文本处理.清理显示(原始昵称);
            if (string.IsNullOrEmpty(显示)) return string.Empty;
            // Profanity clears the full-screen name entirely instead of masking it.
            return 公共称呼风险.包含不雅词(显示) ? string.Empty : 显示;
        }

        public static 顾客称呼结果 分析(string 原始昵称)
        {
            var 显示 = 昵称文本处理.清理显示(原始昵称);
            if (string.IsNullOrEmpty(显示)) return 顾客称呼结果.空;

            try
            {
                if (公共称呼风险.禁止公开(显示)) return 顾客称呼结果.空;
                // This refuses speech only. The display text is still returned.
                var 仅拒绝播报 = 公共称呼风险.仅拒绝播报(显示);
                var 联系 = 联系信息处理.处理(显示);
                if (联系.显示.Length == 0) return 顾客称呼结果.空;
                var 视图 = 建立联系视图(联系);
                var 可显示 = 联系.显示.ToCharArray();

                bool 姓名已过滤;
                string 播报;
                if (姓名称呼规则.尝试处理(视图.文本, out 播报, out var 屏显, out 姓名已过滤))
                    昵称文本处理.写入掩码(可显示, 视图, 屏显);
                else
                {
                    播报 = string.Empty;
                    foreach (var 主体 in 视图.文本.Split('｜'))
                    {
                        // With several fragments, single-character bodies are skipped.
                        if (联系.连续片段.Length > 1 && 主体.Length <= 1) continue;
                        var 选择 = 短称呼选择.选择(主体);
                        if (选择.Length > 0) { 播报 = 选择; break; }
                    }
                }
                // The chosen speech is checked again, so the display can survive while speech is
                // cleared.
                if (仅拒绝播报 || !播报长度预算.允许(播报) || 公共称呼风险.禁止公开(播报)) 播报 = string.Empty;
                return new 顾客称呼结果(播报, new string(可显示), 姓名已过滤);
            }
            catch (RegexMatchTimeoutException) { return 顾客称呼结果.空; }
        }

        /// <summary>各片段之间插入“｜”视图槽，其来源位置记为 -1。</summary>
        private static 称呼文本视图 建立联系视图(联系处理结果 联系)
        {
            var sb = new StringBuilder();
            var 位置 = new List<int>();
            var 片段起点 = 0;
            foreach (var 片段 in 联系.连续片段)
            {
                // The '｜' slot has no source character. Its -1 position keeps 位置 the same length
                // as the text, so indexes still line up.
                if (sb.Length > 0) { sb.Append('｜'); 位置.Add(-1); }
                var 视图 = 昵称文本处理.建立视图(片段);
                sb.Append(视图.文本);
                foreach (var 相对 in 视图.显示位置) 位置.Add(片段起点 + 相对);
                // Each fragment's display offset advances by its length plus 3, so the next
                // fragment is assumed to begin three characters later in 联系.显示. If the separator
                // width changes, masks land on the wrong characters.
                片段起点 += 片段.Length + 3;
            }
            return new 称呼文本视图 { 文本 = sb.ToString(), 显示位置 = 位置.ToArray() };
        }
    }

    public sealed class 顾客称呼结果
    {
        public string 可播报昵称 { get; }
        public string 可显示昵称 { get; }
        public bool 姓名已过滤 { get; }
        internal 顾客称呼结果(string 可播报昵称, string 可显示昵称, bool 姓名已过滤 = false)
        {
            this.姓名已过滤 = 姓名已过滤;
            // Null inputs become empty strings, so callers never see null.
            this.可播报昵称 = 可播报昵称 ?? string.Empty;
            this.可显示昵称 = 可显示昵称 ?? string.Empty;
        }
        internal static readonly 顾客称呼结果 空 = new 顾客称呼结果(string.Empty, string.Empty);
    }

    internal struct 文本范围 { internal int 起点; internal int 长度; internal 文本范围(int 起点,int 长度){this.起点=起点;this.长度=长度;} }

    internal static class 昵称扫描器
    {
        internal static 文本范围[] 分解元素(string 文本)
        {
            var 元素 = new List<文本范围>();
            var 位置 = 0;
            while (位置 < 文本.Length)
            {
                var 起点 = 位置;
                var 码点 = 取码点(文本, ref 位置);
                // An unpaired surrogate anywhere rejects the whole text, and 清理显示 then returns
                // null.
                if (码点 < 0) return null;
                // Two consecutive code points from 127462–127487 form one element. A third starts
                // a new element.
                if (是旗帜码点(码点) && 位置 < 文本.Length)
                {
                    var 后 = 位置;
                    if (是旗帜码点(取码点(文本, ref 后))) 位置 = 后; // 旗帜序列。
                }
                while (位置 < 文本.Length)
                {
                    var 前 = 位置;
                    var 下一个 = 取码点(文本, ref 前);
                    if (下一个 < 0) return null;
                    if (是附加符(文本,位置,下一个)) { 位置 = 前; continue; }
                    // A joiner pulls the following code point into the same element. A joiner at
                    // the very end breaks out and becomes its own element.
                    if (下一个 == 8205 && 前 < 文本.Length)
                    {
                        if (取码点(文本, ref 前) < 0) return null;
                        位置 = 前; continue;
                    }
                    break;
                }
                元素.Add(new 文本范围(起点, 位置 - 起点));
                // Past the element cap the text is rejected, not truncated.
                if (元素.Count > 固化规则数据.最大文本元素) return null;
            }
            return 元素.ToArray();
        }

        /// <summary>
        /// Advances i by one or two chars. Returns -1 for any unpaired surrogate.
        /// </summary>
        internal static int 取码点(string 文本,ref int i)
        {
            var c = 文本[i++];
            if (char.IsLowSurrogate(c)) return -1;
            if (!char.IsHighSurrogate(c)) return c;
            if (i>=文本.Length || !char.IsLowSurrogate(文本[i])) return -1;
            return char.ConvertToUtf32(c,文本[i++]);
        }

        private static bool 是附加符(string 文本,int 起点,int 码点)
        {
            var 类别 = CharUnicodeInfo.GetUnicodeCategory(文本,起点);
            return 类别 == UnicodeCategory.NonSpacingMark || 类别 == UnicodeCategory.SpacingCombiningMark ||
                   类别 == UnicodeCategory.EnclosingMark || 码点 >= 127995 && 码点 <= 127999;
        }
        private static bool 是旗帜码点(int c) => c >= 127462 && c <= 127487;
        /// <summary>
        /// BMP only, so Han characters outside the BMP do not count.
        /// </summary>
        internal static bool 是汉字(char c) => c >= 0x3400 && c <= 0x9fff || c >= 0xf900 && c <= 0xfaff;
    }

    internal static class 姓名候选判定
    {
        internal static string 取姓氏(string 主体) => windows.WPF.姓氏昵称识别.识别(主体);
    }

    /// <summary>
    /// 清理视图：NFKC、空白折叠与边缘装饰裁剪同时维护原字符显示位置。
    /// </summary>
    internal sealed class 称呼文本视图 { internal string 文本; internal int[] 显示位置; }

    internal static class 昵称文本处理
    {
        internal static string 清理显示(string 原文)
        {
            if (string.IsNullOrEmpty(原文) || 原文.Length > 固化规则数据.最大字符数 || 昵称扫描器.分解元素(原文) == null) return null;
            var sb = new StringBuilder(原文.Length);
            for (var i = 0; i < 原文.Length; i++)
            {
                var c = 原文[i];
                // A zero-width joiner is kept only between two OtherSymbol characters. Anywhere
                // else it is removed rather than turned into a space.
                if (c == '\u200d' && !是表情连接(原文,i)) continue;
                if (char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format && c != '\u200d' || c == '\u3164' || c == '\uffa0' || c == '\u2800') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        private static bool 是表情连接(string 文本,int 位置)
        {
            int 左=位置-1;
            // Scan left past nonspacing marks and the 127995–127999 range to find the symbol the
            // joiner attaches to.
            for(;左>=0;左--){if(char.IsLowSurrogate(文本[左]))左--;var 类别=CharUnicodeInfo.GetUnicodeCategory(文本,左);var 码点=char.ConvertToUtf32(文本,左);if(类别!=UnicodeCategory.NonSpacingMark&&(码点<127995||码点>127999))break;}
            var 右=位置+1;
            return 左>=0 && 右<文本.Length && CharUnicodeInfo.GetUnicodeCategory(文本,左)==UnicodeCategory.OtherSymbol && CharUnicodeInfo.GetUnicodeCategory(文本,右)==UnicodeCategory.OtherSymbol;
        }

        private static readonly Regex 颜文字 = new Regex(
            @"\*?\^[^\u3400-\u9fff\r\n]{0,10}\^\*?|\([^\u3400-\u9fffA-Za-z0-9]{0,8}[ωз][^\u3400-\u9fffA-Za-z0-9]{0,8}\)",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(40));
        private static readonly Regex 排序前缀 = new Regex(
            @"^(?:[Aa]{2,8}(?:[0-9]{1,4})?|[Aa]0[0-9]{1,3}|[Aa])[ .。·_~～-]*(?=[\u3400-\u9fff])",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(40));
        private static readonly Regex 正常类别前缀 = new Regex(
            @"^[Aa](?:股|级|級|类|類|型|款|版|区|區|座|栋|棟|组|組|班|队|隊|面|段|线|線)",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(40));

        internal static 称呼文本视图 建立视图(string 显示)
        {
            var 被颜文字遮住 = new bool[显示.Length];
            foreach (Match 匹配 in 颜文字.Matches(显示))
                for (var i = 匹配.Index; i < 匹配.Index + 匹配.Length; i++) 被颜文字遮住[i] = true;

            var sb = new StringBuilder(显示.Length);
            var 位置 = new List<int>(显示.Length);
            for (var i = 0; i < 显示.Length; i++)
            {
                if (被颜文字遮住[i]) continue;
                var 来源 = i;
                var 长度 = char.IsHighSurrogate(显示[i]) ? 2 : 1;
                // One source character can expand to several NFKC characters. Each one records the
                // same 来源, which keeps 位置 parallel to sb.
                var 规范 = 显示.Substring(i, 长度).Normalize(NormalizationForm.FormKC);
                i += 长度 - 1;
                // A character followed by U+20E3, or by U+FE0F then U+20E3, is skipped. The
                // trailing marks are not on the whitelist, so the whole keycap sequence
                // disappears.
                if (i + 1 < 显示.Length && ((显示[i+1] == '\u20e3') || (i + 2 < 显示.Length && 显示[i+1] == '\ufe0f' && 显示[i+2] == '\u20e3'))) continue;
                foreach (var canon in 规范)
                {
                    if (canon == '丶') { sb.Append('，'); 位置.Add(来源); continue; }
                    if (char.IsLetterOrDigit(canon) || "* ,，、。;；|｜/\\()（）[]【】:：!！?？.-&＆+·@".IndexOf(canon) >= 0)
                    { sb.Append(canon); 位置.Add(来源); }
                }
            }
            var 文本 = sb.ToString();
            // If the text without spaces is a common word, every space is dropped, so the word
            // reads as one.
            var 普通词 = 规则词汇.是普通词(文本.Replace(" ", string.Empty));
            var 保留 = new List<int>();
            for (var i = 0; i < 文本.Length; i++)
            {
                // A run of spaces between two Han characters is dropped when either neighbouring
                // Han run is a single character. For example, "张 三丰" becomes "张三丰", while "张三 李四"
                // keeps its space.
                if (文本[i] == ' ')
                {
                    if (普通词) continue;
                    var 左 = i-1; while (左>=0 && 文本[左]==' ') 左--;
                    var 右 = i+1; while (右<文本.Length && 文本[右]==' ') 右++;
                    if (左>=0 && 右<文本.Length && 昵称扫描器.是汉字(文本[左]) && 昵称扫描器.是汉字(文本[右]))
                    { var 左边=左; while(左边>0 && 昵称扫描器.是汉字(文本[左边-1])) 左边--; var 右边=右; while(右边+1<文本.Length && 昵称扫描器.是汉字(文本[右边+1])) 右边++;
                        if(左==左边 || 右==右边) continue; }
                }
                保留.Add(i);
            }
            var 压缩 = new StringBuilder(保留.Count);
            var 压缩位置 = new List<int>(保留.Count);
            foreach (var idx in 保留) { 压缩.Append(文本[idx]); 压缩位置.Add(位置[idx]); }
            文本 = 压缩.ToString(); int a=0,b=文本.Length;
            while(a<b && 是边缘装饰(文本[a])) a++;
            while(b>a && 是边缘装饰(文本[b-1])) b--;
            // Short masked Han forms of 2–4 characters, such as "*三" or "张**丰", keep their
            // asterisks. Any other text has its leading and trailing '*' stripped.
            if (!Regex.IsMatch(文本.Trim(),@"^(?=.{2,4}$)(?:\*{1,2}[\u3400-\u9fff]{1,2}|[\u3400-\u9fff]{1,2}\*{1,2}[\u3400-\u9fff]?)$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(40)))
            { while(a<b && 文本[a]=='*') a++; while(b>a && 文本[b-1]=='*') b--; }
            var 归一 = new 称呼文本视图 { 文本 = 文本.Substring(a,b-a), 显示位置 = 压缩位置.GetRange(a,b-a).ToArray() };
            var 前缀 = 排序前缀.Match(归一.文本);
            // A sorting prefix such as "AA", "A01" or "A" is removed only when Han text follows
            // it. It is kept when the next character reads as a category, as in "A股" or "A级".
            if (前缀.Success && !正常类别前缀.IsMatch(归一.文本)) 归一 = 子视图(归一, 前缀.Length, 归一.文本.Length - 前缀.Length);
            return 归一;
        }

        internal static bool 是边缘装饰(char c) => " ,，、。;；|｜/\\()（）[]【】:：!！?？.-&＆+～~·@".IndexOf(c) >= 0;

        internal static 称呼文本视图 子视图(称呼文本视图 view,int start,int count)
        { var 位置=new int[count]; Array.Copy(view.显示位置,start,位置,0,count); return new 称呼文本视图{文本=view.文本.Substring(start,count),显示位置=位置}; }

        internal static void 写入掩码(char[] 显示,称呼文本视图 view,string 脱敏文本)
        {
            // A mask whose length differs from the view text is ignored, because positions could
            // not be mapped.
            if (脱敏文本 == null || 脱敏文本.Length != view.文本.Length) return;
            // Only positions newly turned into '*' are copied back through 显示位置 to the original
            // display characters.
            for (var i=0;i<脱敏文本.Length;i++) if (脱敏文本[i]=='*' && view.文本[i]!='*') 显示[view.显示位置[i]]='*';
        }
    }

    internal static class 短称呼选择
    {
        private static readonly TimeSpan 超时 = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// A time range and everything after it are removed, so "老王 8:00-18:00营业" becomes "老王".
        /// </summary>
        private static readonly Regex 时段 = new Regex(@"\s*(?:[0-2]?\d:[0-5]\d\s*[-~至]\s*[0-2]?\d:[0-5]\d|早\d{1,2}晚\d{1,2}).*$", RegexOptions.CultureInvariant, 超时);
        private static readonly Regex 片段 = new Regex(@"[\s|｜;；,，、。!！?？()（）【】\[\]:：&＆+～~·/\\@]+", RegexOptions.CultureInvariant, 超时);
        private static readonly Regex 业务项目 = new Regex(@"室内装饰|室外装饰|安装空调|维修空调|集成吊顶|升降机拆装|回收手机|回收硒鼓|硒鼓墨盒|水电维修|门窗安装|室内装修|中央空调|货车出租|家电维修|防水补漏|家具维修|墙面翻新|厂家直销|招代理", RegexOptions.CultureInvariant, 超时);
        private static readonly Regex 公司 = new Regex(@"^(?:上海|北京|天津|重庆|深圳|广州|杭州|南京|苏州)?(?<字号>[\u3400-\u9fff]{2,4}?)(?:网络科技|信息科技|建筑装饰|科技|装饰|贸易|工程|家具|门业)?(?:有限责任公司|有限公司|公司)$", RegexOptions.CultureInvariant, 超时);
        private static readonly Regex 广告主体 = new Regex(@"^(?<字号>[\u3400-\u9fff]{2,4}?)(?:集成吊顶|装饰|装修|家具|门窗|五金|广告|食品|服饰|批发)", RegexOptions.CultureInvariant, 超时);
        private static readonly string[] 否定开头 = { "丢了", "失去", "不是", "没有", "不要", "别叫", "不叫" };
        private static readonly HashSet<string> 非独立称呼词 = new HashSet<string>(StringComparer.Ordinal) { "一个", "每个", "这个", "那个", "哪个", "这些", "那些", "一些", "有些", "我们", "你们", "他们", "她们", "自己", "什么", "怎么", "因为", "所以", "但是", "而且", "只要", "只有", "可以", "可能", "不能", "应该", "还是", "就是", "正在", "已经", "也许", "每天", "时候", "属于", "找到", "能够" };

        internal static string 选择(string 原主体)
        {
            if (string.IsNullOrWhiteSpace(原主体)) return string.Empty;
            var 主体 = 时段.Replace(原主体, string.Empty).Trim();
            switch (播报主体路由.识别(主体)) { case 播报主体类型.英文单词: case 播报主体类型.字母缩写: return 英文称呼处理.选择(主体); }
            foreach (var 段 in 片段.Split(主体))
            { var 选择=选择单段(段.Trim(' ','.','-'), false); if(选择.Length>0) return 选择; }
            // 只在字典命中无法落地时回退截取，避免把截断结果误当作普通词。
            foreach (var 段 in 片段.Split(主体))
            { var 选择=选择单段(段.Trim(' ','.','-'), true); if(选择.Length>0) return 选择; }
            return string.Empty;
        }

        private static string 选择单段(string 文本, bool 允许截断 = false)
        {
            if (文本.Length == 0) return string.Empty;
            // A segment containing '*' is masked and is never spoken.
            if (文本.IndexOf('*') >= 0) return string.Empty;
            switch (播报主体路由.识别(文本))
            {
                case 播报主体类型.英文单词: case 播报主体类型.字母缩写:
                    return 英文称呼处理.选择(文本);
                case 播报主体类型.数字: return 数字称呼处理.选择(文本);
                case 播报主体类型.混合:
                    // Mixed text within budget is read with digits as Chinese numerals. Otherwise
                    // only its Han runs are tried.
                    return 播报长度预算.允许(文本) ? 数字称呼处理.转读法(文本) : 选择中文片段(文本, 允许截断);
                case 播报主体类型.其他: return 选择中文片段(文本, 允许截断);
                default: return 选择中文主体(文本, 允许截断);
            }
        }

        private static string 选择中文主体(string 文本, bool 允许截断)
        {
            // Short text is returned before the negation check, so short negated text still
            // passes.
            if (文本.Length <= 固化规则数据.最大中文播报字数) return 文本;
            foreach (var 词头 in 否定开头) if (文本.StartsWith(词头, StringComparison.Ordinal)) return string.Empty;
            var 公司匹配 = 公司.Match(文本); if (公司匹配.Success) return 公司匹配.Groups["字号"].Value;
            var 广告匹配 = 广告主体.Match(文本); if (广告匹配.Success && !规则词汇.是普通词(广告匹配.Groups["字号"].Value)) return 广告匹配.Groups["字号"].Value;
            var 业务匹配 = 业务项目.Match(文本); if (业务匹配.Success) return 业务匹配.Value;
            var 最佳=string.Empty; var 分数=int.MinValue;
            for (var 起=0;起<文本.Length;起++)
            { var 最大=Math.Min(固化规则数据.最大中文播报字数,文本.Length-起); for (var 长度=最大;长度>=2;长度--)
              { var 候选=文本.Substring(起,长度); var 短语=规则词汇.是短语(候选); if(!短语 && !规则词汇.是普通词(候选)) continue; if(候选.EndsWith("的",StringComparison.Ordinal) || 候选.EndsWith("了",StringComparison.Ordinal) || 非独立称呼词.Contains(候选)) continue; var 值=(短语?1000:0)+长度*20-起; if(值>分数){最佳=候选;分数=值;} } }
            // Truncation happens only in the fallback pass, only when nothing scored, and only for
            // all-Han text.
            return 最佳.Length > 0 || !允许截断 || 文本.Any(ch => !昵称扫描器.是汉字(ch)) ? 最佳 : 文本.Substring(0, 固化规则数据.最大中文播报字数);
        }

        private static string 选择中文片段(string 文本, bool 允许截断 = false)
        {
            foreach (Match 片段 in Regex.Matches(文本, @"[\u3400-\u9fff]+", RegexOptions.CultureInvariant, 超时))
            { var 选择=选择单段(片段.Value, 允许截断); if(选择.Length>0) return 选择; }
            return string.Empty;
        }
    }

    internal static class 播报主体路由
    {
        internal static 播报主体类型 识别(string 文本)
        {
            var 有汉字=false; var 有英文=false; var 有数字=false;
            foreach (var ch in 文本)
            {
                if (昵称扫描器.是汉字(ch)) 有汉字=true;
                else if (英文音节估算.是字母(ch)) 有英文=true;
                else if (ch >= '0' && ch <= '9') 有数字=true;
                else if (ch != ' ' && ch != '.' && ch != '-') return 播报主体类型.其他;
            }
            if (有汉字 && !有英文 && !有数字) return 播报主体类型.中文;
            // Letters with a separator, or letters that are not an abbreviation, are treated as
            // words.
            if (有英文 && !有汉字 && !有数字) return 文本.IndexOfAny(new [] { ' ', '.', '-' }) >= 0 || !英文音节估算.是缩写(文本) ? 播报主体类型.英文单词 : 播报主体类型.字母缩写;
            if (有数字 && !有汉字 && !有英文) return 播报主体类型.数字;
            // Empty text, or text with only separators, is classed as 其他.
            return (有汉字 || 有英文 || 有数字) ? 播报主体类型.混合 : 播报主体类型.其他;
        }
    }

    internal static class 数字称呼处理
    {
        internal static string 转读法(string 文本)
        {
            var 汉字 = "零一二三四五六七八九";
            var sb=new StringBuilder(文本.Length);
            // Digits are read one by one, so "110" becomes "一一零".
            foreach (var ch in 文本) sb.Append(ch >= '0' && ch <= '9' ? 汉字[ch - '0'] : ch);
            return sb.ToString();
        }
        internal static string 选择(string 文本) => 播报长度预算.允许(文本) ? 转读法(文本) : string.Empty;
    }

    /// <summary>拼音数量、连续字母、英文词数、数字位数和总长共同限制，防止超长播报。</summary>
    internal static class 播报长度预算
    {
        internal static bool 允许(string 文本)
        {
            if (文本 == null || 文本.Length > 固化规则数据.最大播报原文字符数) return false;
            var 拼音 = 0;
            var 当前英文 = 0;
            var 英文词 = 0;
            for (var i = 0; i < 文本.Length; i++)
            {
                var c = 文本[i];
                if (英文音节估算.是字母(c))
                {
                    var 起点 = i;
                    while (i + 1 < 文本.Length && 英文音节估算.是字母(文本[i + 1])) i++;
                    var 片段 = 文本.Substring(起点, i - 起点 + 1);
                    当前英文 += 片段.Length;
                    // At most two English words, 20 letters in total and 16 per word are allowed.
                    if (++英文词 > 2 || 当前英文 > 20 || 片段.Length > 16) return false;
                    拼音 += 英文音节估算.估算(片段);
                }
                else if (昵称扫描器.是汉字(c) || (c >= '0' && c <= '9')) 拼音++;
                else if (c != ' ' && c != '.' && c != '-') return false;
                if (拼音 > 固化规则数据.最大播报预算) return false;
            }
            // Empty text passes. Non-empty text made only of separators fails.
            return 文本.Length == 0 || 拼音 > 0;
        }
    }

    internal static class 英文称呼处理
    {
        internal static string 选择(string 文本)
        {
            var sb = new StringBuilder();
            foreach (var 部分 in 文本.Split(new[] { ' ', '.', '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Words are added until the first one that breaks the budget. Later words are not
                // tried, so the result can be empty.
                var 候选 = sb.Length == 0 ? 部分 : sb + " " + 部分;
                if (!播报长度预算.允许(候选)) break;
                sb.Clear(); sb.Append(候选);
            }
            return sb.ToString();
        }
    }
}
