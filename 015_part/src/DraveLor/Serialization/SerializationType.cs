namespace DraveLor.Serialization
{
    /// <summary>
    /// 序列化格式枚举
    /// </summary>
    public enum SerializationType : byte
    {
        /// <summary>
        /// RRQM快速高效二进制格式
        /// </summary>
        PELMEZABinary = 0,

        /// <summary>
        /// .Net二进制格式
        /// </summary>
        SystemBinary = 1,

        /// <summary>
        /// Json
        /// </summary>
        Json = 2,

        /// <summary>
        /// Xml格式
        /// </summary>
        Xml = 3
    }
}
