/*
 * A 文本框 with nothing added, so it measures and draws text.
 */
namespace 界面库
{
	public class 按钮 : 文本框
	{
	}
}
