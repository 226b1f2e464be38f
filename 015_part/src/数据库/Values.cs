/*
 * GetValue(key) forwards to the two-argument overload with version 0, which builds a calculation
 * method from key and version and evaluates it through 计算常量值. Each helper returns 0, so every
 * lookup yields 0.
 */
using 数据库;

namespace 数据库
{
    class Values
    {
        class value
        {
            int 类型;
        }
        int Get常量(int name)
        {
            return 0;
        }

        int 计算常量值(int 计算方法)
        {
            return 0;
        }
        int SetValue(int key, int value)
        {
            int 版本号 = 0;
            return 版本号;
        }
        int GetValue(int key)
        {
            int 版本号 = 0;
            return GetValue(key, 版本号);
        }
        int 生成计算方法(int key, int 版本号)
        {
            return 0;
        }

        int GetValue(int key, int 版本号)
        {
            var 计算方法 = 生成计算方法(key, 版本号);
            return 计算常量值(计算方法);
        }
    }
}
