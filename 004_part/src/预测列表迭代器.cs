using System.Collections;
using System.Collections.Generic;

public partial class 文本统计和预测
{
    private partial class 预测列表迭代器
    {
        /// <summary>
        /// Shares 位置 with 下一个预测, so candidates already taken are not yielded again.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            string 预测;
            while ((预测 = 下一个预测()) != null) yield return 预测;
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
