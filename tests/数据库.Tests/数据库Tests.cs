using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SQLite;
using 数据库;
using Xunit;

public class 收款
{
    [PrimaryKey, AutoIncrement]
    public int 编号 { get; set; }
    public string 顾客 { get; set; }
    public double 金额 { get; set; }
    public DateTime 时间 { get; set; }
}

public class 会员
{
    [PrimaryKey]
    public string 号码 { get; set; }
    public string 名字 { get; set; }
}

public class 数据库Tests
{
    [Fact]
    public void 工作文件夹_从注册项恢复并打开主次数据库() => 隔离.运行(() =>
    {
        using (var 键 = Registry.CurrentUser.CreateSubKey(@"Software\RALVANEX")) 键.SetValue("工作文件夹", 隔离.目录);
        try
        {
            默认.初始化工作文件夹();
            Assert.Equal(隔离.目录, 默认.工作文件夹);
            Assert.Equal(Path.GetFullPath(隔离.目录), Directory.GetCurrentDirectory());
            默认.打开数据库();
            Assert.True(File.Exists(Path.Combine(隔离.目录, "数据库", "数据库.sqlite")));
            Assert.NotNull(SQLiteHelper.主);
            Assert.NotNull(默认.次要);
            Assert.True(File.Exists(Path.Combine(隔离.目录, "数据库", "次要数据库.sqlite")));
            SQLiteHelper.打开数据库("会员库", null);
            Assert.True(File.Exists(Path.Combine(隔离.目录, "数据库", "会员库.sqlite")));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\RALVANEX"); }
    });

    [Fact]
    public void 增删改查_经默认与SQLiteHelper() => 隔离.运行(() =>
    {
        隔离.打开();
        默认.CreateTables<收款>();
        var 甲 = new 收款 { 顾客 = "张三", 金额 = 10 };
        默认.Add(甲);
        默认.Add(new 收款 { 顾客 = "李四", 金额 = 20 });
        甲.金额 = 11;
        Assert.Equal(1, 默认.Update(甲));
        Assert.Equal(1, 默认.Execute("update 收款 set 金额 = ? where 顾客 = ?", 21.0, "李四"));
        Assert.Equal(new[] { 11.0, 21.0 }, 默认.ToListAll<收款>().Select(x => x.金额).ToArray());
        Assert.Equal("李四", 默认.查找<收款>("金额 > 15").顾客);
        Assert.True(默认.ValidateSQL("select 顾客 from 收款"));
        Assert.False(默认.ValidateSQL("select 不存在 from 收款"));
        Assert.Equal(0, 默认.ToListAll<收款>().Count(x => x.顾客 == "不存在"));
        甲.金额 = 12;
        Assert.Equal(2, 默认.保存All(new[] { 甲, new 收款 { 编号 = 50, 顾客 = "王五", 金额 = 5 } }));
        默认.CreateTables<会员>();
        Assert.Equal(1, 默认.TryInsertAll(new[] { new 会员 { 号码 = "1", 名字 = "原" }, new 会员 { 号码 = "1", 名字 = "重复" } }));
        Assert.Equal("原", 默认.ToListAll<会员>().Single().名字);
        Assert.Equal(new[] { "张三:12", "李四:21", "王五:5" }, 默认.ToListAll<收款>().Select(x => x.顾客 + ":" + x.金额).ToArray());
        // Set queues field changes under the record's key; Update writes them in one statement.
        object 键 = 甲.编号;
        SQLiteHelper.主.Set("收款", "顾客", 键, "赵六");
        SQLiteHelper.主.Set("收款", "金额", 键, 13.0);
        SQLiteHelper.主.Update();
        Assert.Equal("赵六:13", 默认.ToListAll<收款>().Where(x => x.编号 == 甲.编号).Select(x => x.顾客 + ":" + x.金额).Single());
        默认.Delete(甲);
        Assert.Equal(2, 默认.ToListAll<收款>().Count);
        默认.删除表<收款>();
        Assert.Throws<SQLiteException>(() => 默认.Execute("select count(*) from 收款"));
        // A missing table is filled from a lazy default factory; the objects returned are the ones inserted.
        Func<IEnumerable<object>> 缺省 = () => Enumerable.Range(0, 2).Select(i => (object)new 收款 { 顾客 = "缺省" + i });
        Assert.All(默认.恢复ListAll<收款>(缺省), x => Assert.NotEqual(0, x.编号));
        默认.删除表<收款>();
        Assert.All(默认.Query(typeof(收款), "select * from 收款", 缺省), x => Assert.NotEqual(0, ((收款)x).编号));
    });

    [Fact]
    public void 后台保存队列_回执等待提交() => 隔离.运行(() =>
    {
        隔离.打开();
        默认.CreateTables<收款>();
        var 回执 = 默认.异步添加并取得回执(new[] { new 收款 { 顾客 = "甲" }, new 收款 { 顾客 = "乙" } });
        Assert.Equal(2, 回执.项目数);
        Assert.Equal(2, 回执.等待完成(TimeSpan.FromSeconds(10)));
        Assert.Equal(异步保存阶段.已提交, 回执.阶段);
        默认.异步添加(new 收款 { 顾客 = "丙" });
        默认.停止异步保存接收并等待完成(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "甲", "乙", "丙" }, 默认.ToListAll<收款>().Select(x => x.顾客).ToArray());
        Assert.Throws<InvalidOperationException>(() => 默认.异步添加并取得回执(new[] { new 收款() }));
    });

    [Fact]
    public void 后台保存队列_业务覆盖的项目报告已被业务覆盖() => 隔离.运行(() =>
    {
        隔离.打开();
        默认.CreateTables<收款>();
        var 丙 = new 收款 { 顾客 = "丙" };
        异步保存回执 回执;
        lock (SQLiteHelper.数据库同步锁)
        {
            回执 = 默认.异步添加并取得回执(new[] { new 收款 { 顾客 = "甲" }, 丙 });
            默认.覆盖已接收的异步保存项目(o => ReferenceEquals(o, 丙));
        }
        var 错误 = Assert.Throws<异步保存未完成异常>(() => 回执.等待完成(TimeSpan.FromSeconds(10)));
        Assert.Equal(异步保存阶段.已被业务覆盖, 回执.阶段);
        Assert.Equal(1, 回执.已覆盖项目数);
        Assert.Equal(new[] { "甲" }, 默认.ToListAll<收款>().Select(x => x.顾客).ToArray());
    });

    [Fact]
    public void 静默状态_不再接收也不再打开连接() => 隔离.运行(() =>
    {
        隔离.打开();
        默认.CreateTables<收款>();
        默认.进入母盘清理静默状态(TimeSpan.FromSeconds(5));
        默认.异步添加(new 收款 { 顾客 = "丢弃" });
        Assert.Throws<InvalidOperationException>(() => 默认.异步添加并取得回执(new[] { new 收款() }));
        Assert.Throws<InvalidOperationException>(() => SQLiteHelper.主);
    });

    [Fact]
    public void 备份_完整副本与清空删除() => 隔离.运行(() =>
    {
        隔离.打开();
        默认.CreateTables<收款>();
        默认.Add(new 收款 { 顾客 = "备份" });
        string 副本 = 默认.立即备份数据库();
        Assert.True(File.Exists(副本));
        using (var 连接 = new SQLiteConnection(副本))
            Assert.Equal("备份", 连接.Query<收款>("select * from 收款").Single().顾客);
        string 目标 = Path.Combine(隔离.目录, "另存.sqlite");
        默认.Backup(目标);
        Assert.True(File.Exists(目标));
        SQLiteHelper.主.清空数据库();
        Assert.Throws<SQLiteException>(() => 默认.ToListAll<收款>());
        默认.删除数据库文件();
        Assert.False(File.Exists(Path.Combine(隔离.目录, "数据库", "数据库.sqlite")));
    });

    [Fact]
    public void 缓存图片_新库建表写入并从库读回() => 隔离.运行(() =>
    {
        隔离.打开();
        using (var 图 = new Bitmap(4, 3))
        {
            图.SetPixel(1, 1, Color.Red);
            缓存图片.Set("logo", 图);
            Assert.True(缓存图片.Contains("logo"));
            Assert.Same(图, 缓存图片.Get("logo"));
            ((Dictionary<string, Image>)typeof(缓存图片).GetField("keyValues", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            var 读回 = (Bitmap)缓存图片.Get("logo");
            Assert.Equal(new Size(4, 3), 读回.Size);
            Assert.Equal(Color.Red.ToArgb(), 读回.GetPixel(1, 1).ToArgb());
            Assert.Null(缓存图片.Get("没有"));
        }
    });

    [Fact]
    public void 对象存储_写入更新删除与迁移() => 隔离.运行(() =>
    {
        隔离.打开();
        new 数据记录s.PutWork(new[] { new 收款 { 顾客 = "甲", 金额 = 1 }, new 收款 { 顾客 = "乙", 金额 = 2 } });
        var 全部 = 数据记录s.Def.GetAllObjList<收款>();
        Assert.Equal(new[] { "甲", "乙" }, 全部.Select(x => x.顾客).ToArray());
        全部[0].金额 = 9;
        new 数据记录s.UpWork(new[] { 全部[0] });
        数据记录s.Def.删除对象(全部[1]);
        Assert.Equal(new[] { "甲:9" }, 数据记录s.Def.GetAllObjList<收款>().Select(x => x.顾客 + ":" + x.金额).ToArray());
        默认.CreateTables<收款>();
        默认.Add(new 收款 { 顾客 = "旧表", 金额 = 3 });
        数据记录s.Def.迁移数据(typeof(收款));
        Assert.Contains("旧表", 数据记录s.Def.GetAllObjList<收款>().Select(x => x.顾客));
        int 编号 = Bytes编号表.取编号("顾客");
        Assert.Equal(编号, Bytes编号表.取编号("顾客"));
        Assert.NotEqual(编号, Bytes编号表.取编号("金额"));
        var 一条 = new 理论数据库.一条();
        一条.存值("金额", 2);
        Assert.Equal(2, 一条.查询("金额"));
    });

    [Fact]
    public void 集合查询_筛选交集时间段与排序分页() => 隔离.运行(() =>
    {
        隔离.打开();
        var 现在 = new DateTime(2024, 5, 17, 10, 0, 0);
        new 数据记录s.PutWork(new[]
        {
            new 收款 { 顾客 = "甲", 金额 = 5, 时间 = 现在 },
            new 收款 { 顾客 = "乙", 金额 = 50, 时间 = 现在.AddDays(-40) },
            new 收款 { 顾客 = "丙", 金额 = 30, 时间 = 现在.AddHours(-1) },
        });
        var 表 = new 表集合<收款>();
        Assert.Equal(3, 表.Count);
        var 大额 = 表.取交集("金额", 10.0, 运算生成集合.值比较符号.大于);
        Assert.Equal(2, 大额.Count);
        var 本月 = new 表集合<收款>().附加StringTo时间段表达式(现在, "本月", "时间", 0);
        Assert.Equal(2, 本月.Count);
        Assert.Equal(1, new 表集合<收款>().附加StringTo时间段表达式(现在, "本月", "时间", 1).Count);
        Assert.Equal(30.0, 本月.GetMax<double>("金额"));
        Assert.Equal(0, new 筛选("顾客", "没有", 运算生成集合.值比较符号.等于) { 基集合 = 表 }.Count);
        Assert.Equal(0, new 筛选("备注", "x", 运算生成集合.值比较符号.等于) { 基集合 = 表 }.Count);
        var 有序 = new 有序集合 { 集合 = 表, 排序信息 = new 排序信息类型 { 属性名称 = "金额", 属性类型 = typeof(double), 降序排序 = true } };
        Assert.Equal(new[] { "乙", "丙" }, 有序.ToObjectList(typeof(收款), 0, 2).Cast<收款>().Select(x => x.顾客).ToArray());
        Assert.Equal(new[] { "甲" }, 有序.ToObjectList(typeof(收款), 2).Cast<收款>().Select(x => x.顾客).ToArray());
    });

    [Fact]
    public void 时间段_按名称与第几段()
    {
        var 现在 = new DateTime(2024, 5, 17, 10, 0, 0);
        var 上月 = 时间段.FromString(现在, "本月", 1);
        Assert.Equal(new DateTime(2024, 4, 1), 上月.Min);
        Assert.Equal(new DateTime(2024, 5, 1), 上月.Max);
        var 前天 = 时间段.FromString(现在, "今天", 2);
        Assert.Equal(new DateTime(2024, 5, 15), 前天.Min);
        Assert.Throws<ArgumentException>(() => 时间段.FromString(现在, "明天", 0));
    }

    [Fact]
    public void 数值集合_并交与区间()
    {
        var a = new 数值集合(new[] { 1, 2, 3, 7 });
        var b = new 数值集合(new[] { 2, 3, 4 });
        Assert.Equal(new[] { 2, 3 }, a.取交集(b).ToList().ToArray());
        Assert.Equal(new[] { 1, 2, 3, 4, 7 }, a.取并集(b).ToList().ToArray());
        a.Remove(2);
        Assert.Equal(new[] { 1, 3, 7 }, a.ToList().ToArray());
        a.Remove(7);
        Assert.Equal(2, a.list.Count);
        Assert.Single(new 数值集合(new[] { 3, 2, 1 }).list);
        Assert.False(new 数值集合Array(0).Get(5));
        Assert.Equal(5, 数据包.整数加法(2, 3));
    }

    [Fact]
    public void 字节转换_各类型往返()
    {
        var 值 = new object[] { "文字", true, (byte)7, (short)-2, 'x', 12, 34L, (ushort)5, 6u, 1.5f, 2.25, 3.5m, TimeSpan.FromMinutes(3), new DateTime(2024, 1, 2), Guid.NewGuid(), new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), Color.FromArgb(1, 2, 3, 4), new byte[] { 1, 2 } };
        foreach (var v in 值)
            Assert.Equal(v, ByteConvertHelper.ToObject(ByteConvertHelper.ToBytes(v), v.GetType()));
        Assert.Throws<NotSupportedException>(() => ByteConvertHelper.ToBytes(new object()));
        var 输出 = new StringWriter();
        var 原输出 = Console.Out; var 原输入 = Console.In;
        Console.SetOut(输出); Console.SetIn(new StringReader("\n"));
        try { ByteConvertHelper.Main(); } finally { Console.SetOut(原输出); Console.SetIn(原输入); }
        Assert.Contains("【int】类型转化为【4】个字节", 输出.ToString());
    }

    [Fact]
    public void 表达串_多字符标识符与自描述文法() 
    {
        隔离.运行(() =>
        {
            Assert.StartsWith("缓", 表达串.比对("ab='x'|'y';"));
            Assert.Equal(new[] { "ab" }, 表达串.list.Select(x => x.name).ToArray());
            Assert.Equal(2, 表达串.list[0].同名串.Count);
        });
        隔离.运行(() =>
        {
            表达串.比对(表达串.命名串组.自描述文法);
            // The second round parses with the grammar the first one built, which puts terminals inline.
            表达串.比对(表达串.命名串组.自描述文法);
            Assert.Contains("语句串", 表达串.list.Select(x => x.name));
            Assert.Contains("字符区间表达式", 表达串.list.Select(x => x.name));
            表达串.比对("语句串=A+'x'+B;A='a'|'a'+'x'+'a';B='b';");
            var 树 = 表达串.命名串组.串.解析器.解析(表达串.list.Find(x => x.name == "语句串"), "axaxb");
            Assert.Equal(5, 树.end);
        });
    }
}
