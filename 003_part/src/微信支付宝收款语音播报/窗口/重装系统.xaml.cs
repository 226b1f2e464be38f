using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using 系统重装模块;
using 微信支付宝收款语音播报.系统重装;

namespace 微信支付宝收款语音播报.窗口
{
    /// <summary>
    /// 准备重装任务（下载并校验），展示系统、任务、系统盘和分区规划，用户输入确认文本后安排重装。
    /// </summary>
    public partial class 重装系统 : Window
    {
        private readonly I重装系统协调器 协调器;
        private readonly 重装准备请求 请求;
        private readonly CancellationTokenSource 取消 = new CancellationTokenSource();
        private 重装准备结果 结果;

        public 重装系统(系统重装模块上下文 上下文, nint owner)
        {
            InitializeComponent();
            // An owner handle of 0 means the window has no owner.
            if (owner != 0) new WindowInteropHelper(this).Owner = owner;
            协调器 = 上下文.创建协调器();
            请求 = 上下文.创建请求();
            // Preparation starts only once the window has loaded.
            Loaded += async (s, e) => await 准备Async();
            // Closing cancels any preparation still running, then disposes the coordinator.
            Closed += (s, e) => { 取消.Cancel(); 协调器.Dispose(); };
        }

        private async System.Threading.Tasks.Task 准备Async()
        {
            var 进度 = new Progress<重装协调进度>(p =>
            {
                进度文本.Text = p.说明;
                // A total of 0 gives 0 instead of dividing by zero. Otherwise the value is a
                // fraction; for example, 250 of 1000 bytes gives 0.25.
                进度条.Value = p.总字节数 > 0 ? (double)p.已完成字节数 / p.总字节数 : 0;
            });
            try
            {
                结果 = await 协调器.准备Async(请求, 取消.Token, 进度);
                系统名称文本.Text = "系统：" + 结果.系统名称;
                任务编号文本.Text = "任务编号：" + 结果.任务编号;
                系统盘文本.Text = "系统盘：磁盘 " + 结果.系统盘.磁盘号 + "，" + 结果.系统盘.字节数 + " 字节，" + 结果.系统盘.分区样式;
                var 规划 = 结果.分区规划;
                分区规划文本.Text = "分区规划：EFI " + 规划.正式Efi + "，MSR " + 规划.Msr + "，Windows " + 规划.最终Windows + "，恢复 " + 规划.Recovery;
                文件列表.ItemsSource = 结果.已校验文件;
                确认提示.Text = "请输入以下文字以确认：" + 结果.确认文本;
                // Confirmation is enabled only after preparation succeeds, so 结果 is set before
                // 确认按钮_Click can run.
                确认输入.IsEnabled = 确认按钮.IsEnabled = true;
                进度文本.Text = "准备完成";
            }
            catch (OperationCanceledException) { }
            catch (Exception 异常)
            {
                进度文本.Text = "准备失败：" + 异常.Message;
            }
        }

        private void 确认按钮_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                协调器.确认并安排(结果, 确认输入.Text);
                // The button is disabled only after scheduling succeeds, so a failure leaves it
                // enabled for another try.
                确认按钮.IsEnabled = false;
                进度文本.Text = "已安排重装，电脑即将重启。";
            }
            catch (Exception 异常)
            {
                进度文本.Text = "安排失败：" + 异常.Message;
            }
        }
    }
}
