/*
 * Caches images by name in a static dictionary backed by the 缓存图片 table in the secondary database.
 * Set writes to memory first, then updates the existing row or inserts a new one. Get serves from
 * memory and loads misses from the table, caching only non-null results. Contains checks memory
 * only, not the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Collections.Concurrent;
using System.Drawing;

namespace 数据库
{
    public class 缓存图片
    {
        public static bool Contains(string name)
        {
            return keyValues.ContainsKey(name);
        }
        public static void Set(string name, System.Drawing.Image image) 
        {
            图像只读内容.登记独占只读(image);
            if (keyValues.ContainsKey(name))
            {               
                keyValues[name] = image;
                var sql = @"update ""缓存图片"" set image= ? where name = ?";

                try
                {
                    // Returns only when exactly one row changed. Zero rows, or an error not
                    // matched below, falls through to create the table and insert a new row.
                    if (数据库.默认.次要.Execute(sql, 基础功能.Bitmap2Bytes(image), name) == 1) return;
                }
                catch (Exception ex)
                {
                    // Missing-table or missing-column errors create the table and retry the update
                    // once, then return whatever that retry did.
                    if (ex.Message.Contains("no such") || ex.Message.Contains("no column"))
                    {
                        Type tp = typeof(缓存图片);
                        数据库.默认.次要.CreateTables(tp);
                        数据库.默认.次要.Execute(sql, 基础功能.Bitmap2Bytes(image), name);

                        return;
                    }
                }
            }
            else
            {
                keyValues.Add(name, image);
            }
            // A null image stays in memory under its name but is never written to the table.
            if (image != null) 数据库.默认.次要.CreateTables(typeof(缓存图片));
            if (image != null) 数据库.默认.次要.Add(new 缓存图片()   //新建
            {
                name = name,
                image = image
            });
        }
        public static System.Drawing.Image Get(string name)
        {
            System.Drawing.Image img;
            if (keyValues.TryGetValue(name, out img)) return img;
            else
            {
                try
                {
                    img = 基础功能.Bytes2Bitmap(数据库.默认.次要.查找值<byte[]>("缓存图片", "name", name, "image"));
                    // A null result is not cached, so the next Get for this name queries the table
                    // again.
                    if (img == null) return null;
                    图像只读内容.登记独占只读(img);
                    keyValues.Add(name, img);
                    return img;
                }
                catch (Exception ex)
                {
                    // After creating the missing table this returns null; any other error also
                    // ends in null.
                    if (ex.Message.Contains("no such") || ex.Message.Contains("no column"))
                    {
                        Type tp = typeof(缓存图片);
                        数据库.默认.次要.CreateTables(tp);

                    }
                }
                return null;
            }
           
        }
        [PrimaryKey]
        public string name { get; set; }
        [Ignore]
        public System.Drawing.Image image { get; set; }
        /// <summary>
        /// Persisted form of image: the getter encodes it to bytes and the setter decodes bytes
        /// back into image.
        /// </summary>
        [Column("image")]
        public byte[] 图像字节 { get => 基础功能.Bitmap2Bytes(image); set => image = 基础功能.Bytes2Bitmap(value); }
        static System.Collections.Generic.Dictionary<string, Image> keyValues = new Dictionary<string, Image>(10);
    }
}
