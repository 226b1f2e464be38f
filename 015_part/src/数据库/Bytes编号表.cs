/*
 * Keeps an append-only table of byte arrays, each identified by a number equal to its 1-based
 * position, loaded once from SQLite into the static list 主. Lookups search 主 by content. When a
 * value is absent, New appends it, numbers it and inserts the row, so equal values share one
 * number.
 */
using System.Collections.Generic;

namespace 数据库
{
    public class Bytes编号表
    {
        /// <summary>
        /// 这样只需要倒入一次，加快软件速度
        /// </summary>
        public static List<Bytes编号表> 主;
        public static string Tostring(int 编号)
        {
            // Assumes the row with 编号 n sits at index n-1 of 主.
            return ByteConvertHelper.ToString(主[编号 - 1].值);
        }
        static Bytes编号表()
        {
            主 = 数据基础功能.SQLite.恢复ListAll<Bytes编号表>(null);
        }
        public static int 取编号(object 值)
        {
            return 取编号(ByteConvertHelper.ToBytes(值));
        }
        public unsafe static int 取编号(int 值)
        {
 foreach (var b in 主)
            {
                // Only 4-byte entries are compared, reading their bytes as one int in native byte
                // order.
                if (b.值.Length == 4)
                    fixed (byte* d = b.值)
                        if (*((int*)d) == 值) return b.编号;
            }
            return New(ByteConvertHelper.ToBytes(值)).编号;
        }
        public static int 取编号(byte[] 值)
        {

            var b = 主.Find(a => 基础功能.等于(a.值, 值));
            if (b == null)
            {
                b = New(值);
            }
            return b.编号;
        }
        static Bytes编号表 New(byte[] 值)
        {
            //保存
            var o = new Bytes编号表 { 值 = 值 };
            主.Add(o);
            o.编号 = 主.Count;
            //add
            数据基础功能.SQLite.Insert(o);
            return o;
        }
        [SQLite.PrimaryKey]
        public int 编号 { get; set; }
        public byte[] 值 { get; set; }
    }
}
