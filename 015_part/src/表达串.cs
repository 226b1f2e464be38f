/*
 * Holds a grammar as a static list of named rules, parses text against it with an iterative
 * backtracking parser, and turns the resulting tree back into rules. A rule (命名串组) has
 * alternatives (串), and each alternative is a sequence of elements (串子) that are either a
 * character range or a reference to another rule. 比对 triggers the static constructor that builds a
 * built-in grammar of statements shaped like name=expression;. It parses the input with the rule
 * named 语句串, clears the list, then walks the tree with 解析结果处理 so each statement defines or
 * replaces a rule in that same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public class 表达串
{
    /// <summary>
    /// Shared registry of every rule. Lookups take the first group whose name matches, so a group
    /// whose name is set to null drops out of lookups, while elements already referring to it keep
    /// that reference.
    /// </summary>
    public static List<命名串组> list = new List<命名串组>(20);
    /// <summary>
    /// One named rule; the parser tries its alternatives in 同名串 in list order.
    /// </summary>
    public class 命名串组
    {
        /// <summary>
        /// Runs once, before the type is first used. 添加 with names adds each name as a separate
        /// one-element alternative, 添加串 adds one alternative that is the whole sequence, and 添加
        /// with characters adds a character-range alternative. Referenced names are created on
        /// demand, so 字符区间表达式 can use 引号 and 字 before they are defined.
        /// </summary>
        static 命名串组()
        {
            添加("标识符", "字符");
            命名串组.添加串("字符区间表达式",
                    "引号", "字", "减号", "字", "引号");
            命名串组.添加串("标识符", "字符", "标识符");
            命名串组.添加串("表达式", "表达值", "连接符", "表达式");
            添加("表达式", "串表达式");
            命名串组.添加串("串表达式", "表达值", "加号", "串表达式");
            添加("串表达式", "表达值");
            命名串组.添加串("标识符语句", "标识符", "等号", "表达式");
            // An inclusive character range. The one-character form below, such as 等号 with '=',
            // leaves max at 0, which 范围 treats as an exact match.
            添加("字符", '¡', '￮');
            // The range 'A' to 'z' also covers the ASCII punctuation between the two letter
            // blocks, such as '[' and '_'.
            添加("字符", 'A', 'z');
            添加("等号", '=');
            添加("加号", '+');
            添加("减号", '-');
            添加("或号", '|');
            添加("分号", ';');
            添加("连接符", "加号", "或号");
            添加("引号", '\'');
            // With max nonzero, this range covers every char value from 0 to 0xFFFF, so 字 matches
            // any single character, quotes included.
            添加("字", '\0', (char)0xffff);
            命名串组.添加串("字符值", "引号", "字", "引号");
            添加("语句", "标识符语句", "分号");
            命名串组.添加串("语句串", "语句", "语句串");
            添加("语句串", "语句");
            添加("表达值", "标识符", "字符值", "字符区间表达式");
        }
        /// <summary>
        /// Alternatives of this rule. It is empty for a rule that has only been created by
        /// reference so far.
        /// </summary>
        public List<串> 同名串 = new List<串>();
        /// <summary>
        /// Grammar text written in the notation the built-in rules parse: name=expression, '+' to
        /// join, '|' between alternatives, quoted single characters and quoted a-b ranges.
        /// </summary>
        public const string 自描述文法 = @"
字节=' -￮'
字符值='''+字节+'''
字符='A-z'|'¡-￮'
标识符=字符+标识符|字符;
字符区间表达式='''+字节+'-'+字节+'''
表达值=标识符|字符值|字符区间表达式;
串表达式=表达值+'+'+串表达式|表达值;
连接符='|'|'+'
表达式=表达值+连接符+表达式|串表达式;
标识符语句=标识符+'='+表达式;
空语句=';'
语句=标识符语句|空语句;
语句串=语句+语句串|语句;
";
        /// <summary>
        /// A second grammar text in the same notation, describing digit strings and expressions
        /// built from +, -, * and /.
        /// </summary>
        public const string 数值表达式 =@"数字='0-9'
整数=数字+整数|数字;
数值=整数|字符值;
加减符='+'|'-'
乘除符='*'|'/'
加减表达式=数值+加减符+加减表达式|数值;
数值表达式=加减表达式+乘除符+数值表达式|加减表达式;";
        /// <summary>
        /// 枚举0(包括)至65535(独占)的所有字符
        /// </summary>
        public static unsafe string 枚举所有字符()
        {
            // The index equals the character code. The loop stops at 65534, so slot 65535 keeps
            // its default '\0', and the char counter never has to pass 0xFFFF.
            var charss = new char[65536];
            fixed (char* str = charss)
            {
                for (char c = (char)0;
                    c < 65535;
                    c++)
                {
                    str[c] = c;
                }
            }
            return new string(charss);
        }
        /// <summary>
        /// Reset by 比对 and printed in its result.
        /// </summary>
        public static int 命中计数;

        /// <summary>
        /// Walks the children of one parse-tree node in order, exposing the source text each child
        /// spans, and turns statement and expression subtrees into rules. Nested nodes get their
        /// own instance through 步入当前子解析处理, so each level tracks only one node's children.
        /// </summary>
        public class 解析结果处理
        {
            public string 源码;
            public 解析树 解析树;
            public 解析树 当前子树;
            /// <summary>
            /// Index of the child that Next will take.
            /// </summary>
            private int 当前子树索引;
            /// <summary>
            /// Source offset where the current child starts, which is the previous child's end.
            /// </summary>
            private int 当前符号索引;
            private string 当前符号
            {
                // Runs from the child's start to its end; start 4 and end 9 give the five
                // characters at offsets 4 through 8.
                get => 源码.Substring(当前符号索引, 现行符号长度); 
            }
            private int 现行符号长度
            {
                get => 当前子树.end-当前符号索引;
            }
            /// <summary>
            /// Children are contiguous, so the new start is the old child's end. Returns false
            /// without moving when no child is left, and callers use that to detect the last
            /// element of a right-recursive list.
            /// </summary>
            public bool Next()
            {
                if (当前子树索引>=this.解析树.子树.Count)
                    return false;

                当前符号索引 = 当前子树.end;
                this.当前子树 = this.解析树.子树[当前子树索引];
                当前子树索引++;
                return true;
            }

            /// <summary>
            /// Expects to sit on the 标识符 child of an 标识符语句. It reads the name, skips '=' to reach
            /// the 表达式 child, and builds the rule's alternatives from it.
            /// </summary>
            public bool 执行标识符语句()
            {
                var 标识符 = 当前符号;
                Next();
                Next();
                var 组 = this.步入当前子解析处理().生成表达式();
                var 命名串 = list.Find(item => item.name == 标识符);
                // A rule that was only referenced so far is filled in place, so earlier references
                // see its new alternatives. A rule that already has alternatives loses its name so
                // lookups skip it, and a new group takes the name; elements built earlier still
                // point at the old group.
                if (命名串 == null)
                    命名串 = 添加(标识符);
                else
                {
                    if (命名串.同名串.Count != 0)
                    {
                        命名串.name = null;
                        命名串 = 添加(标识符);
                    }

                }
                命名串.同名串 = 组;
                return true;
            }
            /// <summary>
            /// The dummy current node ends at this child's start, so the first Next inside gives
            /// the first grandchild the right start offset. The walker is returned already
            /// positioned on that grandchild.
            /// </summary>
            private 解析结果处理 步入当前子解析处理()
            {
                var index = 当前符号索引;
                解析结果处理 子解析结果 = new 解析结果处理() {
                    源码 = 源码, 解析树 = 当前子树, 当前子树 = new 解析树() { end = index},
                    当前符号索引 = 当前符号索引
                };
                子解析结果.Next();
                return 子解析结果;
            }
            /// <summary>
            /// Turns an expression node into a list of alternatives, each a 串, with the shape
            /// chosen by the name of the current child.
            /// </summary>
            private List<串> 生成表达式()
            {
                List<串> 组 = new List<串>();
                if (this.当前子树.name == "表达值")
                {
                    var 子解析结果 = 当前子生成();
                    var 串 = new 串(子解析结果);
                    组.Add(串);
                    // A lone value gives a single one-element alternative.
                    if (Next() == false) return 组;
                    var 符号串 = this.当前符号;
                    Next();
                    var 子表达式组 = this.步入当前子解析处理().生成表达式();
                    // '+' glues the first alternative of the rest onto this value, while '|' keeps
                    // them apart, so '+' binds tighter. For a+b|c the rest b|c gives [b],[c], and
                    // [b] is merged into [a], which yields [a,b] and [c].
                    if (符号串 == "+")
                    {
                        串.AddRange(子表达式组[0]);
                        子表达式组.RemoveAt(0);
                    }
                    组.AddRange(子表达式组);
                }
                else if (this.当前子树.name == "串表达式")
                {
                    var 串 = new 串();
                    组.Add(串);
                    this.步入当前子解析处理().处理串表达式(串);
                }
                else if (this.当前子树.name == "两值或表达式")
                {
                    // Takes the first and third children, skipping the separator between them, as
                    // two single-element alternatives.
                    var 子 = 步入当前子解析处理();
                    var 子子 = 子.当前子生成();
                    组.Add(new 串(子子));
                    子.Next();
                    子.Next();
                    子子 = 子.当前子生成();
                    组.Add(new 串(子子));
                }
                else if (this.当前子树.name == "两值串表达式")
                {
                    // Uses the same three-child shape, but both values go into one sequence.
                    var 串 = new 串();
                    组.Add(串);
                    var 子 = 步入当前子解析处理();
                    var 子子 = 子.当前子生成();
                    串.Add(子子);
                    子.Next();
                    子.Next();
                    子子 = 子.当前子生成();
                    串.Add(子子);
                }
                else if (this.当前子树.name == "或表达式")
                {
                    // Each or-branch becomes its own alternative.
                    步入当前子解析处理().处理或表达式(组);
                }
                else
                    throw new Exception();
                // Any node name not handled above throws before this point.
                return 组;
            }
            /// <summary>
            /// Reads the first child as a '+' sequence and adds it as one alternative. When more
            /// children follow, it skips the separator and recurses into the rest of the list.
            /// </summary>
            private void 处理或表达式(List<串> 组)
            {
                串 串 = new 串();
                步入当前子解析处理().处理串表达式(串);
                组.Add(串);
                if (Next() == false) return;
                Next();//丢弃
                步入当前子解析处理().处理或表达式(组);
            }
            /// <summary>
            /// Appends each value of a right-recursive value, '+', rest list to 串, until a node has
            /// no further child.
            /// </summary>
            private void 处理串表达式(串 串)
            {
                var 子解析结果 = this.当前子生成();
                串.Add(子解析结果);
                if (Next() == false) return;
                Next();//丢弃+
                步入当前子解析处理().处理串表达式(串);
            }
            /// <summary>
            /// Works like the 表达值 branch of 生成表达式, but writes the first value into the given 串 and
            /// adds every resulting alternative to 组.
            /// </summary>
            private void 处理复合表达式(List<串> 组, 串 串)
            {
                var 子解析结果 = this.当前子生成();
                串.Add(子解析结果);
                Next();
                var 符号串 = this.当前符号;
                Next();
                var 子表达式组 = this.步入当前子解析处理().生成表达式();
                if (符号串 == "+")
                {
                    串.AddRange(子表达式组[0]);
                    子表达式组.RemoveAt(0);
                }
                else if (符号串 == "|")
                {
                }
                组.AddRange(子表达式组);
            }
            /// <summary>
            /// Starts on a connector child. '+' appends the following value to 串, '|' adds it as a
            /// new alternative, and any other connector text throws.
            /// </summary>
            private void 处理连接符表达式(List<串> 组, 串 串)
            {
                var 符号串 = this.当前符号;
                Next();
                var 子解析结果 = this.当前子生成();
                if (符号串 == "+")
                {
                    串.Add(子解析结果);
                }
                else if (符号串 == "|")
                {
                    组.Add(new 串(子解析结果));
                }
                else
                    throw new Exception("连接符错误");
                步入当前子解析处理().处理连接符表达式(组, 串);
            }
            /// <summary>
            /// Turns one value node into an element. A name becomes a reference to the rule of that
            /// name, created if needed; a quoted character or range becomes a terminal.
            /// </summary>
            private 串子 当前子生成()
            {
                var 子解析结果 = 步入当前子解析处理();
                串子 表达式;
                var name = 子解析结果.当前子树.name;
                if (name == "标识符")
                {
                    var 标识符 = 表达串.查找命名串或添加(子解析结果.当前符号);
                    表达式 = new 串子(标识符);
                }
                else if (name == "字符值" || name == "字符区间表达式")
                {
                    // The children here are quote, character, then '-', character and quote for a
                    // range. 'a-z' gives min 'a' and max 'z', while 'a' gives min 'a' and max 0,
                    // an exact match.
                    var 子 = 子解析结果.步入当前子解析处理();
                    子.Next();
                    char min = 子.当前符号[0];
                    char max;
                    if (name == "字符区间表达式")
                    {
                        子.Next();//-
                        子.Next();//字
                        max = 子.当前符号[0];
                    }
                    else
                        max = (char)0;
                    表达式 = new 串子(min, max);
                }
                else
                {
                    // For any other name, it descends through nodes that have a single child. A
                    // quote followed by a one-character child yields a terminal from that
                    // character; otherwise the loop ends and the exception below is thrown.
                    var 子 = 子解析结果;
                    //检理已选定子树是否为子解析是为直通
                    while (子.解析树.子树.Count == 1)
                    {
                        子 = 子.步入当前子解析处理();
                        if (子.现行符号长度 == 1)
                            if (子.当前符号[0] == '\'')
                            {
                                子.Next();
                                if (子.现行符号长度 == 1)
                                {
                                    char max = (char)0;
                                    char min = 子.当前符号[0];
                                    if (子.当前符号[0] == '\'')
                                    {

                                    }
                                    else if (子.当前子树.name[0] == '-')
                                    {
                                        子.Next();
                                        子.Next();
                                        max = 子.当前符号[0];
                                    }
                                    return new 串子(min, max);
                                }
                            }
                    }
                    throw new Exception("表达式表达值");
                }
                return 表达式;
            }
            /// <summary>
            /// Expects to sit on the 语句 child of a 语句串 node. It runs the statement when its first
            /// child is an 标识符语句, then recurses into the trailing 语句串 child if there is one, so
            /// statements take effect in source order.
            /// </summary>
            internal void 执行语句串()
            {
                var 子 = 步入当前子解析处理();
                if(子.当前子树.name == "标识符语句")
                    子.步入当前子解析处理().执行标识符语句();
                if (this.Next())
                {
                    var 子语句串 = 步入当前子解析处理();
                    子语句串.执行语句串();
                }
                return ;
            }
        }
        /// <summary>
        /// One alternative: a sequence of elements that must match one after another.
        /// </summary>
        public class 串: List<串子>
        {
            public List<串子> list;

            public 串(params 串子[] 原子表达)
            {
                this.AddRange(原子表达);
            }
            /// <summary>
            /// Sums the minimum lengths from index s to the end; a reference followed by two
            /// terminals gives the reference's minimum plus 2.
            /// </summary>
            private int 求剩余对应最小字符长度(int s)
            {
                var i = 0;
                for (int 余 = s; 余 < this.Count; 余++)
                {
                    i += this[余].求对应最小字符长度();
                }
                return i;
            }
            internal int 求对应最小字符长度() => 求剩余对应最小字符长度(0);


            private enum 返回值
            {
                真, 假, 指定位置字符不对
            }
            /// <summary>
            /// 当前解析串
            /// </summary>
            public class 解析器
            {
                /// <summary>
                /// 上一级的解析串（当解析串数量==cnt时返回上一级）
                /// 直至当解析串==传入命名串组
                /// </summary>
                private 解析器 父解析器;
                /// <summary>
                /// Sequence this frame matches.
                /// </summary>
                public 串 本串;
                /// <summary>
                /// Next element of 本串 to match. Once a nonterminal is entered, it already points
                /// past that element.
                /// </summary>
                private int 当前串子索引;
                /// <summary>
                /// Offset where the nonterminal being entered starts; each new alternative of that
                /// rule reloads 源码i from it.
                /// </summary>
                private int 起始源码i;
                /// <summary>
                /// Gets one child per matched element. Its end is a limit while matching and
                /// becomes the real end once the sequence completes.
                /// </summary>
                public 解析树 解析树;
                /// <summary>
                /// Wraps the rule in a one-element sequence under a root whose limit is the whole
                /// source, so success requires the rule to cover every character. Returns the
                /// rule's node, or null when no combination of alternatives does.
                /// </summary>
                public static 解析树 解析(命名串组 命名串, string 源码)
                {
                    var 串 = new 串(new 串子(命名串));
                    var 解析树 = new 解析树() { end = 源码.Length, name = "根", 子树 = new List<解析树>() };
                    var 解析器 = new 解析器() { 本串 = 串, 解析树 = 解析树 };
                    if (解析(源码, 解析器, 执行位置.终止))
                        return 解析树.子树[0];
                    return null;
                }
                /// <summary>
                /// 解析器的执行可情况以栈的形式:
                /// 循环栈(检理在非的同名串循环) + 恢复栈(在给定条件恢复) + 原路栈(一路解析到终点的栈) + 父解析器
                /// 循环栈用于检理最长匹配 循环结束前, 修改 源码i为循环起始位置 
                /// 恢复栈跳转至父解析器(也遵从总的执行规则的只有原路栈)
                /// </summary>
                private class 堆栈信息
                {
                    /// <summary>
                    /// Tells 回溯 what to do when the entry is popped: a completed child (串尾), a
                    /// pending alternative loop (非的同名串循环), or the bottom (终止).
                    /// </summary>
                    public 执行位置 返回位置;
                    /// <summary>
                    /// Frame to resume.
                    /// </summary>
                    public 解析器 解析器;
                }
                /// <summary>
                /// Meaning of the top 恢复栈 entry; the variable 返回位置 holds it while that entry is on
                /// top.
                /// </summary>
                public enum 执行位置
                {
                    终止,
                    串尾,
                    非的同名串循环,
                    非的同名串外挂标识符返回,
                }
                /// <summary>
                /// States of the loop in 解析; each case sets the next one.
                /// </summary>
                private enum 解析步骤
                {
                    匹配,
                    进入同名串,
                    下一同名串,
                    撤销串子,
                    解析不通过,
                    回溯,
                }
                /// <summary>
                /// 解析平成树
                /// 平成树是指, 只存组成串的子串结构, 
                /// 不规定由组成数那种连接符, 只规定区间表达式这样的特殊表达符
                /// 由于必须按照特定顺序, 所以 平成树同时只插入一个, 在串表达式解析成功后插入,
                /// 解析树的节点可能重复, 用遍历地址的方式存储
                /// </summary>
                public static bool 解析(string 源码, 解析器 当前, 执行位置 返回位置)
                {
                    // Runs depth-first with explicit stacks instead of recursion. Entering a rule
                    // pushes a restore entry and four ints onto 循环栈. A completed child sequence
                    // returns to the parent frame, and 回溯 unwinds until it reaches a loop entry,
                    // then tries that rule's next alternative. 真 holds the outcome; once it is
                    // true, every loop entry unwinds without retrying.
                    var 源码i = 0;
                    解析树 子解析树 = null;
                    串子 指定串子 = null;
                    bool 真 = false;
                    var 跳终点 = 0;
                    var 当前串子索引 = 0;
                    Stack<堆栈信息> 恢复栈 = new Stack<堆栈信息>(1011);
                    Stack<int> 循环栈 = new Stack<int>(1282);
                    var 步骤 = 解析步骤.匹配;
                    while (true)
                    {
                        switch (步骤)
                        {
                            case 解析步骤.匹配:
                                {
                                    // Every element of this sequence has matched.
                                    if (当前.当前串子索引 == 当前.本串.Count)
                                    {
                                        // At the root, success means the match ends exactly at the
                                        // source end. Either way 回溯 runs, and a false result makes
                                        // it try other alternatives.
                                        if (当前.父解析器 == null)
                                        {
                                            //判断是否解析完成
                                            真 = 源码i == 当前.解析树.end;
                                            步骤 = 解析步骤.回溯;
                                            break;
                                        }
                                        // The end changes from the limit to the offset actually
                                        // reached.
                                        当前.解析树.end = 源码i;
                                        // Pushes only when the top entry is not already a
                                        // completed child. Popping that existing entry later still
                                        // leads back to the most recent pending alternative.
                                        if (返回位置 != 执行位置.串尾)
                                        {
                                            恢复栈.Push(
                                                new 堆栈信息()
                                                {
                                                    解析器 = 当前,
                                                    返回位置 = 返回位置
                                                });
                                            返回位置 = 执行位置.串尾;
                                        }
                                        当前 = 当前.父解析器;
                                        break;
                                    }
                                    // The current node's limit is reached, so no element can start
                                    // here.
                                    if (源码i == 当前.解析树.end)
                                    {
                                        步骤 = 解析步骤.解析不通过;
                                        break;
                                    }
                                    //解析规则
                                    指定串子 = 当前.本串[当前.当前串子索引];
                                    当前.当前串子索引++;
                                    子解析树 = new 解析树();
                                    // A terminal consumes one character and records a leaf named
                                    // with that character in quotes, e.g. 'a'.
                                    if (指定串子.终结)
                                    {
                                        当前.解析树.子树.Add(子解析树);
                                        var 字符 = 源码[源码i];
                                        源码i++;
                                        if (指定串子.范围(字符) == false)
                                        {
                                            // The offset is discarded; the next alternative
                                            // entered reloads it from 起始源码i.
                                            源码i = -1;
                                            步骤 = 解析步骤.撤销串子;
                                        }
                                        else
                                        {
                                            子解析树.name = string.Format("'{0}'", 字符);
                                            子解析树.end = 源码i;
                                        }
                                        break;
                                    }
                                    //非终结的匹配规则
                                    var 余 = 当前.本串.Count - 当前.当前串子索引;
                                    跳终点 = 当前.解析树.end;
                                    int 剩余指定串子对应最小字符长度;
                                    if (余 == 0)
                                    {
                                        剩余指定串子对应最小字符长度 = 当前.解析树.end - 源码i;
                                        if (剩余指定串子对应最小字符长度 <= 0)
                                        {
                                            步骤 = 解析步骤.解析不通过;
                                            break;
                                        }

                                    }
                                    else
                                    {
                                        跳终点 = 当前.解析树.end - 余;
                                        if ((跳终点 - 源码i) < 1)//默认一个字符
                                        {
                                            步骤 = 解析步骤.解析不通过;
                                            break;
                                        }
                                        剩余指定串子对应最小字符长度 = 1;
                                    }
                                    子解析树 = new 解析树();
                                    子解析树.name = 指定串子.非.name;
                                    当前.解析树.子树.Add(子解析树);
                                    // Saved so every alternative of this rule restarts at the same
                                    // offset.
                                    当前.起始源码i = 源码i;
                                    子解析树.子树 = new List<解析树>(2);
                                    // Here 当前串子索引 is the local alternative index, not the frame's
                                    // element index.
                                    当前串子索引 = 0;
                                    步骤 = 解析步骤.进入同名串;
                                    break;
                                }
                            case 解析步骤.进入同名串:
                                // The rule's node starts each alternative with the computed limit.
                                子解析树.end = 跳终点;
                                源码i = 当前.起始源码i;
                                // Failure inside this alternative pops this entry and goes to
                                // 下一同名串 for the same rule.
                                恢复栈.Push(new 堆栈信息() { 解析器 = 当前, 返回位置 = 返回位置 });
                                返回位置 = 执行位置.非的同名串循环;
                                // The parent's element index is kept as well: terminals matched
                                // inline after this rule move it on, and the next alternative
                                // puts it back.
                                循环栈.Push(当前.当前串子索引);
                                // A fresh frame matches alternative number 当前串子索引 of the rule and
                                // adds children to the rule's node.
                                当前 = new 解析器() { 父解析器 = 当前, 本串 = 指定串子.非.同名串[当前串子索引], 解析树 = 子解析树 };
                                // The start, the index and the limit are pushed in this order because
                                // 下一同名串 pops them in reverse order. The start is kept because a
                                // later sibling's entry overwrites the parent's 起始源码i.
                                循环栈.Push(源码i);
                                循环栈.Push(当前串子索引);
                                循环栈.Push(跳终点);
                                步骤 = 解析步骤.匹配;
                                break;
                            case 解析步骤.下一同名串:
                                // Pops in the reverse of the push order.
                                跳终点 = 循环栈.Pop();
                                当前串子索引 = 循环栈.Pop();
                                当前.起始源码i = 循环栈.Pop();
                                var 串子位置 = 循环栈.Pop();
                                // After success, the values are popped only to keep 循环栈 balanced
                                // while unwinding.
                                if (真)
                                {
                                    步骤 = 解析步骤.回溯;
                                    break;
                                }
                                // Drops the children added after the rule's own node and restores
                                // the element index to just past the rule, so the retry starts
                                // from the same state. The rule's node stays last and is reused.
                                当前.解析树.子树.RemoveRange(串子位置, 当前.解析树.子树.Count - 串子位置);
                                当前.当前串子索引 = 串子位置;
                                指定串子 = 当前.本串[当前.当前串子索引 - 1];

                                当前串子索引++;
                                // With no alternative left, the rule itself fails in the parent.
                                if (当前串子索引 < 指定串子.非.同名串.Count)
                                {
                                    子解析树 = 当前.解析树.子树[当前.解析树.子树.Count - 1];
                                    步骤 = 解析步骤.进入同名串;
                                }
                                else
                                {
                                    步骤 = 解析步骤.撤销串子;
                                }
                                break;
                            case 解析步骤.撤销串子:
                                // Takes back the failed element: the index moves back one and its
                                // node is removed.
                                当前.当前串子索引 -= 1;
                                当前.解析树.子树.RemoveAt(当前.解析树.子树.Count - 1);
                                步骤 = 解析步骤.解析不通过;
                                break;
                            case 解析步骤.解析不通过:
                                真 = false;
                                步骤 = 解析步骤.回溯;
                                break;
                            case 解析步骤.回溯:
                                {
                                    // Reaching the bottom entry ends the parse with the recorded
                                    // outcome.
                                    if (返回位置 == 执行位置.终止)
                                        return 真;
                                    var 位置 = 返回位置;
                                    var 返回信息 = 恢复栈.Pop();
                                    当前 = 返回信息.解析器;
                                    返回位置 = 返回信息.返回位置;
                                    // A completed-child entry keeps unwinding; a loop entry tries
                                    // the next alternative.
                                    if (位置 == 执行位置.串尾)
                                    {
                                    }
                                    else if (位置 == 执行位置.非的同名串循环)
                                    {
                                        步骤 = 解析步骤.下一同名串;
                                    }
                                    else
                                        throw new Exception("未定义返回位置");
                                    break;
                                }
                        }
                    }
                }

            }
            
        }
        public class 解析结果返回值
        {
            public 解析树 a;
            public int 源码i;
        }
        
        /// <summary>
        /// A terminal when 字符区间 is set; otherwise a reference through 非 to a rule.
        /// </summary>
        public class 串子
        {
            public class 字符范围类
            {
                public char min;
                public char max;
            }

            public 字符范围类 字符区间;
            public bool 终结 => 字符区间 != null;
            public 命名串组 非;
            /// <summary>
            /// Cached minimum length; -1 means not yet computed.
            /// </summary>
            private int 对应最小字符长度 = -1;
            public 串子(char min字符, char max) => 字符区间 =
                    new 字符范围类() { min = min字符, max = max };

            public 串子(命名串组 x) => 非 = x;


            /// <summary>
            /// max 0 means an exact match of min, otherwise an inclusive range; ('a', 0) accepts
            /// only 'a', and ('A', 'z') accepts 'A' through 'z'.
            /// </summary>
            internal bool 范围(char item)
            {
                if (this.字符区间.max == 0)
                    return item == this.字符区间.min;
                return item >= this.字符区间.min && item <= this.字符区间.max;
            }
            /// <summary>
            /// Terminals count 1. A reference that appears in its own rule also counts 1 without
            /// descending; otherwise the rule's minimum is computed once and cached.
            /// </summary>
            internal int 求对应最小字符长度()
            {
                if (非 == null) return 1;
                if (递归())
                {
                    return 1;
                }
                if (this.对应最小字符长度 != -1)
                {
                    return this.对应最小字符长度;
                }
                return this.对应最小字符长度 = 非.求对应最小字符长度();
            }

            /// <summary>
            /// 串子 does not override Equals, so Contains looks for this very object among the
            /// referenced rule's alternatives.
            /// </summary>
            internal bool 递归()
            {
                if (this.非 == null) return false;
                foreach (var item in 非.同名串)
                {
                    if (item.Contains(this))
                        return true;
                }
                return false;
            }

        }
        public 命名串组()
        {
        }
        /// <summary>
        /// Key for lookups in list; null takes a replaced group out of them.
        /// </summary>
        public string name;
        /// <summary>
        /// Returns 0 when there are no alternatives. 1000000 is only the starting value, and the
        /// loop stops at the first alternative of length 1.
        /// </summary>
        private int 求对应最小字符长度()
        {
            if (同名串.Count == 0) return 0;
            var 最小 = 1000000;
            foreach (var 串 in 同名串)
            {
                var 长度 = 串.求对应最小字符长度();
                if (长度 == 1) return 1;
                if (长度 < 最小) 最小 = 长度;
            }
            return 最小;
        }
        /// <summary>
        /// Every element that refers to a rule with exactly one alternative of exactly one element
        /// is replaced by that element, so a reference to 分号 becomes its ';' terminal. The
        /// replacement is the same 串子 object.
        /// </summary>
        public static void 优化解析()
        {
            foreach (var 命名串组 in 表达串.list)
            {
                foreach (var 串 in 命名串组.同名串)
                {
                    for (int i = 0; i < 串.Count; i++)
                    {
                        var item = 串[i];
                        if (item.非 == null) continue;
                        if (item.非.同名串.Count != 1) continue;
                        if (item.非.同名串[0].Count != 1) continue;
                        串[i] = item.非.同名串[0][0];
                    }

                }
            }
        }
        /// <summary>
        /// Adds one alternative to the named rule, made of references to each listed name in order.
        /// </summary>
        private static void 添加串(string name, params string[] 子s)
        {
            var 同名串 = new 串();
            查找命名串或添加(name).同名串.Add(同名串);
            foreach (var item in 子s)
            {
                var 命名串组1 = 查找命名串或添加(item);
                同名串.Add(new 串子(命名串组1));
            }
        }
    }
    /// <summary>
    /// 子树 is null for a matched character and a list for a rule.
    /// </summary>
    public class 解析树
    {
        public string name;
        /// <summary>
        /// Exclusive end offset in the source. The start is the previous sibling's end, or the
        /// parent's start for a first child.
        /// </summary>
        public int end;
        public List<解析树> 子树;
        /// <summary>
        /// Expands only the first child recursively and lists the other children by name only, e.g.
        /// name=[first child text]+second name.
        /// </summary>
        public override string ToString()
        {
            if (this.子树 == null) return name;
            var 子 = this.子树[0].ToString();
            string 子s = name + "=[" + 子 + "]";
            for (int 余 = 1; 余 < 子树.Count; 余++)
            {
                子s += "+" + this.子树[余].name;
            }
            return 子s;
        }
    }
    /// <summary>
    /// Each listed name becomes its own one-element alternative, so 连接符 with 加号 and 或号 means 加号 or
    /// 或号.
    /// </summary>
    private static void 添加(string name, params string[] 子s)
    {
        var 命名串 = 查找命名串或添加(name);
        foreach (var item in 子s)
        {
            var 命名串组1 = 查找命名串或添加(item);
            命名串.同名串.Add(new 命名串组.串(new 命名串组.串子(命名串组1)));
        }
    }
    /// <summary>
    /// Adds one terminal alternative; the default max of 0 means exactly 字符.
    /// </summary>
    private static void 添加(string name, char 字符, char max = (char)0)
    {
        var 命名串 = 查找命名串或添加(name);
        命名串.同名串.Add(new 命名串组.串(new 命名串组.串子(字符, max)));
    }
    /// <summary>
    /// Returns the first group with this name, or a new empty group appended to list.
    /// </summary>
    private static 命名串组 查找命名串或添加(string name)
    {
        var 命名串 = list.Find(item => item.name == name);
        if (命名串 == null)
        {
            命名串 = 添加(name);
        }
        return 命名串;
    }
    /// <summary>
    /// Appends even when the name is taken. 查找命名串或添加 checks first on the usual path, while 执行标识符语句
    /// uses this call to replace a rule.
    /// </summary>
    private static 命名串组 添加(string name)
    {
        var 命名串 = new 命名串组() { name = name };
        list.Add(命名串);
        return 命名串;
    }
    /// <summary>
    /// Parses 源码 with the 语句串 rule, then runs its statements. Returns the counters, the parse time
    /// in milliseconds, and each tree's text followed by '\r'.
    /// </summary>
    public static string 比对(string 源码)
    {
        // With line breaks removed, statement boundaries come only from ';', and a doubled ';'
        // collapses to one.
        源码 = 源码.Replace("\r", "").Replace("\n", "").Replace(";;", ";");
        string 返回 = "";
        Stopwatch sw = new Stopwatch();
        sw.Start();
        var 比对次数 = 0;
        // Writing this static field runs 命名串组's static constructor, so list holds the built-in
        // grammar before the loop reads it.
        命名串组.命中计数 = 0;
        命名串组.解析结果处理 最后行为 = null;
        for (int i = 0; i < list.Count; i++)
        {
            var 命名串 = list[i];
            if (命名串.name != "语句串") continue;

            var 子解析结果 = new 命名串组.解析结果处理()
            {
                源码 = 源码,
                当前子树 = new 解析树()
            };
            // A null tree means the whole source could not be matched, which throws below.
            子解析结果.解析树 = 命名串组.串.解析器.解析(命名串, 源码);
            if (子解析结果.解析树 != null)
            {
                if (命名串.name == "语句串")
                    最后行为 = 子解析结果;
                else if (命名串.name == "标识符语句")
                    if (子解析结果.Next())
                        子解析结果.执行标识符语句();
                返回 += 子解析结果.解析树.ToString() + "\r";

            }
            else
                throw new Exception("解析失败");
        }
        // The timing covers parsing only, not running the statements.
        sw.Stop();
        // The statements build their rules into an empty list instead of mixing them with the
        // built-in grammar. The parse tree is already complete, so clearing does not affect it.
        list.Clear();
        // Moves onto the first 语句 child before executing.
        if (最后行为.Next())
            最后行为.执行语句串();
        return String.Format("缓{0}中{1} ", 比对次数, 命名串组.命中计数) + sw.ElapsedMilliseconds + "mm " + 返回;
    }
    
}
