namespace ThanksBLL
{
    partial class SetForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.Button fontButton;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.NumericUpDown sizeNumericUpDown;
        public System.Windows.Forms.CheckBox isASCIICheckBox;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.Panel foreColorPanel;
        private System.Windows.Forms.Label label4;
        public System.Windows.Forms.TextBox foreColorAplha;
        private System.Windows.Forms.Label label5;
        public System.Windows.Forms.Panel backgroundPanel;
        private System.Windows.Forms.Label label6;
        public System.Windows.Forms.TextBox backGroundAlpha;
        public System.Windows.Forms.CheckBox randomColorCheckBox;
        public System.Windows.Forms.ComboBox randomColorType;
        public System.Windows.Forms.CheckBox isB;
        public System.Windows.Forms.CheckBox isI;
        public System.Windows.Forms.CheckBox isU;
        public System.Windows.Forms.CheckBox useOutLineCheckBox;
        public System.Windows.Forms.Panel outlineColorPanel;
        private System.Windows.Forms.Label label7;
        public System.Windows.Forms.TextBox outLineAlpha;
        private System.Windows.Forms.Label label8;
        public System.Windows.Forms.NumericUpDown outlineSizeValue;
        private System.Windows.Forms.Label label9;
        public System.Windows.Forms.TextBox roomNameTextBox;
        public System.Windows.Forms.CheckBox isUseThanksCheckBox;
        private System.Windows.Forms.Label label10;
        public System.Windows.Forms.TextBox thanksStringTextBox;
        public System.Windows.Forms.Label thankStringHintLabel;
        public System.Windows.Forms.CheckBox noThanksStringCheckBox;
        public System.Windows.Forms.TextBox noThanksStringTextBox;
        private System.Windows.Forms.Label label11;
        public System.Windows.Forms.TextBox showSecondTextBox;
        private System.Windows.Forms.Label label12;
        public System.Windows.Forms.TextBox showSizeTextBox;
        private System.Windows.Forms.Label label13;
        public System.Windows.Forms.TextBox delayShowSecondTextBox;
        public System.Windows.Forms.RadioButton giftLimitNoneRadioButton;
        public System.Windows.Forms.RadioButton giftLimitNotThankFreeGift;
        public System.Windows.Forms.CheckBox isUseAnswerCheckBox;
        private System.Windows.Forms.Label label14;
        public System.Windows.Forms.TextBox answerSecondTextBox;
        private System.Windows.Forms.Label label15;
        public System.Windows.Forms.TextBox answerLinesTextBox;
        private System.Windows.Forms.Button answerButton;
        public System.Windows.Forms.CheckBox useToolBoxCheckBox;
        public System.Windows.Forms.CheckBox toolboxSaveRecordCheckBox;
        public System.Windows.Forms.Label toolboxFolderLabel;
        private System.Windows.Forms.Button toolboxFolderButton;
        public System.Windows.Forms.Label aboutLabel;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.FontDialog fontDialog;
        public System.Windows.Forms.ColorDialog foreColorDialog;
        public System.Windows.Forms.ColorDialog backgroundColorDialog;
        public System.Windows.Forms.ColorDialog outLineColorDialog;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.fontButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.sizeNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.isASCIICheckBox = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.foreColorPanel = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.foreColorAplha = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.backgroundPanel = new System.Windows.Forms.Panel();
            this.label6 = new System.Windows.Forms.Label();
            this.backGroundAlpha = new System.Windows.Forms.TextBox();
            this.randomColorCheckBox = new System.Windows.Forms.CheckBox();
            this.randomColorType = new System.Windows.Forms.ComboBox();
            this.isB = new System.Windows.Forms.CheckBox();
            this.isI = new System.Windows.Forms.CheckBox();
            this.isU = new System.Windows.Forms.CheckBox();
            this.useOutLineCheckBox = new System.Windows.Forms.CheckBox();
            this.outlineColorPanel = new System.Windows.Forms.Panel();
            this.label7 = new System.Windows.Forms.Label();
            this.outLineAlpha = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.outlineSizeValue = new System.Windows.Forms.NumericUpDown();
            this.label9 = new System.Windows.Forms.Label();
            this.roomNameTextBox = new System.Windows.Forms.TextBox();
            this.isUseThanksCheckBox = new System.Windows.Forms.CheckBox();
            this.label10 = new System.Windows.Forms.Label();
            this.thanksStringTextBox = new System.Windows.Forms.TextBox();
            this.thankStringHintLabel = new System.Windows.Forms.Label();
            this.noThanksStringCheckBox = new System.Windows.Forms.CheckBox();
            this.noThanksStringTextBox = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.showSecondTextBox = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.showSizeTextBox = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.delayShowSecondTextBox = new System.Windows.Forms.TextBox();
            this.giftLimitNoneRadioButton = new System.Windows.Forms.RadioButton();
            this.giftLimitNotThankFreeGift = new System.Windows.Forms.RadioButton();
            this.isUseAnswerCheckBox = new System.Windows.Forms.CheckBox();
            this.label14 = new System.Windows.Forms.Label();
            this.answerSecondTextBox = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.answerLinesTextBox = new System.Windows.Forms.TextBox();
            this.answerButton = new System.Windows.Forms.Button();
            this.useToolBoxCheckBox = new System.Windows.Forms.CheckBox();
            this.toolboxSaveRecordCheckBox = new System.Windows.Forms.CheckBox();
            this.toolboxFolderLabel = new System.Windows.Forms.Label();
            this.toolboxFolderButton = new System.Windows.Forms.Button();
            this.aboutLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.fontDialog = new System.Windows.Forms.FontDialog();
            this.foreColorDialog = new System.Windows.Forms.ColorDialog();
            this.backgroundColorDialog = new System.Windows.Forms.ColorDialog();
            this.outLineColorDialog = new System.Windows.Forms.ColorDialog();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            ((System.ComponentModel.ISupportInitialize)(this.sizeNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.outlineSizeValue)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "字体";
            // 
            // fontButton
            // 
            this.fontButton.Location = new System.Drawing.Point(80, 10);
            this.fontButton.Name = "fontButton";
            this.fontButton.Size = new System.Drawing.Size(120, 23);
            this.fontButton.TabIndex = 1;
            this.fontButton.Text = "宋体";
            this.fontButton.UseVisualStyleBackColor = true;
            this.fontButton.Click += new System.EventHandler(this.fontButton_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(220, 15);
            this.label2.Name = "label2";
            this.label2.TabIndex = 2;
            this.label2.Text = "字号";
            // 
            // sizeNumericUpDown
            // 
            this.sizeNumericUpDown.Location = new System.Drawing.Point(260, 11);
            this.sizeNumericUpDown.Name = "sizeNumericUpDown";
            this.sizeNumericUpDown.Size = new System.Drawing.Size(60, 21);
            this.sizeNumericUpDown.TabIndex = 3;
            this.sizeNumericUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.sizeNumericUpDown.Maximum = new decimal(new int[] { 500, 0, 0, 0 });
            this.sizeNumericUpDown.Value = new decimal(new int[] { 20, 0, 0, 0 });
            // 
            // isASCIICheckBox
            // 
            this.isASCIICheckBox.AutoSize = true;
            this.isASCIICheckBox.Location = new System.Drawing.Point(340, 13);
            this.isASCIICheckBox.Name = "isASCIICheckBox";
            this.isASCIICheckBox.TabIndex = 4;
            this.isASCIICheckBox.Text = "ASCII 文本";
            this.isASCIICheckBox.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 45);
            this.label3.Name = "label3";
            this.label3.TabIndex = 5;
            this.label3.Text = "文字颜色";
            // 
            // foreColorPanel
            // 
            this.foreColorPanel.Location = new System.Drawing.Point(80, 40);
            this.foreColorPanel.Name = "foreColorPanel";
            this.foreColorPanel.Size = new System.Drawing.Size(40, 21);
            this.foreColorPanel.TabIndex = 6;
            this.foreColorPanel.BackColor = System.Drawing.Color.White;
            this.foreColorPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.foreColorPanel.Click += new System.EventHandler(this.colorPanel_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(130, 45);
            this.label4.Name = "label4";
            this.label4.TabIndex = 7;
            this.label4.Text = "不透明度";
            // 
            // foreColorAplha
            // 
            this.foreColorAplha.Location = new System.Drawing.Point(190, 41);
            this.foreColorAplha.Name = "foreColorAplha";
            this.foreColorAplha.Size = new System.Drawing.Size(40, 21);
            this.foreColorAplha.TabIndex = 8;
            this.foreColorAplha.Text = "100";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(250, 45);
            this.label5.Name = "label5";
            this.label5.TabIndex = 9;
            this.label5.Text = "背景颜色";
            // 
            // backgroundPanel
            // 
            this.backgroundPanel.Location = new System.Drawing.Point(310, 40);
            this.backgroundPanel.Name = "backgroundPanel";
            this.backgroundPanel.Size = new System.Drawing.Size(40, 21);
            this.backgroundPanel.TabIndex = 10;
            this.backgroundPanel.BackColor = System.Drawing.Color.Black;
            this.backgroundPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.backgroundPanel.Click += new System.EventHandler(this.colorPanel_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(360, 45);
            this.label6.Name = "label6";
            this.label6.TabIndex = 11;
            this.label6.Text = "不透明度";
            // 
            // backGroundAlpha
            // 
            this.backGroundAlpha.Location = new System.Drawing.Point(420, 41);
            this.backGroundAlpha.Name = "backGroundAlpha";
            this.backGroundAlpha.Size = new System.Drawing.Size(40, 21);
            this.backGroundAlpha.TabIndex = 12;
            this.backGroundAlpha.Text = "0";
            // 
            // randomColorCheckBox
            // 
            this.randomColorCheckBox.AutoSize = true;
            this.randomColorCheckBox.Location = new System.Drawing.Point(12, 73);
            this.randomColorCheckBox.Name = "randomColorCheckBox";
            this.randomColorCheckBox.TabIndex = 13;
            this.randomColorCheckBox.Text = "随机颜色";
            this.randomColorCheckBox.UseVisualStyleBackColor = true;
            this.randomColorCheckBox.CheckedChanged += new System.EventHandler(this.randomColorCheckBox_CheckedChanged);
            // 
            // randomColorType
            // 
            this.randomColorType.Location = new System.Drawing.Point(100, 70);
            this.randomColorType.Name = "randomColorType";
            this.randomColorType.Size = new System.Drawing.Size(100, 20);
            this.randomColorType.TabIndex = 14;
            this.randomColorType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.randomColorType.Enabled = false;
            this.randomColorType.Items.AddRange(new object[] {
            "任意颜色",
            "亮色",
            "暗色"});
            // 
            // isB
            // 
            this.isB.AutoSize = true;
            this.isB.Location = new System.Drawing.Point(220, 73);
            this.isB.Name = "isB";
            this.isB.TabIndex = 15;
            this.isB.Text = "粗体";
            this.isB.UseVisualStyleBackColor = true;
            // 
            // isI
            // 
            this.isI.AutoSize = true;
            this.isI.Location = new System.Drawing.Point(280, 73);
            this.isI.Name = "isI";
            this.isI.TabIndex = 16;
            this.isI.Text = "斜体";
            this.isI.UseVisualStyleBackColor = true;
            // 
            // isU
            // 
            this.isU.AutoSize = true;
            this.isU.Location = new System.Drawing.Point(340, 73);
            this.isU.Name = "isU";
            this.isU.TabIndex = 17;
            this.isU.Text = "下划线";
            this.isU.UseVisualStyleBackColor = true;
            // 
            // useOutLineCheckBox
            // 
            this.useOutLineCheckBox.AutoSize = true;
            this.useOutLineCheckBox.Location = new System.Drawing.Point(12, 103);
            this.useOutLineCheckBox.Name = "useOutLineCheckBox";
            this.useOutLineCheckBox.TabIndex = 18;
            this.useOutLineCheckBox.Text = "描边";
            this.useOutLineCheckBox.UseVisualStyleBackColor = true;
            this.useOutLineCheckBox.CheckedChanged += new System.EventHandler(this.useOutLineCheckBox_CheckedChanged);
            // 
            // outlineColorPanel
            // 
            this.outlineColorPanel.Location = new System.Drawing.Point(80, 100);
            this.outlineColorPanel.Name = "outlineColorPanel";
            this.outlineColorPanel.Size = new System.Drawing.Size(40, 21);
            this.outlineColorPanel.TabIndex = 19;
            this.outlineColorPanel.BackColor = System.Drawing.Color.Black;
            this.outlineColorPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.outlineColorPanel.Click += new System.EventHandler(this.colorPanel_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(130, 105);
            this.label7.Name = "label7";
            this.label7.TabIndex = 20;
            this.label7.Text = "不透明度";
            // 
            // outLineAlpha
            // 
            this.outLineAlpha.Location = new System.Drawing.Point(190, 101);
            this.outLineAlpha.Name = "outLineAlpha";
            this.outLineAlpha.Size = new System.Drawing.Size(40, 21);
            this.outLineAlpha.TabIndex = 21;
            this.outLineAlpha.Text = "100";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(250, 105);
            this.label8.Name = "label8";
            this.label8.TabIndex = 22;
            this.label8.Text = "粗细";
            // 
            // outlineSizeValue
            // 
            this.outlineSizeValue.Location = new System.Drawing.Point(290, 101);
            this.outlineSizeValue.Name = "outlineSizeValue";
            this.outlineSizeValue.Size = new System.Drawing.Size(60, 21);
            this.outlineSizeValue.TabIndex = 23;
            this.outlineSizeValue.Maximum = new decimal(new int[] { 50, 0, 0, 0 });
            this.outlineSizeValue.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(12, 140);
            this.label9.Name = "label9";
            this.label9.TabIndex = 24;
            this.label9.Text = "房间号";
            // 
            // roomNameTextBox
            // 
            this.roomNameTextBox.Location = new System.Drawing.Point(100, 136);
            this.roomNameTextBox.Name = "roomNameTextBox";
            this.roomNameTextBox.Size = new System.Drawing.Size(200, 21);
            this.roomNameTextBox.TabIndex = 25;
            this.roomNameTextBox.Text = "";
            // 
            // isUseThanksCheckBox
            // 
            this.isUseThanksCheckBox.AutoSize = true;
            this.isUseThanksCheckBox.Location = new System.Drawing.Point(320, 138);
            this.isUseThanksCheckBox.Name = "isUseThanksCheckBox";
            this.isUseThanksCheckBox.TabIndex = 26;
            this.isUseThanksCheckBox.Text = "开启答谢";
            this.isUseThanksCheckBox.UseVisualStyleBackColor = true;
            this.isUseThanksCheckBox.Checked = true;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(12, 170);
            this.label10.Name = "label10";
            this.label10.TabIndex = 27;
            this.label10.Text = "答谢内容";
            // 
            // thanksStringTextBox
            // 
            this.thanksStringTextBox.Location = new System.Drawing.Point(100, 166);
            this.thanksStringTextBox.Name = "thanksStringTextBox";
            this.thanksStringTextBox.Size = new System.Drawing.Size(250, 60);
            this.thanksStringTextBox.TabIndex = 28;
            this.thanksStringTextBox.Text = "感谢$sender$赠送的$num$个$gift$ $combo$";
            this.thanksStringTextBox.Multiline = true;
            // 
            // thankStringHintLabel
            // 
            this.thankStringHintLabel.AutoSize = true;
            this.thankStringHintLabel.Location = new System.Drawing.Point(360, 166);
            this.thankStringHintLabel.Name = "thankStringHintLabel";
            this.thankStringHintLabel.TabIndex = 29;
            this.thankStringHintLabel.Text = "收到礼物时的回复\r\n$sender$代表用户名\r\n$gift$代表礼物名称\r\n$num$代表礼物数量";
            // 
            // noThanksStringCheckBox
            // 
            this.noThanksStringCheckBox.AutoSize = true;
            this.noThanksStringCheckBox.Location = new System.Drawing.Point(12, 237);
            this.noThanksStringCheckBox.Name = "noThanksStringCheckBox";
            this.noThanksStringCheckBox.TabIndex = 30;
            this.noThanksStringCheckBox.Text = "没有礼物时显示";
            this.noThanksStringCheckBox.UseVisualStyleBackColor = true;
            this.noThanksStringCheckBox.Checked = true;
            // 
            // noThanksStringTextBox
            // 
            this.noThanksStringTextBox.Location = new System.Drawing.Point(130, 234);
            this.noThanksStringTextBox.Name = "noThanksStringTextBox";
            this.noThanksStringTextBox.Size = new System.Drawing.Size(220, 21);
            this.noThanksStringTextBox.TabIndex = 31;
            this.noThanksStringTextBox.Text = "o(∩_∩)o 送礼物上电视啦";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(12, 270);
            this.label11.Name = "label11";
            this.label11.TabIndex = 32;
            this.label11.Text = "显示时间(秒)";
            // 
            // showSecondTextBox
            // 
            this.showSecondTextBox.Location = new System.Drawing.Point(100, 266);
            this.showSecondTextBox.Name = "showSecondTextBox";
            this.showSecondTextBox.Size = new System.Drawing.Size(40, 21);
            this.showSecondTextBox.TabIndex = 33;
            this.showSecondTextBox.Text = "10";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(160, 270);
            this.label12.Name = "label12";
            this.label12.TabIndex = 34;
            this.label12.Text = "最多显示条数";
            // 
            // showSizeTextBox
            // 
            this.showSizeTextBox.Location = new System.Drawing.Point(250, 266);
            this.showSizeTextBox.Name = "showSizeTextBox";
            this.showSizeTextBox.Size = new System.Drawing.Size(40, 21);
            this.showSizeTextBox.TabIndex = 35;
            this.showSizeTextBox.Text = "10";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(310, 270);
            this.label13.Name = "label13";
            this.label13.TabIndex = 36;
            this.label13.Text = "付费礼物多显示(秒)";
            // 
            // delayShowSecondTextBox
            // 
            this.delayShowSecondTextBox.Location = new System.Drawing.Point(430, 266);
            this.delayShowSecondTextBox.Name = "delayShowSecondTextBox";
            this.delayShowSecondTextBox.Size = new System.Drawing.Size(40, 21);
            this.delayShowSecondTextBox.TabIndex = 37;
            this.delayShowSecondTextBox.Text = "5";
            // 
            // giftLimitNoneRadioButton
            // 
            this.giftLimitNoneRadioButton.AutoSize = true;
            this.giftLimitNoneRadioButton.Location = new System.Drawing.Point(12, 298);
            this.giftLimitNoneRadioButton.Name = "giftLimitNoneRadioButton";
            this.giftLimitNoneRadioButton.TabIndex = 38;
            this.giftLimitNoneRadioButton.Text = "答谢全部礼物";
            this.giftLimitNoneRadioButton.UseVisualStyleBackColor = true;
            this.giftLimitNoneRadioButton.Checked = true;
            // 
            // giftLimitNotThankFreeGift
            // 
            this.giftLimitNotThankFreeGift.AutoSize = true;
            this.giftLimitNotThankFreeGift.Location = new System.Drawing.Point(130, 298);
            this.giftLimitNotThankFreeGift.Name = "giftLimitNotThankFreeGift";
            this.giftLimitNotThankFreeGift.TabIndex = 39;
            this.giftLimitNotThankFreeGift.Text = "不答谢免费礼物";
            this.giftLimitNotThankFreeGift.UseVisualStyleBackColor = true;
            // 
            // isUseAnswerCheckBox
            // 
            this.isUseAnswerCheckBox.AutoSize = true;
            this.isUseAnswerCheckBox.Location = new System.Drawing.Point(12, 333);
            this.isUseAnswerCheckBox.Name = "isUseAnswerCheckBox";
            this.isUseAnswerCheckBox.TabIndex = 40;
            this.isUseAnswerCheckBox.Text = "开启自动回答";
            this.isUseAnswerCheckBox.UseVisualStyleBackColor = true;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(130, 335);
            this.label14.Name = "label14";
            this.label14.TabIndex = 41;
            this.label14.Text = "显示时间(秒)";
            // 
            // answerSecondTextBox
            // 
            this.answerSecondTextBox.Location = new System.Drawing.Point(210, 331);
            this.answerSecondTextBox.Name = "answerSecondTextBox";
            this.answerSecondTextBox.Size = new System.Drawing.Size(40, 21);
            this.answerSecondTextBox.TabIndex = 42;
            this.answerSecondTextBox.Text = "5";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(270, 335);
            this.label15.Name = "label15";
            this.label15.TabIndex = 43;
            this.label15.Text = "最多条数";
            // 
            // answerLinesTextBox
            // 
            this.answerLinesTextBox.Location = new System.Drawing.Point(330, 331);
            this.answerLinesTextBox.Name = "answerLinesTextBox";
            this.answerLinesTextBox.Size = new System.Drawing.Size(40, 21);
            this.answerLinesTextBox.TabIndex = 44;
            this.answerLinesTextBox.Text = "3";
            // 
            // answerButton
            // 
            this.answerButton.Location = new System.Drawing.Point(390, 330);
            this.answerButton.Name = "answerButton";
            this.answerButton.Size = new System.Drawing.Size(75, 23);
            this.answerButton.TabIndex = 45;
            this.answerButton.Text = "回答设置";
            this.answerButton.UseVisualStyleBackColor = true;
            this.answerButton.Click += new System.EventHandler(this.answerButton_Click);
            // 
            // useToolBoxCheckBox
            // 
            this.useToolBoxCheckBox.AutoSize = true;
            this.useToolBoxCheckBox.Location = new System.Drawing.Point(12, 368);
            this.useToolBoxCheckBox.Name = "useToolBoxCheckBox";
            this.useToolBoxCheckBox.TabIndex = 46;
            this.useToolBoxCheckBox.Text = "开启工具箱";
            this.useToolBoxCheckBox.UseVisualStyleBackColor = true;
            // 
            // toolboxSaveRecordCheckBox
            // 
            this.toolboxSaveRecordCheckBox.AutoSize = true;
            this.toolboxSaveRecordCheckBox.Location = new System.Drawing.Point(130, 368);
            this.toolboxSaveRecordCheckBox.Name = "toolboxSaveRecordCheckBox";
            this.toolboxSaveRecordCheckBox.TabIndex = 47;
            this.toolboxSaveRecordCheckBox.Text = "保存记录";
            this.toolboxSaveRecordCheckBox.UseVisualStyleBackColor = true;
            // 
            // toolboxFolderLabel
            // 
            this.toolboxFolderLabel.AutoSize = true;
            this.toolboxFolderLabel.Location = new System.Drawing.Point(220, 370);
            this.toolboxFolderLabel.Name = "toolboxFolderLabel";
            this.toolboxFolderLabel.TabIndex = 48;
            this.toolboxFolderLabel.Text = "未选择";
            // 
            // toolboxFolderButton
            // 
            this.toolboxFolderButton.Location = new System.Drawing.Point(390, 365);
            this.toolboxFolderButton.Name = "toolboxFolderButton";
            this.toolboxFolderButton.Size = new System.Drawing.Size(75, 23);
            this.toolboxFolderButton.TabIndex = 49;
            this.toolboxFolderButton.Text = "选择文件夹";
            this.toolboxFolderButton.UseVisualStyleBackColor = true;
            this.toolboxFolderButton.Click += new System.EventHandler(this.toolboxFolderButton_Click);
            // 
            // aboutLabel
            // 
            this.aboutLabel.AutoSize = true;
            this.aboutLabel.Location = new System.Drawing.Point(12, 410);
            this.aboutLabel.Name = "aboutLabel";
            this.aboutLabel.TabIndex = 50;
            this.aboutLabel.Text = "云帆工作室 技术支持";
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(310, 405);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 51;
            this.okButton.Text = "确定";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(390, 405);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 52;
            this.cancelButton.Text = "取消";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // SetForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(480, 440);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.aboutLabel);
            this.Controls.Add(this.toolboxFolderButton);
            this.Controls.Add(this.toolboxFolderLabel);
            this.Controls.Add(this.toolboxSaveRecordCheckBox);
            this.Controls.Add(this.useToolBoxCheckBox);
            this.Controls.Add(this.answerButton);
            this.Controls.Add(this.answerLinesTextBox);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.answerSecondTextBox);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.isUseAnswerCheckBox);
            this.Controls.Add(this.giftLimitNotThankFreeGift);
            this.Controls.Add(this.giftLimitNoneRadioButton);
            this.Controls.Add(this.delayShowSecondTextBox);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.showSizeTextBox);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.showSecondTextBox);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.noThanksStringTextBox);
            this.Controls.Add(this.noThanksStringCheckBox);
            this.Controls.Add(this.thankStringHintLabel);
            this.Controls.Add(this.thanksStringTextBox);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.isUseThanksCheckBox);
            this.Controls.Add(this.roomNameTextBox);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.outlineSizeValue);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.outLineAlpha);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.outlineColorPanel);
            this.Controls.Add(this.useOutLineCheckBox);
            this.Controls.Add(this.isU);
            this.Controls.Add(this.isI);
            this.Controls.Add(this.isB);
            this.Controls.Add(this.randomColorType);
            this.Controls.Add(this.randomColorCheckBox);
            this.Controls.Add(this.backGroundAlpha);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.backgroundPanel);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.foreColorAplha);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.foreColorPanel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.isASCIICheckBox);
            this.Controls.Add(this.sizeNumericUpDown);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.fontButton);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "设置";
            ((System.ComponentModel.ISupportInitialize)(this.sizeNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.outlineSizeValue)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
