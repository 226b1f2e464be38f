/*
 * Code-behind that wires the undo and redo toolbar buttons to the embedded rich text box and
 * exposes text input methods marshalled to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

[ToolboxItem(false)]
public partial class 文本编辑器 : UserControl {
    public 文本编辑器() {
        InitializeComponent();
    }
    /// <summary>
    /// Invoke runs the call synchronously on the control's UI thread, so worker threads may call
    /// this once the handle exists.
    /// </summary>
    public void AppendText(string 文本) => Invoke(new Action<string>(编辑框.AppendText), 文本);
    public void 输入(string 文本) => Invoke(new Action<string>(编辑框.输入), 文本);
    private void 文本编辑器_Load(object sender, EventArgs e) {
        
    }

    private void 按钮撤回_Click(object sender, EventArgs e) {
        编辑框.撤销();
    }

    private void 按钮重做_Click(object sender, EventArgs e) {
        编辑框.重做();
    }
}
