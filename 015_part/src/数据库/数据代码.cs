/*
 * Declares nested types for recording data-construction steps. Each 记录 holds a one-byte 方法 value
 * and two int parameters, and 方法枚举 lists four operations. The operation methods return -1 or do
 * nothing, and 版本执行体 pairs a version number with a code.
 */
using 数据库;

namespace 数据库
{
    class 数据代码
    {
        class 数据构造记录
        {
            class 记录
            {
                byte 方法;
                int 参数1, 参数2;
            }
            enum 方法枚举
            {
                创建字段,
                添加字段,
                创建实体,
                赋值,
            }
            int 创建字段(int 名称, int 继承类型)
            {
                return -1;
            }
            int 创建类型(int 名称, int 继承类型)
            {
                return -1;
            }
            void 添加字段(int 类型id, int 字段id)
            {
            }
            int 创建实体(int 类型id)
            {
                return -1;
            }
            void 赋值(int 字段id, int 值)
            {
            }
        }
        class 版本执行体
        {
            int 版本号;
            int 代码;
            void 取值(int id)
            {
            }
        }
    }
}
