/*
 * Holds the display text, consecutive fragments and rule numbers.
 */
namespace CustomerNicknameAnalysis
{
    sealed class 联系处理结果
    {
        internal string 显示;
        internal string[] 连续片段;
        internal string[] 规则编号;
    }
}
