using System;
using System.Windows.Forms;

namespace ThanksBLL
{
    /// <summary>
    /// 工具箱窗口：开始时显示，停止时关闭；关闭只是隐藏，下次开始可以再显示
    /// </summary>
    public class ToolboxForm : Form
    {
        public ToolboxForm()
        {
            this.Text = "工具箱";
            this.ShowIcon = false;
            this.CreateHandle();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
