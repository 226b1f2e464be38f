using System;
using System.IO;
using Xunit;

/// <summary>
/// 数据库层的状态是静态的（工作文件夹、主连接、保存队列、静默闩），每个测试在自己的应用程序域和临时工作文件夹里运行。
/// </summary>
static class 隔离
{
    public static void 运行(CrossAppDomainDelegate 测试)
    {
        string 目录 = Path.Combine(Path.GetTempPath(), "db-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(目录);
        // Reusing the current setup lets the new domain load the same test assemblies.
        var 域 = AppDomain.CreateDomain("测试", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            域.SetData("目录", 目录);
            域.DoCallBack(new 执行器 { 测试 = 测试 }.跑);
            // Failures come back as text and are rethrown on this side.
            var 错误 = (string)域.GetData("错误");
            if (错误 != null) throw new Exception(错误);
        }
        finally
        {
            // Unloading discards the static state. The folder is deleted only afterwards, and any
            // failure to delete is ignored.
            AppDomain.Unload(域);
            try { Directory.Delete(目录, true); } catch { }
        }
    }

    [Serializable]
    sealed class 执行器
    {
        public CrossAppDomainDelegate 测试;
        public void 跑()
        {
            try { 测试(); }
            catch (Exception e) { AppDomain.CurrentDomain.SetData("错误", e.ToString()); }
        }
    }

    /// <summary>
    /// Valid only inside a domain created by 运行.
    /// </summary>
    public static string 目录 => (string)AppDomain.CurrentDomain.GetData("目录");

    /// <summary>在测试域里打开工作文件夹下的数据库。</summary>
    public static void 打开()
    {
        数据库.默认.工作文件夹 = 目录;
        数据库.默认.设置工作文件夹(目录);
        数据库.默认.打开数据库();
    }
}
