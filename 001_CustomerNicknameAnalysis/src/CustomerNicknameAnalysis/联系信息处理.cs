/*
 * Finds contact details in a piece of text, masks them, and screens public names for unwanted
 * content. `处理` builds a lowercased, NFKC-normalized view of the text and keeps a map from each
 * view character back to its original text element. It runs the regexes and a digit scanner over
 * that view, widens each hit over nearby labels, separators and brackets, and merges spans in view
 * coordinates. It then maps them back to the original and merges again, cuts the original text and
 * joins the leftover fragments with "***". `公共称呼风险` checks word lists and regexes against a
 * mark-stripped copy and a compact copy of a name. Both classes read their length cap from
 * `固化规则数据`.
 */
using System;
using System.Collections.Generic;

namespace CustomerNicknameAnalysis
{
    internal static class 联系信息处理
    {
        /// <summary>
        /// Each regex match attempt in this class is limited to 40 ms. A timeout raises
        /// `RegexMatchTimeoutException`, which `处理` catches.
        /// </summary>
        private static readonly TimeSpan 正则限时 = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// The lookbehind stops a match from starting in the middle of a longer token. Local parts
        /// run 1 to 64 characters and top-level labels 2 to 24 letters.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 邮箱 = 创建正则(
            "(?<![a-z0-9._%+\\-])[a-z0-9][a-z0-9._%+\\-]{0,63}@[a-z0-9](?:[a-z0-9\\-]{0,62}\\.)+[a-z]{2,24}(?![a-z0-9])");
        private static readonly System.Text.RegularExpressions.Regex 网址 = 创建正则(
            "(?:https?://|www\\.)[a-z0-9](?:[a-z0-9\\-]{0,62}\\.)+[a-z]{2,24}(?::[0-9]{1,5})?(?:[/#?][a-z0-9._~:/?#@!$&'()*+,;=%\\-]*)?");
        /// <summary>
        /// The lookbehind excludes '@' and '.', so the domain part of an email already found by
        /// `邮箱` is not matched again as a bare domain.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 裸域名 = 创建正则(
            "(?<![a-z0-9@._\\-])[a-z0-9](?:[a-z0-9\\-]{0,62}\\.)+(?:com|cn|net|org|gov|edu|io|co)(?![a-z0-9])(?:[/#?][a-z0-9._~:/?#@!$&'()*+,;=%\\-]*)?");
        /// <summary>
        /// Needs one of the listed keywords, then any run of separators, then an account token of 3
        /// to 64 characters.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 账号 = 创建正则(
            "(?:加微信|微信号|微信號|微信|加微|加v|wechat|qq|vx|邮箱|郵箱|email|e-mail)[ \\t:：=,，、|｜\\-]*[a-z0-9][a-z0-9_.@\\-]{2,63}");
        private static readonly System.Text.RegularExpressions.Regex 车牌 = 创建正则(
            "[京津沪渝冀豫云辽黑湘皖鲁新苏浙赣鄂桂甘晋蒙陕吉闽贵粤青藏川宁琼][a-z][a-z0-9]{5,6}(?![a-z0-9])");
        /// <summary>
        /// Anchored at both ends, so it only accepts a whole digit run handed over by `扫描号码`. The
        /// year must be 19xx or 20xx.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 日期 = 创建正则(
            "^(?<y>(?:19|20)[0-9]{2})[.\\-/年](?<m>[0-9]{1,2})[.\\-/月](?<d>[0-9]{1,2})日?$");
        /// <summary>
        /// Ends with $, so when run on the text before a hit it only finds a label that sits right
        /// in front of the hit. A closing bracket may stand between the label and the hit.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 电话前标签 = 创建正则(
            "(?:联系电话|聯繫電話|联系方式|聯繫方式|手机号|手機號|电话|電話|tel|手机|手機|℡)[ \\t:：=,，、|｜\\-]*[)）\\]】]?[ \\t:：=,，、|｜\\-]*$");
        private static readonly System.Text.RegularExpressions.Regex 其他前标签 = 创建正则(
            "(?:加微信|微信号|微信號|微信|加微|加v|wechat|qq|vx|邮箱|郵箱|email|e-mail|网址|網址|网站|網站|url)[ \\t:：=,，、|｜\\-]*[)）\\]】]?[ \\t:：=,，、|｜\\-]*$");

        /// <summary>
        /// CultureInvariant keeps the IgnoreCase comparison independent of the current culture.
        /// </summary>
        private static System.Text.RegularExpressions.Regex 创建正则(string 模式)
        {
            return new System.Text.RegularExpressions.Regex(
                模式,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                正则限时);
        }

        /// <summary>
        /// Returns the masked display, the surviving fragments and the rule codes in the order they
        /// were first added. Null or empty input gives empty results with no codes.
        /// </summary>
        internal static 联系处理结果 处理(string 文本)
        {
            if (string.IsNullOrEmpty(文本))
            {
                return 空结果();
            }

            // Over-length input is not scanned at all. It gives no display and only C06.
            if (文本.Length > 固化规则数据.最大字符数)
            {
                return new 联系处理结果 { 显示 = string.Empty, 连续片段 = new string[0], 规则编号 = new[] { "C06" } };
            }

            // Every span index stays in view coordinates until the mapping loop below. The view
            // can be longer than the original when one element expands into several characters.
            var 视图 = 位置检测视图(文本);
            var 小写 = 视图.文本;
            var 结果 = new List<范围>();
            var 编号 = new List<string>();
            try
            {
                // Spans are sorted later, so the order of these calls only affects the order of
                // the codes.
                加入匹配(邮箱, 小写, 结果, 编号, "C05");
                加入匹配(网址, 小写, 结果, 编号, "C05");
                加入匹配(裸域名, 小写, 结果, 编号, "C05");
                加入匹配(账号, 小写, 结果, 编号, "C05");
                加入匹配(车牌, 小写, 结果, 编号, "C04");
                扫描号码(视图, 结果, 编号);
                // Labels are widened before merging, so a label and its value join with their
                // neighbours in the merge step.
                foreach (var 项 in 结果)
                {
                    扩展联系标签(小写, 项);
                }
                结果.Sort((a, b) => a.起.CompareTo(b.起));
                var 合并 = new List<范围>();
                foreach (var 项 in 结果)
                {
                    if (合并.Count == 0 || 项.起 > 合并[合并.Count - 1].末 && !只有分隔(小写, 合并[合并.Count - 1].末, 项.起))
                    {
                        合并.Add(项);
                    }
                    else
                    {
                        合并[合并.Count - 1].末 = Math.Max(合并[合并.Count - 1].末, 项.末);
                    }
                }
                // With no hits, the whole original text comes back as one fragment.
                if (合并.Count == 0)
                {
                    return new 联系处理结果 { 显示 = 文本, 连续片段 = new[] { 文本 }, 规则编号 = 编号.ToArray() };
                }
                // The start of a merged group may have moved, so the label search runs again for
                // the group as a whole.
                foreach (var 项 in 合并)
                {
                    扩展联系标签(小写, 项);
                }
                var 映射合并 = new List<范围>();
                foreach (var 项 in 合并)
                {
                    // The start takes the original start of the first view character. The end
                    // takes the original end of the last one (末 is exclusive, hence -1). A
                    // boundary that falls inside an expanded element therefore grows to cover the
                    // whole element.
                    项.起 = 视图.原文起[项.起];
                    项.末 = 视图.原文末[项.末 - 1];
                    // Two view spans that split the same text element can overlap once mapped
                    // back, so they are merged here and their phone flags are ORed.
                    if (映射合并.Count > 0 && 项.起 <= 映射合并[映射合并.Count - 1].末)
                    {
                        var 前 = 映射合并[映射合并.Count - 1];
                        前.末 = Math.Max(前.末, 项.末);
                        前.电话 |= 项.电话;
                    }
                    else
                    {
                        映射合并.Add(项);
                    }
                }
                合并 = 映射合并;
                // Fragments are the original text between consecutive spans, trimmed of
                // whitespace, and empty ones are dropped. For example, "张三 13800138000 李四" gives
                // the span " 13800138000 " (indices 2 to 15) and the fragments "张三" and "李四".
                var 片段 = new List<string>();
                var 起点 = 0;
                foreach (var 项 in 合并)
                {
                    var 前段 = 清理片段边界(文本.Substring(起点, 项.起 - 起点));
                    if (前段.Length > 0)
                    {
                        片段.Add(前段);
                    }
                    起点 = 项.末;
                }
                var 尾段 = 清理片段边界(文本.Substring(起点));
                if (尾段.Length > 0)
                {
                    片段.Add(尾段);
                }
                // A phone span that touches the start or end of the original adds C01. Any other
                // phone span adds C02.
                foreach (var 项 in 合并)
                {
                    if (项.电话)
                    {
                        添加编号(编号, 项.起 == 0 || 项.末 == 文本.Length ? "C01" : "C02");
                    }
                }
                // If everything was masked, C06 is added.
                if (片段.Count == 0)
                {
                    添加编号(编号, "C06");
                }
                return new 联系处理结果 { 显示 = string.Join("***", 片段.ToArray()), 连续片段 = 片段.ToArray(), 规则编号 = 编号.ToArray() };
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                return new 联系处理结果 { 显示 = string.Empty, 连续片段 = new string[0], 规则编号 = new[] { "C06" } };
            }
        }

        private static 联系处理结果 空结果()
        {
            return new 联系处理结果 { 显示 = string.Empty, 连续片段 = new string[0], 规则编号 = new string[0] };
        }

        /// <summary>
        /// Adds one span per match. The code is recorded once, and only when there is at least one
        /// match.
        /// </summary>
        private static void 加入匹配(System.Text.RegularExpressions.Regex 模式, string 文本,
            List<范围> 结果, List<string> 编号, string 规则)
        {
            foreach (System.Text.RegularExpressions.Match match in 模式.Matches(文本))
            {
                结果.Add(new 范围 { 起 = match.Index, 末 = match.Index + match.Length });
                添加编号(编号, 规则);
            }
        }

        /// <summary>
        /// Reads the view character by character. From each digit-like character it extends through
        /// digits, 'o' and number separators. The run ends at its last digit or 'o', so trailing
        /// separators are left out. Resetting i makes the outer i++ continue right after the run.
        /// </summary>
        private static void 扫描号码(检测视图 视图, List<范围> 结果, List<string> 编号)
        {
            var 文本 = 视图.文本;
            for (int i = 0; i < 文本.Length; i++)
            {
                char 数字;
                if (!电话数字(文本[i], out 数字))
                {
                    continue;
                }
                var 起 = i;
                var 数字终点 = i;
                var 数量 = 0;
                var 异形 = false;
                var 数字块 = new System.Text.StringBuilder();
                while (i < 文本.Length)
                {
                    char 当前 = 文本[i];
                    char 当前数字;
                    if (电话数字(当前, out 当前数字))
                    {
                        数字块.Append(当前数字);
                        数量++;
                        数字终点 = i;
                        // Chinese numerals, and characters that normalization changed (such as
                        // full-width digits), mark the run as non-standard.
                        if (当前 != 当前数字 || 视图.有变换[i])
                        {
                            异形 = true;
                        }
                    }
                    else if (当前 == 'o' || 当前 == 'O')
                    {
                        数字块.Append('0');
                        数字终点 = i;
                        异形 = true;
                    }
                    else if (!是号码分隔(当前))
                    {
                        break;
                    }
                    i++;
                }
                var 终点 = 数字终点 + 1;
                var 数字串 = 数字块.ToString();
                i = Math.Max(起, 终点 - 1);
                var 原始片段 = 文本.Substring(起, 终点 - 起);
                // A valid date is masked as its own span with C07. A run whose day is past the end
                // of its month is not a date, so with 7 or more digits it falls through to the
                // phone checks.
                if (是日期(原始片段))
                {
                    // 日 is a separator, so the run stops at the last digit. A 日 right after it is
                    // added to the span here.
                    if (终点 < 文本.Length && 文本[终点] == '日')
                    {
                        终点++;
                        i = 终点 - 1;
                    }
                    结果.Add(new 范围 { 起 = 起, 末 = 终点 });
                    添加编号(编号, "C07");
                    continue;
                }
                // A run needs at least 5 real digits and at least 7 digits counting 'o'. The two
                // listed digit strings are never masked.
                if (数量 < 5 || 数字串.Length < 7 || 数字串 == "1314520" || 数字串 == "5201314")
                {
                    continue;
                }
                // Pattern checks: 11 digits starting with 1 and then 3 to 9, or 13 digits starting
                // with 861 and then 3 to 9. A run that matches neither still gets masked but also
                // adds C06.
                var 大陆11 = 数字串.Length == 11 && 数字串[0] == '1' && 数字串[1] >= '3' && 数字串[1] <= '9';
                var 大陆13 = 数字串.Length == 13 && 数字串.StartsWith("861", StringComparison.Ordinal) && 数字串[3] >= '3' && 数字串[3] <= '9';
                // For a 17-digit run, a directly following 'x' is taken into the span.
                if (数字串.Length == 17 && 终点 < 文本.Length && 文本[终点] == 'x')
                {
                    终点++;
                    i = 终点 - 1;
                }
                // Runs that contain 'o' need 7 real digits. For example, "12o4567" has only 6 and
                // is skipped.
                if (原始片段.IndexOf('o') >= 0 && 数量 < 7)
                {
                    continue;
                }
                结果.Add(new 范围 { 起 = 起, 末 = 终点, 电话 = true });
                // C03 is added when the run had non-ASCII digits or 'o', or when separators sit
                // inside it. For example, "138-0013-8000" spans 13 characters but has 11 digits.
                if (异形 || (终点 - 起) != 数字串.Length)
                {
                    添加编号(编号, "C03");
                }
                if (!大陆11 && !大陆13)
                {
                    添加编号(编号, "C06");
                }
            }
        }

        /// <summary>
        /// Month is checked to be 1 to 12 before `DaysInMonth` is called, because `DaysInMonth`
        /// throws for a month outside that range. The regex already limits the year to 1900–2099.
        /// </summary>
        private static bool 是日期(string 文本)
        {
            var match = 日期.Match(文本);
            if (!match.Success)
            {
                return false;
            }
            int 年, 月, 日;
            if (!int.TryParse(match.Groups["y"].Value, out 年) ||
                !int.TryParse(match.Groups["m"].Value, out 月) ||
                !int.TryParse(match.Groups["d"].Value, out 日) ||
                月 < 1 || 月 > 12)
            {
                return false;
            }
            return 日 >= 1 && 日 <= DateTime.DaysInMonth(年, 月);
        }

        /// <summary>
        /// Works on view text and view indices. It takes in the label just before the span, an
        /// opening bracket that belongs to that label, the separators on both sides, one bracket
        /// pair that encloses the span, and a leading '+'.
        /// </summary>
        private static void 扩展联系标签(string 文本, 范围 项)
        {
            var 前文 = 文本.Substring(0, 项.起);
            var match = (项.电话 ? 电话前标签 : 其他前标签).Match(前文);
            if (match.Success)
            {
                var 标签 = match.Value.TrimStart();
                var 跳过 = false;
                // A bare 手机 or 手機 label that directly follows other text is not taken in. For
                // example, in "我的手机13800138000" the match "手机" comes right after '的', so it is
                // skipped. 手机号 is always taken in.
                if (标签.StartsWith("手机", StringComparison.Ordinal) || 标签.StartsWith("手機", StringComparison.Ordinal))
                {
                    var 已有其他标签 = 标签.StartsWith("手机号", StringComparison.Ordinal) ||
                        标签.StartsWith("手機號", StringComparison.Ordinal);
                    跳过 = !已有其他标签 && match.Index != 0 && !是段边界(文本[match.Index - 1]) && !是左括号(文本[match.Index - 1]);
                }
                if (!跳过)
                {
                    项.起 = match.Index;
                    // For a label such as "【电话】", the search goes back from the label start up to
                    // 16 characters for an opening bracket with no closing bracket in between, and
                    // starts the span there.
                    if (match.Value.IndexOfAny(new[] { ')', '）', ']', '】' }) >= 0)
                    {
                        var 左 = 文本.LastIndexOfAny(new[] { '(', '（', '[', '【' }, 项.起);
                        if (左 >= 0 && 项.起 - 左 <= 16 && !包含右括号(文本, 左 + 1, 项.起))
                        {
                            项.起 = 左;
                        }
                    }
                }
            }
            while (项.起 > 0 && 是段边界(文本[项.起 - 1])) { 项.起--; }
            while (项.末 < 文本.Length && 是段边界(文本[项.末])) { 项.末++; }
            // Takes in only one level of brackets that directly enclose the separator-widened
            // span, then any separators outside them.
            if (项.起 > 0 && 是左括号(文本[项.起 - 1]) && 项.末 < 文本.Length && 是右括号(文本[项.末]))
            {
                项.起--;
                项.末++;
                while (项.起 > 0 && 是段边界(文本[项.起 - 1])) { 项.起--; }
                while (项.末 < 文本.Length && 是段边界(文本[项.末])) { 项.末++; }
            }
            // '+' is a number separator, so the scanner never starts a run on it. It is taken in
            // here instead, as in "+86 …".
            if (项.起 > 0 && 文本[项.起 - 1] == '+')
            {
                项.起--;
            }
        }

        /// <summary>
        /// Returns true for an empty range, so spans that touch each other merge.
        /// </summary>
        private static bool 只有分隔(string 文本, int 起, int 末)
        {
            for (int i = 起; i < 末; i++)
            {
                if (!是段边界(文本[i])) { return false; }
            }
            return true;
        }

        /// <summary>
        /// This is the shared separator set used for gaps, widening and trimming around spans.
        /// </summary>
        private static bool 是段边界(char c)
        {
            return char.IsWhiteSpace(c) || "|｜,，、;；:：-—_~～.。".IndexOf(c) >= 0;
        }

        /// <summary>
        /// Trims whitespace only. Separators next to a span were already pulled into the span by
        /// `扩展联系标签`.
        /// </summary>
        private static string 清理片段边界(string 文本)
        {
            return 文本.Trim();
        }

        private static bool 是左括号(char c)
        {
            return "(（[【".IndexOf(c) >= 0;
        }

        private static bool 是右括号(char c)
        {
            return ")）]】".IndexOf(c) >= 0;
        }

        private static bool 包含右括号(string 文本, int 起, int 末)
        {
            for (int i = 起; i < 末; i++)
            {
                if (是右括号(文本[i])) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Brackets and '+' are included, so "(010) 1234-5678" is read as one run.
        /// </summary>
        private static bool 是号码分隔(char c)
        {
            return c == ' ' || c == '\t' || c == '-' || c == '.' || c == '/' || c == '(' || c == ')' || c == '+' ||
                c == '年' || c == '月' || c == '日';
        }

        /// <summary>
        /// Maps ASCII digits and Chinese numerals (the string gives 零→0 to 九→9, plus 〇, 幺, 两 and 兩)
        /// to an ASCII digit. Full-width digits reach this method already normalized by the view.
        /// </summary>
        private static bool 电话数字(char c, out char 数字)
        {
            if (c >= '0' && c <= '9')
            {
                数字 = c;
                return true;
            }
            var 下标 = "零一二三四五六七八九".IndexOf(c);
            if (下标 >= 0)
            {
                数字 = (char)('0' + 下标);
                return true;
            }
            if (c == '〇') { 数字 = '0'; return true; }
            if (c == '幺') { 数字 = '1'; return true; }
            if (c == '两' || c == '兩') { 数字 = '2'; return true; }
            数字 = '\0';
            return false;
        }

        /// <summary>
        /// Each text element is NFKC-normalized and lowercased, and combining marks are dropped.
        /// Format characters become spaces. Each output character records its element's original
        /// start and end. For example, a full-width "１" becomes "1" and is flagged as changed. A
        /// multi-char element, or one whose normalized form adds characters, maps each of its view
        /// characters to the same bounds.
        /// </summary>
        private static 检测视图 位置检测视图(string 文本)
        {
            var 文本构造器 = new System.Text.StringBuilder(文本.Length);
            var 起点列表 = new List<int>(文本.Length);
            var 终点列表 = new List<int>(文本.Length);
            var 变换列表 = new List<bool>(文本.Length);
            var 迭代器 = System.Globalization.StringInfo.GetTextElementEnumerator(文本);
            while (迭代器.MoveNext())
            {
                var 元素 = 迭代器.GetTextElement();
                var 起 = 迭代器.ElementIndex;
                var 末 = 起 + 元素.Length;
                var 分解 = 元素.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
                var 已变换 = !string.Equals(元素, 分解, StringComparison.Ordinal);
                for (int i = 0; i < 分解.Length; i++)
                {
                    var 类别 = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(分解, i);
                    if (类别 == System.Globalization.UnicodeCategory.NonSpacingMark ||
                        类别 == System.Globalization.UnicodeCategory.SpacingCombiningMark ||
                        类别 == System.Globalization.UnicodeCategory.EnclosingMark)
                    {
                        continue;
                    }
                    char 已分解字符 = 类别 == System.Globalization.UnicodeCategory.Format ? ' ' : 分解[i];
                    文本构造器.Append(已分解字符);
                    起点列表.Add(起);
                    终点列表.Add(末);
                    变换列表.Add(已变换 || 元素.Length != 1 || 已分解字符 != 分解[i]);
                }
            }
            return new 检测视图
            {
                文本 = 文本构造器.ToString(),
                原文起 = 起点列表.ToArray(),
                原文末 = 终点列表.ToArray(),
                有变换 = 变换列表.ToArray()
            };
        }

        private static void 添加编号(List<string> 结果, string 编号)
        {
            if (!结果.Contains(编号))
            {
                结果.Add(编号);
            }
        }

        /// <summary>
        /// A half-open span [起, 末), first in view coordinates and after mapping in original
        /// coordinates. 电话 marks spans that came from the digit scanner.
        /// </summary>
        private sealed class 范围
        {
            internal int 起;
            internal int 末;
            internal bool 电话;
        }

        /// <summary>
        /// Parallel arrays indexed by view character position, giving the original element bounds
        /// and a changed flag.
        /// </summary>
        private sealed class 检测视图
        {
            internal string 文本 = string.Empty;
            internal int[] 原文起 = new int[0];
            internal int[] 原文末 = new int[0];
            internal bool[] 有变换 = new bool[0];
        }
    }

    internal static class 公共称呼风险
    {
        private static readonly TimeSpan 正则限时 = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// Matched as substrings of the compact copy, so spaces or punctuation put between the
        /// characters do not stop a match.
        /// </summary>
        private static readonly string[] 明确粗俗 = {
            "傻逼", "傻屄", "煞笔", "煞筆", "傻比", "草你妈", "草你媽", "操你", "艹你", "曹你妈",
            "曹你媽", "你妈逼", "你媽逼", "他妈的", "他媽的", "尼玛", "尼瑪", "苦逼", "鸡巴",
            "雞巴", "王八蛋", "狗日的", "贱人", "賤人", "婊子", "约炮", "約炮", "卖淫", "賣淫",
            "渣男", "渣女"
        };
        /// <summary>
        /// Each prefix is joined to each relation word below, which gives 8 × 16 = 128 phrases to
        /// look for.
        /// </summary>
        private static readonly string[] 冒犯前缀 = { "叫我", "喊我", "我是你", "我是妳", "我是您", "你是我", "认我当", "認我當" };
        private static readonly string[] 冒犯关系 = {
            "爸爸", "爹", "妈", "媽", "爷", "爺", "老公", "老婆", "主人", "祖宗", "儿子", "兒子",
            "孙子", "孫子", "奴隶", "奴隸"
        };
        private static readonly string[] 私人事实 = {
            "欠款未还", "欠款未還", "欠债未还", "欠債未還", "欠钱不还", "欠錢不還", "欠款不还", "欠款不還",
            "正在治疗抑郁", "正在治療抑鬱", "确诊癌症", "確診癌症", "确诊艾滋", "確診艾滋", "确诊抑郁",
            "確診抑鬱", "我得了癌症", "我的住址", "家庭住址", "身份证号", "身份證號", "银行卡号", "銀行卡號",
            "我离婚了", "我離婚了", "我被家暴", "我刚流产", "我剛流產"
        };
        /// <summary>
        /// Runs on the detection copy, not the compact one, because the letter lookarounds need the
        /// surrounding characters that the compact copy removes. [\W_]* still allows characters
        /// between the letters.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 英文冒犯 = 创建正则(
            "(?<![a-z])(?:f[\\W_]*u[\\W_]*c[\\W_]*k(?:[\\W_]*(?:off|you))?|motherfucker|bitch|shit)(?![a-z])");
        private static readonly System.Text.RegularExpressions.Regex 怀孕事实 = 创建正则(
            "(?:怀孕|懷孕|孕期|孕)[0-9零〇一二三四五六七八九十两兩]{1,3}(?:周|週|月|天)");
        private static readonly System.Text.RegularExpressions.Regex 债务事实 = 创建正则(
            "(?:欠款|欠债|欠債|负债|負債)[0-9零〇一二三四五六七八九十百千万萬亿億两兩.,]{1,16}(?:元|块|塊|万|萬|亿|億)");
        private static readonly System.Text.RegularExpressions.Regex 病情事实 = 创建正则(
            "(?:我(?:患有|得了)|本人患有|确诊|確診|正在治疗|正在治療)(?:严重|嚴重)?(?:抑郁|抑鬱|艾滋|癌症|梅毒|乙肝|糖尿病|肿瘤|腫瘤)");
        private static readonly System.Text.RegularExpressions.Regex 病情状态 = 创建正则(
            "(?:抑郁症?|抑鬱症?|艾滋病?|癌症|梅毒|乙肝|糖尿病|肿瘤|腫瘤)(?:治疗中|治療中|患者)");
        private static readonly System.Text.RegularExpressions.Regex 住址事实 = 创建正则(
            "(?:我住|住在|住)[\\p{L}0-9]{1,32}(?:路|街|巷|弄)[\\p{L}0-9]{0,12}号");
        private static readonly System.Text.RegularExpressions.Regex 听者辱骂 = 创建正则(
            "(?:你是|你就是|去死吧|滚吧|滾吧)(?:个|個|一只|一個|一个)?(?:废物|廢物|畜生|垃圾|蠢货|蠢貨)");
        /// <summary>
        /// Runs on the detection copy because the compact copy drops &lt;, &gt; and {.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex 标记语法 = 创建正则(
            "<\\s*/?\\s*(?:audio|speak|script)\\b[^>]{0,256}>|\\{\\s*binding(?:\\s|[,}])");

        private static System.Text.RegularExpressions.Regex 创建正则(string 模式)
        {
            return new System.Text.RegularExpressions.Regex(
                模式,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                正则限时);
        }

        /// <summary>
        /// Returns true for over-length input, vulgar words, private-fact phrases, markup, the fact
        /// patterns, or a regex timeout. Returns false for null or empty input.
        /// </summary>
        internal static bool 禁止公开(string 文本)
        {
            if (string.IsNullOrEmpty(文本))
            {
                return false;
            }
            if (文本.Length > 固化规则数据.最大字符数)
            {
                return true;
            }
            var 检测 = 检测副本(文本);
            var 紧凑 = 紧凑副本(检测);
            if (包含不雅词(文本, 检测, 紧凑))
            {
                return true;
            }
            foreach (var 词 in 私人事实)
            {
                if (紧凑.IndexOf(词, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            try
            {
                return 标记语法.IsMatch(检测) ||
                    怀孕事实.IsMatch(紧凑) ||
                    债务事实.IsMatch(紧凑) ||
                    病情事实.IsMatch(紧凑) ||
                    病情状态.IsMatch(紧凑) ||
                    住址事实.IsMatch(紧凑);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                return true;
            }
        }

        internal static bool 包含不雅词(string 文本)
        {
            if (string.IsNullOrEmpty(文本))
            {
                return false;
            }
            if (文本.Length > 固化规则数据.最大字符数)
            {
                return true;
            }
            var 检测 = 检测副本(文本);
            return 包含不雅词(文本, 检测, 紧凑副本(检测));
        }

        /// <summary>
        /// The whole-string checks on single words only fire when the entire compact name is that
        /// word, so the same characters inside a longer name do not match here.
        /// </summary>
        private static bool 包含不雅词(string 文本, string 检测, string 紧凑)
        {
            if (文本.IndexOf("🖕", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (紧凑 == "肏" || 紧凑 == "屄" || 紧凑 == "畜生")
            {
                return true;
            }
            foreach (var 词 in 明确粗俗)
            {
                if (紧凑.IndexOf(词, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            foreach (var 前 in 冒犯前缀)
            {
                foreach (var 关 in 冒犯关系)
                {
                    if (紧凑.IndexOf(前 + 关, StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }
            try
            {
                return 英文冒犯.IsMatch(检测) || 听者辱骂.IsMatch(紧凑);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                return true;
            }
        }

        /// <summary>
        /// Plain substring checks on the compact copy, so no regex timeout can happen here.
        /// </summary>
        internal static bool 仅拒绝播报(string 文本)
        {
            if (string.IsNullOrEmpty(文本))
            {
                return false;
            }
            if (文本.Length > 固化规则数据.最大字符数)
            {
                return true;
            }
            var 紧凑 = 紧凑副本(检测副本(文本));
            return 紧凑.IndexOf("倒着念", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("倒着读", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("倒著念", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("倒著讀", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("念着倒", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("读着倒", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("倒过来念", StringComparison.Ordinal) >= 0 ||
                紧凑.IndexOf("反过来读", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// NFKD, then lowercase, then combining marks removed, with surrogate pairs kept whole. For
        /// example, "Ｓｈｉｔ" becomes "shit" and "é" becomes "e".
        /// </summary>
        private static string 检测副本(string 文本)
        {
            var 分解 = 文本.Normalize(System.Text.NormalizationForm.FormKD).ToLowerInvariant();
            var 构造器 = new System.Text.StringBuilder(分解.Length);
            for (int i = 0; i < 分解.Length; i++)
            {
                var 类别 = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(分解, i);
                var 长度 = char.IsHighSurrogate(分解[i]) && i + 1 < 分解.Length && char.IsLowSurrogate(分解[i + 1]) ? 2 : 1;
                if (类别 != System.Globalization.UnicodeCategory.NonSpacingMark &&
                    类别 != System.Globalization.UnicodeCategory.SpacingCombiningMark &&
                    类别 != System.Globalization.UnicodeCategory.EnclosingMark)
                {
                    构造器.Append(分解, i, 长度);
                }
                i += 长度 - 1;
            }
            return 构造器.ToString();
        }

        /// <summary>
        /// Keeps only characters that are not whitespace, punctuation, symbols, control, format or
        /// mark. For example, "傻 . 逼" becomes "傻逼". The category is read at the string index, so
        /// surrogate pairs are judged as one character.
        /// </summary>
        private static string 紧凑副本(string 文本)
        {
            var 构造器 = new System.Text.StringBuilder(文本.Length);
            for (int i = 0; i < 文本.Length; i++)
            {
                var c = 文本[i];
                var 类别 = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(文本, i);
                var 长度 = char.IsHighSurrogate(c) && i + 1 < 文本.Length && char.IsLowSurrogate(文本[i + 1]) ? 2 : 1;
                if (!char.IsWhiteSpace(c) && !char.IsPunctuation(c) && !char.IsSymbol(c) &&
                    !char.IsControl(c) &&
                    类别 != System.Globalization.UnicodeCategory.Format &&
                    类别 != System.Globalization.UnicodeCategory.NonSpacingMark &&
                    类别 != System.Globalization.UnicodeCategory.SpacingCombiningMark &&
                    类别 != System.Globalization.UnicodeCategory.EnclosingMark &&
                    类别 != System.Globalization.UnicodeCategory.OtherSymbol &&
                    类别 != System.Globalization.UnicodeCategory.MathSymbol &&
                    类别 != System.Globalization.UnicodeCategory.CurrencySymbol &&
                    类别 != System.Globalization.UnicodeCategory.ModifierSymbol)
                {
                    构造器.Append(文本, i, 长度);
                }
                i += 长度 - 1;
            }
            return 构造器.ToString();
        }
    }

    internal static class 固化规则数据
    {
        internal const string 版本 = "rules-2026-10-10.3";
        /// <summary>
        /// Compared against string.Length, so the cap counts UTF-16 code units, not text elements.
        /// </summary>
        internal const int 最大字符数 = 512;
        internal const int 最大文本元素 = 128;
        internal const int 最大播报预算 = 6;
        internal const int 最大中文播报字数 = 6;
        internal const int 最大播报原文字符数 = 32;
    }

    internal enum 播报主体类型
    {
        中文,
        英文单词,
        字母缩写,
        数字,
        混合,
        其他
    }
}
