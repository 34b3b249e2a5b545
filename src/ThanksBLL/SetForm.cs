using System;
using System.Drawing;
using System.Windows.Forms;
using Danmu;

namespace ThanksBLL
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public partial class SetForm : Form
    {
        public static int hwnd = 0;

        private ControlBLL control = new ControlBLL();

        public SetForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 开始抓取礼物
        /// </summary>
        public void Start()
        {
            control.start();
        }

        /// <summary>
        /// 停止抓取礼物
        /// </summary>
        public void Stop()
        {
            control.stop();
        }

        public static void updateNew(bool value)
        {
            ThanksBLL.hasNew = value;
        }

        /// <summary>
        /// 只有勾选描边时描边的设置才可用
        /// </summary>
        public void refreshOutLineState()
        {
            bool useOutLine = useOutLineCheckBox.Checked;
            outLineAlpha.Enabled = useOutLine;
            outlineColorPanel.Enabled = useOutLine;
            outlineSizeValue.Enabled = useOutLine;
        }

        private void useOutLineCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            refreshOutLineState();
        }

        private void randomColorCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            randomColorType.Enabled = randomColorCheckBox.Checked;
        }

        private void fontButton_Click(object sender, EventArgs e)
        {
            fontDialog.Font = new Font(fontButton.Text, (float)sizeNumericUpDown.Value);
            if (fontDialog.ShowDialog() == DialogResult.OK)
            {
                fontButton.Text = fontDialog.Font.Name;
            }
        }

        private void colorPanel_Click(object sender, EventArgs e)
        {
            Panel panel = (Panel)sender;
            ColorDialog dialog = panel == foreColorPanel ? foreColorDialog : panel == backgroundPanel ? backgroundColorDialog : outLineColorDialog;
            dialog.Color = panel.BackColor;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                panel.BackColor = dialog.Color;
            }
        }

        private void toolboxFolderButton_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                toolboxFolderLabel.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void answerButton_Click(object sender, EventArgs e)
        {
            new AnswerForm().ShowDialog(this);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                ThanksBLL.RoomName = roomNameTextBox.Text.Trim();
                ThanksBLL.ThanksString = thanksStringTextBox.Text.Trim();
                ThanksBLL.NoThanksString = noThanksStringTextBox.Text.Trim();
                ThanksBLL.ShowSecond = int.Parse(showSecondTextBox.Text.Trim());
                ThanksBLL.ShowSize = int.Parse(showSizeTextBox.Text.Trim());
                ThanksBLL.isNoThanks = noThanksStringCheckBox.Checked;
                ThanksBLL.isUseToolBox = useToolBoxCheckBox.Checked;
                ThanksBLL.isSaveRecord = toolboxSaveRecordCheckBox.Checked;
                ThanksBLL.saveFolderDir = toolboxFolderLabel.Text.Contains(Common.TEXT("未选择")) ? "" : toolboxFolderLabel.Text;
                ThanksBLL.isThankFreeGift = !giftLimitNotThankFreeGift.Checked;
                ThanksBLL.delayFeeGiftSecond = int.Parse(delayShowSecondTextBox.Text.Trim());
                ThanksBLL.isUseThanks = isUseThanksCheckBox.Checked;
                ThanksBLL.isUseAnswer = isUseAnswerCheckBox.Checked;
                ThanksBLL.answerLines = int.Parse(answerLinesTextBox.Text.Trim());
                ThanksBLL.answerSecond = int.Parse(answerSecondTextBox.Text.Trim());
                ThanksBLL.confirm(hwnd);
            }
            catch (Exception ex)
            {
                Common.showError(ex);
                return;
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
