using CustomerNicknameAnalysis;
using Xunit;

public class NicknameTests
{
    [Fact]
    public void 全屏显示昵称_清理并拒绝不雅()
    {
        Assert.Equal("阳光微笑", 顾客称呼分析器.获取全屏显示昵称("阳光微笑"));
        Assert.Equal("", 顾客称呼分析器.获取全屏显示昵称("傻逼"));
        Assert.Equal("", 顾客称呼分析器.获取全屏显示昵称("   "));
    }

    [Fact]
    public void 分析_姓名打码并只播报姓氏()
    {
        var 结果 = 顾客称呼分析器.分析("张三丰");
        Assert.True(结果.姓名已过滤);
        Assert.Equal("张**", 结果.可显示昵称);
        Assert.Equal("张", 结果.可播报昵称);
        Assert.Equal("韓", 顾客称呼分析器.分析("韓梅梅").可播报昵称);
    }

    [Fact]
    public void 分析_普通词原样播报()
    {
        var 结果 = 顾客称呼分析器.分析("快乐小猫咪");
        Assert.False(结果.姓名已过滤);
        Assert.Equal("快乐小猫咪", 结果.可播报昵称);
    }

    [Fact]
    public void 分析_去掉联系方式并读出数字()
    {
        var 结果 = 顾客称呼分析器.分析("Lucy 13812345678");
        Assert.Equal("Lucy", 结果.可显示昵称);
        Assert.Equal("Lucy", 结果.可播报昵称);
        Assert.Equal("一二三", 顾客称呼分析器.分析("123").可播报昵称);
    }

    [Fact]
    public void 分析_不雅与空白得到空结果()
    {
        Assert.Equal("", 顾客称呼分析器.分析("傻逼").可显示昵称);
        Assert.Equal("", 顾客称呼分析器.分析("").可播报昵称);
    }
}
