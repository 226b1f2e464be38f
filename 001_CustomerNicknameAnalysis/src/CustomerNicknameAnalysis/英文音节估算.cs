/*
 * Estimates how many spoken beats an English word takes. Text with any non-letter returns
 * int.MaxValue, and empty text returns 0. Words judged to be letter-by-letter abbreviations count
 * one beat per letter, or three for W. Other words use the case-insensitive embedded word list
 * first, then vowel-group counting with suffix corrections and a minimum of 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CustomerNicknameAnalysis
{
    static class 英文音节估算
    {
        static readonly Dictionary<string, int> 已知音节 = 读取词表();
        static readonly HashSet<string> 逐字母缩写 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "ABC", "ABS", "BMW", "USB", "KFC", "VIP", "CEO", "CPU", "GPU", "NBA", "IBM", "QQ", "DJ", "TV", "IT", "AI", "AD", "AAK" };

        internal static bool 是字母(char c)
        {
            return c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';
        }

        internal static bool 是缩写(string 单词)
        {
            // The word list is checked before the shape tests, so a listed all-caps word is read
            // as a word.
            if (单词.Length == 1 || 逐字母缩写.Contains(单词)) return true; if (已知音节.ContainsKey(单词)) return false;
            bool 全大写 = true, 有元音 = false, 字母顺序 = 单词.Length >= 3;
            string 小写 = 单词.ToLowerInvariant();
            for (int i = 0; i < 单词.Length; i++) { if (单词[i] < 'A' || 单词[i] > 'Z') 全大写 = false; if (是元音(小写, i)) 有元音 = true; if (i > 0 && 小写[i] != 小写[i - 1] + 1) 字母顺序 = false; }
            // All-uppercase, vowel-free, or a run of 3 or more consecutive letters counts as an
            // abbreviation; "xyz" passes by sequence.
            return (全大写 || !有元音) || 字母顺序;
        }

        internal static int 估算(string 单词)
        {
            if (string.IsNullOrEmpty(单词)) return 0;
            foreach (char c in 单词) if (!是字母(c)) return int.MaxValue;
            if (是缩写(单词))
            {
                int 拍数 = 0; foreach (char c in 单词) 拍数 += c == 'W' || c == 'w' ? 3 : 1; return 拍数;
            }
            int 词表值; if (已知音节.TryGetValue(单词, out 词表值)) return 词表值;
            string 原词 = 单词.ToLowerInvariant(); int 音节 = 0; bool 上一个是元音 = false;
            for (int i = 0; i < 原词.Length; i++) { bool v = 是元音(原词, i); if (v && !上一个是元音) 音节++; 上一个是元音 = v; }
            // A silent final e drops a beat: "cake" counts 2 groups and ends with 1. A consonant
            // plus "le" keeps it, so "table" stays 2.
            if (原词.Length > 2 && 原词.EndsWith("e", StringComparison.Ordinal) && !是元音(原词, 原词.Length - 2) && !(原词.EndsWith("le", StringComparison.Ordinal) && !是元音(原词, 原词.Length - 3))) 音节--;
            // "jumped" drops to 1, but after t or d the beat stays, so "wanted" remains 2.
            if (原词.Length > 3 && 原词.EndsWith("ed", StringComparison.Ordinal) && !是元音(原词, 原词.Length - 3) && 原词[原词.Length - 3] != 't' && 原词[原词.Length - 3] != 'd') 音节--;
            // "hopes" drops to 1; after s, x, z, ch or sh the beat stays, so "boxes" remains 2.
            if (原词.Length > 3 && 原词.EndsWith("es", StringComparison.Ordinal) && "sxz".IndexOf(原词[原词.Length - 3]) < 0 && !原词.EndsWith("ches", StringComparison.Ordinal) && !原词.EndsWith("shes", StringComparison.Ordinal) && !是元音(原词, 原词.Length - 3)) 音节--;
            return Math.Max(1, 音节);
        }

        static bool 是元音(string word, int i)
        {
            // y counts as a vowel except as the first letter, so "yes" has one group.
            return "aeiou".IndexOf(word[i]) >= 0 || (word[i] == 'y' && i > 0);
        }

        static Dictionary<string, int> 读取词表()
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = typeof(英文音节估算).Assembly.GetManifestResourceStream("CustomerNicknameAnalysis.Resources.英文音节.txt"))
            {
                if (stream == null) throw new InvalidOperationException("缺少内置英文音节资料。");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0 || line[0] == '#') continue;
                        string[] parts = line.Split('\t');
                        // Each line is a word, a tab and an integer; a repeated word, in any case,
                        // makes Add throw.
                        result.Add(parts[0], int.Parse(parts[1], CultureInfo.InvariantCulture));
                    }
                }
            }
            return result;
        }
    }
}
