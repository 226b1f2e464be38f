using System;
namespace DraveLor.Serialization
{
    /// <summary>
    /// 常量
    /// </summary>
    public class PELMEZAReadonly
    {
        /// <summary>
        /// string类型
        /// </summary>
        public static readonly Type stringType = typeof(string);

        /// <summary>
        /// byte类型
        /// </summary>
        public static readonly Type byteType = typeof(byte);

        /// <summary>
        /// short类型
        /// </summary>
        public static readonly Type shortType = typeof(short);

        /// <summary>
        /// int类型
        /// </summary>
        public static readonly Type intType = typeof(int);

        /// <summary>
        /// bool类型
        /// </summary>
        public static readonly Type boolType = typeof(bool);

        /// <summary>
        /// long类型
        /// </summary>
        public static readonly Type longType = typeof(long);

        /// <summary>
        /// float类型
        /// </summary>
        public static readonly Type floatType = typeof(float);

        /// <summary>
        /// double类型
        /// </summary>
        public static readonly Type doubleType = typeof(double);

        /// <summary>
        /// decimal类型
        /// </summary>
        public static readonly Type decimalType = typeof(decimal);

        /// <summary>
        /// DateTime类型
        /// </summary>
        public static readonly Type dateTimeType = typeof(DateTime);

        /// <summary>
        /// byte[]类型
        /// </summary>
        public static readonly Type bytesType = typeof(byte[]);
    }
}
