/*
 * Plain data holder pairing a named query's SQL text with its table name.
 */
namespace 数据库
{
    public class sql查询
    {
        public string 名称;
        public string sql语句;
        public string 表名称;
    }
}
