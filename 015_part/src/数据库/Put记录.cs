/*
 * Holds one stored value as bytes together with its two integer numbers. The object constructor
 * encodes the value through ToBytes, and the byte[] constructor stores the given array as it is.
 */
using 数据库;

namespace 数据库
{
    public class Put记录
    {
        public int 对象号 { get; set; }
        public int 属性号 { get; set; }

        public byte[] 值 { get; set; }

        public Put记录()
        { }
        public Put记录(int 对象号, int 属性号, object 值bytes)
        {
            // A null value leaves 值 null because ToBytes returns null, and an unsupported type
            // throws NotSupportedException.
            this.赋值(对象号, 属性号, 值bytes.ToBytes());
        }
        /// <summary>
        /// Overload resolution picks this constructor over the object one for byte[] arguments, so
        /// the array is assigned without conversion.
        /// </summary>
        public Put记录(int 对象号, int 属性号, byte[] 值bytes)
        {
            this.赋值(对象号, 属性号, 值bytes);
        }
        private void 赋值(int 对象号, int 属性号, byte[] 值bytes)
        {
            this.值 = 值bytes;
            this.对象号 = 对象号;
            this.属性号 = 属性号;
        }
    }
}
