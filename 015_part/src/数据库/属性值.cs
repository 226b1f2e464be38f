/*
 * 引用值 and 属性值 refresh each other by version number. Reading 属性值.值 calls 更新, which asks its 引用 to
 * update; when that reports a change, 缓存 is recomputed through GetT.
 */
namespace 数据库
{
    /// <summary>
    /// 确保线程安全
    /// 版本号确保一致性, 不变则不刷新
    /// 变动有检查处理优先
    /// </summary>
    public abstract class 引用值<T>
    {
        public int 版本号;
        public 属性值<T> 值;
        public bool 更新()
        {
            // Short-circuit order matters: when the stored version already lags, 值.更新 is not
            // called. After a refresh the version is copied, so the next check is false.
            if (版本号 < 值.版本号 || 值.更新())
            {
                版本号 = 值.版本号;
                return true;
            }
            return false;
        }
    }
    public abstract class 属性值<T>
    {
        引用值<T> 引用;
        public T 缓存;
        public T 值
        {
            get
            {
                更新();
                return 缓存;
            }
        }
        public int 版本号;
        public abstract T GetT();
        public bool 更新()
        {
            if (引用.更新())
            {
                缓存 = GetT();
                return true;
            }
            return false;
        }
    }

}
