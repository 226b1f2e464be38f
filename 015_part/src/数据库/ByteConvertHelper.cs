/*
 * Converts single values to and from byte arrays for storage. ToBytes picks a layout from the
 * runtime type of a value, and ToObject reverses it given a target Type, so both sides must agree
 * on that layout. Strings use UTF-8, numbers use BitConverter in machine byte order, times use
 * ticks, and images go through helper methods. Object2Bytes and Bytes2Object wrap BinaryFormatter
 * for whole object graphs. The only shared state is the static encoding, and Main is a console
 * demo of type sizes and byte order.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Drawing;

namespace 数据库
{
    public static class ByteConvertHelper
    {
        /// <summary>
        /// Used by GetBytes, ToString, ToObject and ToBytes, so changing it changes the string
        /// layout for writing and reading at once.
        /// </summary>
        static Encoding encoding = Encoding.UTF8;
        //反射转化字节
        public static byte[] GetBytes(this string s)
        {
            // Null input gives null rather than an empty array, which matches ToBytes on null.
            if (s == null) return null;
            return encoding.GetBytes(s);
        }
        /// <summary>
        /// Unlike ToObject, there is no null check before decoding.
        /// </summary>
        public static string ToString(byte[] bs) => encoding.GetString(bs);
        /// <summary>
        /// The bytes carry no type tag, so the caller must pass the same Type the value was written
        /// with. Checks run in order and the first match wins. Reads start at offset 0, so extra
        /// trailing bytes are ignored, while an array shorter than the type needs makes
        /// BitConverter throw.
        /// </summary>
        public static object ToObject(this byte[] bs, Type type)
        {
            // Null bytes return null for every Type, value types included, so callers that unbox
            // the result must handle null.
            if (bs == null) return null;
            else if (type == typeof(string)) return encoding.GetString(bs);
            else if (type == typeof(bool)) return BitConverter.ToBoolean(bs, 0);
            else if (type == typeof(short)) return BitConverter.ToInt16(bs, 0);
            else if (type == typeof(byte)) return (byte)BitConverter.ToInt16(bs, 0);
            else if (type == typeof(Guid)) return new Guid(bs);
            else if (type == typeof(DateTimeOffset)) return new DateTimeOffset(BitConverter.ToInt64(bs, 0), TimeSpan.Zero);
            else if (type == typeof(int)) return BitConverter.ToInt32(bs, 0);
            else if (type == typeof(long)) return BitConverter.ToInt64(bs, 0);
            else if (type == typeof(float)) return BitConverter.ToSingle(bs, 0);
            else if (type == typeof(double)) return BitConverter.ToDouble(bs, 0);
            else if (type == typeof(decimal)) return (decimal)(BitConverter.ToDouble(bs, 0));
            else if (type == typeof(char)) return BitConverter.ToChar(bs, 0);
            else if (type == typeof(uint)) return BitConverter.ToUInt32(bs, 0);
            else if (type == typeof(ushort)) return BitConverter.ToUInt16(bs, 0);
            else if (type == typeof(DateTime)) return new DateTime(BitConverter.ToInt64(bs, 0));
            else if (type == typeof(TimeSpan)) return new TimeSpan(BitConverter.ToInt64(bs, 0));
            else if (type == typeof(byte[])) return bs;
            else if (type == typeof(Color)) return Color.FromArgb(BitConverter.ToInt32(bs, 0));
            else if (type == typeof(Image) || type == typeof(Bitmap)) return 基础功能.Bytes2Bitmap(bs);
            else if (type.IsEnum) return BitConverter.ToInt32(bs, 0);
            // Reached for any Type not listed above, such as ulong, sbyte or an arbitrary class.
            throw new NotSupportedException();
        }
        //反射转字节
        public static byte[] ToBytes(this object value)
        {
            // Null maps to null, so ToObject on the result returns null again.
            if (value == null)
            {
                return null;
            }
            byte[] data;
            // Each branch must write exactly the layout ToObject reads. For example, a byte 7 is
            // widened to short and stored as the two bytes 07,00 on a little-endian machine, which
            // ToObject reads back with ToInt16 and narrows to byte.
            if (value is string)
                data = encoding.GetBytes((string)value);
            else if (value is bool)
                data = BitConverter.GetBytes((bool)value);
            else if (value is byte)
                data = BitConverter.GetBytes((short)(byte)value);
            else if (value is short)
                data = BitConverter.GetBytes((short)value);
            else if (value is char)
                data = BitConverter.GetBytes((char)value);
            else if (value is int)
                data = BitConverter.GetBytes((int)value);
            else if (value is long)
                data = BitConverter.GetBytes((long)value);
            else if (value is ushort)
                data = BitConverter.GetBytes((ushort)value);
            else if (value is uint)
                data = BitConverter.GetBytes((uint)value);
            else if (value is float)
                data = BitConverter.GetBytes((float)value);
            else if (value is double)
                data = BitConverter.GetBytes((double)value);
            else if (value is decimal)
                data = BitConverter.GetBytes((double)(decimal)value);
            else if (value is Color)
                data = BitConverter.GetBytes(Convert.ToInt32(((Color)value).ToArgb()));
            else if (value is TimeSpan)
            {
                // Stored as the 8-byte tick count, which ToObject rebuilds with new
                // TimeSpan(ticks).
                data = BitConverter.GetBytes(((TimeSpan)value).Ticks);
            }
            else if (value is DateTime)
                data = BitConverter.GetBytes(((DateTime)value).Ticks);
            else if (value is DateTimeOffset)
            {
                // Only the UTC instant is kept. For example, 10:00 at +02:00 is stored as the
                // ticks of 08:00 UTC, and ToObject returns it with a zero offset.
                data = BitConverter.GetBytes(((DateTimeOffset)value).UtcTicks);
            }
            else if (value.GetType().IsEnum)
            {
                // Convert.ToInt32 takes the enum's numeric value, so it must fit in an int.
                // ToObject reads the four bytes back with ToInt32.
                data = BitConverter.GetBytes(Convert.ToInt32(value));
            }
            else if (value is Image)
                data = 基础功能.Bitmap2Bytes((Image)value);
            else if (value is byte[])
                data = (byte[])(value);
            else if (value is Guid)
            {
                // Guid.ToByteArray gives 16 bytes, which new Guid(byte[]) in ToObject accepts
                // back.
                data = ((Guid)value).ToByteArray();
            }
            else
            {
                // The message names the runtime type. ulong, sbyte and other unlisted types end up
                // here.
                throw new NotSupportedException("Cannot store type: " + value.GetType());
            }
            return data;
        }
        #region 对象序列化与反序列化
        /// <summary>
        /// Serializes the whole object graph with BinaryFormatter into a memory stream, so obj and
        /// everything it references must be serializable.
        /// </summary>
        public static byte[] Object2Bytes(object obj)
        {
            byte[] buff;
            using (MemoryStream ms = new MemoryStream())
            {
                IFormatter iFormatter = new BinaryFormatter();
                iFormatter.Serialize(ms, obj);
                buff = ms.GetBuffer();
            }
            return buff;
        }

        /// <summary>
        /// Reverses Object2Bytes. buff must hold a BinaryFormatter stream, and the caller has to
        /// cast the returned object.
        /// </summary>
        public static object Bytes2Object(byte[] buff)
        {
            object obj;
            using (MemoryStream ms = new MemoryStream(buff))
            {
                IFormatter iFormatter = new BinaryFormatter();
                obj = iFormatter.Deserialize(ms);
            }
            return obj;
        }
        #endregion

        /// <summary>
        /// A console demo that is separate from the storage code. It prints size labels, the
        /// BitConverter bytes of sample values, and a comparison of hex formatting with
        /// BitConverter byte order, then waits for Enter.
        /// </summary>
        public static void Main()
        {

            // The sizes printed here are literals written into the format calls, not measured
            // values.
            Console.WriteLine(string.Format("【bool】所占用的字节数【{0}】", 1));
            Console.WriteLine(string.Format("【sbyte】所占用的字节数【{0}】", 1));
            Console.WriteLine(string.Format("【byte】所占用的字节数【{0}】", 1));
            Console.WriteLine(string.Format("【short】所占用的字节数【{0}】", 2));
            Console.WriteLine(string.Format("【ushort】所占用的字节数【{0}】", 2));
            Console.WriteLine(string.Format("【char】所占用的字节数【{0}】", 2));
            Console.WriteLine(string.Format("【int】所占用的字节数【{0}】", 4));
            Console.WriteLine(string.Format("【uint】所占用的字节数【{0}】", 4));
            Console.WriteLine(string.Format("【float】所占用的字节数【{0}】", 4));
            Console.WriteLine(string.Format("【long】所占用的字节数【{0}】", 8));
            Console.WriteLine(string.Format("【ulong】所占用的字节数【{0}】", 8));
            Console.WriteLine(string.Format("【double】所占用的字节数【{0}】", 8));
            Console.WriteLine(string.Format("【decimal】所占用的字节数【{0}】", 16));
            byte[] boolb = BitConverter.GetBytes(true);
            Console.WriteLine("【bool】类型转化为【1】个字节：" + String.Join<byte>(",", boolb));
            byte[] shortb = BitConverter.GetBytes((short)-20000);
            Console.WriteLine("【short】类型转化为【2】个字节：" + String.Join<byte>(",", shortb));
            byte[] ushortb = BitConverter.GetBytes((ushort)45536);
            Console.WriteLine("【ushort】类型转化为【2】个字节：" + String.Join<byte>(",", ushortb));
            byte[] charb = BitConverter.GetBytes('中');
            Console.WriteLine("【char】类型转化为【2】个字节：" + String.Join<byte>(",", charb));
            byte[] intb = BitConverter.GetBytes(-1234567);
            Console.WriteLine("【int】类型转化为【4】个字节：" + String.Join<byte>(",", intb));
            byte[] uintb = BitConverter.GetBytes(1234567u);
            Console.WriteLine("【uint】类型转化为【4】个字节：" + String.Join<byte>(",", uintb));
            byte[] floatb = BitConverter.GetBytes(12345.346f);
            Console.WriteLine("【float】类型转化为【4】个字节：" + String.Join<byte>(",", floatb));
            byte[] longb = BitConverter.GetBytes(-123456789876L);
            Console.WriteLine("【long】类型转化为【8】个字节：" + String.Join<byte>(",", longb));
            byte[] ulongb = BitConverter.GetBytes(1234567898764321ul);
            Console.WriteLine("【ulong】类型转化为【8】个字节：" + String.Join<byte>(",", ulongb));
            byte[] doubleb = BitConverter.GetBytes(12345678.40625);
            Console.WriteLine("【double】类型转化为【8】个字节：" + String.Join<byte>(",", doubleb));
            decimal v = new decimal(-1395630315, 28744523, 0, false, 9);
            // BitConverter has no decimal overload, so the four ints from Decimal.GetBits are each
            // turned into four bytes, sixteen in total.
            int[] decimalInt = Decimal.GetBits(v);
            Console.WriteLine("【decimal】类型转化为【4】个整数【int】：" + String.Join<int>(",", decimalInt));
            var decimalb = decimalInt.SelectMany(element => BitConverter.GetBytes(element));
            Console.WriteLine("【decimal】类型转化为【16】个字节：" + String.Join<byte>(",", decimalb));
            // The byte lists printed above follow this flag: on a little-endian machine the lowest
            // byte comes first.
            Console.WriteLine(string.Format("本计算机是否是低字节在前：【{0}】", BitConverter.IsLittleEndian));

            short value = 1000;
            // For 1000, which is 0x03E8, the X4 format prints 03E8 with the high byte first.
            Console.WriteLine(string.Format("【{0}】使用格式化字符串是：{1}", value, value.ToString("X4")));
            List<string> list = new List<string>();
            // On a little-endian machine this yields E8 then 03, so the joined text is E803, the
            // reverse of the X4 string.
            BitConverter.GetBytes(value).ToList().ForEach(num => list.Add(num.ToString("X2")));
            Console.WriteLine(string.Format("【{0}】使用字节转化类是：{1}", value, String.Join("", list)));
            Console.WriteLine("可以看出【普通格式化是高字节在前】，使用【BitConverter是低字节在前的】，字节顺序恰好相反");
            // Keeps the console window open until Enter is pressed.
            Console.ReadLine();

        }
    }
}
