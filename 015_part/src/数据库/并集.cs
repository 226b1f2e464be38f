/*
 * Union node of a set expression: 运算生成 evaluates both operands with Get and merges them through
 * 取并集.
 */
namespace 数据库
{
    public class 并集 : 运算生成集合
    {
        运算生成集合 并集合;
        public 并集(运算生成集合 基集合, 运算生成集合 并集合)
        {
            this.基集合 = 基集合;
            this.并集合 = 并集合;
        }
        public override 数值集合 运算生成()
        {
            return 基集合.Get().取并集(并集合.Get());
        }
    }
}
