/*
 * An empty subclass of 控件 that adds no members.
 */
namespace 界面库
{
	public class 容器 : 控件
	{
	}
}
