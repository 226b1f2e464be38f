/*
 * Declares thirteen primitive kinds and a named type. It also declares 数据值, an expression node
 * that holds a function number and a list of argument nodes, which may nest.
 */
using System;
using System.Collections.Generic;

namespace 数据库.抽象
{
    enum 基础类型
    {
        Bool,
        Byte,
        Char,
        Decimal,
        Double,
        Float,
        Int,
        Long,
        Sbyte ,
        Short ,
        Uint,
        Ulong,
        Ushort 
    }

    class 类型
    {
        string name;
    }

    class 数据值
    {
        int 函数名称; List<参数> 参数s;
        class 参数
        {
            int 名称;
            数据值 参数值;
        }
    }
}
