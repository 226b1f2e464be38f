/*
 * Builds a tree of text pieces with hit counts, used to split input text into known prefixes. Each
 * 文本树 node keeps followers; 添加 reuses a follower with the same word and raises its count, or adds
 * a new one with count 1. Sorting is lazy: reading the list re-sorts it only after a change, by
 * hit count descending and then by word length descending. 拆分添加 inserts every split of a string
 * recursively. 预测列表迭代器 snapshots the root's followers in that order, optionally keeping only those
 * that are prefixes of a given text.
 */
using System;
using System.Collections.Generic;

public partial class 文本统计和预测
{
    //这个是用来统计根据输入的文本，来预测后续内容的类
    //这个类处理输入，统计输入，记录树状文本关系，将单词、词语作为树节点，而且会处理单词和单词的组合
    //单词和单词的组合是通过人为拆封实现的，拆封结果是用户可决定的，意味着可以稍微偏移一个字母的位置来拆封，得到新的结果
    //拆封大概是拆单词和单词的组合，出于简化设计的目的，并不会将拆分工作变成迭代循环，进一步缩减会话需要保存的数据
    private void 输入(string 文本)
    {
        // Null text means every root follower is a candidate.
        var 预测列表 = new 预测列表迭代器(null);
        文本树 当前节点;
        while (文本 != "")
        {
            foreach (var 预测可能性 in 预测列表)
            {
                if (文本.StartsWith(预测可能性))
                {
                    // The first candidate in ranked order that prefixes the text is stripped off.
                    文本 = 文本.Substring(预测可能性.Length);
                    break;
                }
            }
            // Candidates are rebuilt against the remaining text, and only from the root's direct
            // followers.
            预测列表 = new 预测列表迭代器(文本);
        }
        当前节点 = 文本树.根;
    }

    //这是一个文本树类，用于构建树状文本关系
    public class 文本树
    {
        //起始词，按照组合方式拆分的词，是文本树的起始词，文本树的根节点
        public string 词 { get; }
        private List<后续> 排序后列表 { get => 获取后续列表(); }
        public class 后续 { public 文本树 树 { get; set; } public int 命中率 { get; set; } }
        List<后续> 后续列表 = new List<后续>();

        /// <summary>
        /// Cleared by every add or count change; 获取后续列表 re-sorts only while this is false.
        /// </summary>
        bool isSorted = true;
        public 文本树(string 文本)
        {
            词 = 文本;
        }

        //存储输入的结果，结果应该是文本，文本如果重复，就复用原本的节点，而非文本分配新的节点

        //这个添加的效果是，遍历给定的后续用户节点，来获得这个节点的各种后植，在遍历过程中如果没有遍历到，就加入本次遍历用户指定的后植
        public 文本树 添加(string 后)
        {
            var 节点 = 后续列表.Find(x => x.树.词 == 后);
            if (节点 == null)
            {
                节点 = new 后续() { 树 = new 文本树(后), 命中率 = 1 };
                后续列表.Add(节点);
                isSorted = false;
            }
            else
            {
                节点.命中率++;
                isSorted = false;
            }
            return 节点.树;
        }
        //按照命中率降序排序，遍历到最前面的都是高命中率
        public void 排序后续列表()
        {
            if (!isSorted)
            {
                后续列表.Sort((a, b) =>
                {
                    int result = b.命中率.CompareTo(a.命中率);
                    if (result != 0) return result;
                    // Tie-break: with equal counts, "ab" comes before "a", so longer matches are
                    // tried first.
                    return b.树.词.Length.CompareTo(a.树.词.Length);
                });
                isSorted = true;
            }
        }
        //拆分文本未必高效
        public void 拆分添加(string 文本)
        {
            // For "abc", the root gets "a", "ab" and "abc", "a" gets "b" and "bc", and "b" and
            // "ab" each get "c". The number of calls grows exponentially with length, and an empty
            // string adds an empty-word follower.
            for (int i = 1; i < 文本.Length; i++)
            {
                var 前 = 文本.Substring(0, i);
                var 树 = 添加(前);
                var 后 = 文本.Substring(i);
                树.拆分添加(后);
            }
            添加(文本);
        }
        /// <summary>
        /// Shared root for the whole process; its word is null.
        /// </summary>
        public static 文本树 根 = new 文本树(null);

        public List<后续> 获取后续列表()
        {
            排序后续列表();
            return 后续列表;
        }
    }

    private partial class 预测列表迭代器 : IEnumerable<string>
    {
        private readonly List<string> 候选 = new List<string>();
        private int 位置;
        public 预测列表迭代器(string 文本)
        {
            foreach (var 项 in 文本树.根.获取后续列表())
                if (文本 == null || 文本.StartsWith(项.树.词)) 候选.Add(项.树.词);
        }
        public string 下一个预测()
        {
            // Hands out candidates in order and returns null once they are exhausted.
            return 位置 < 候选.Count ? 候选[位置++] : null;
        }
    }
}
