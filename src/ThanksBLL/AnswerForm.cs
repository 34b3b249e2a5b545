/*
 * Lets the user maintain keyword-to-answer rules held in a shared AnswerListModel: add, edit,
 * delete, clear, back up to a JSON text file and import from one. Each list row's Tag holds the
 * rule's guid, and the handlers that act on a row find the model by a linear guid scan rather than
 * by row position. Selecting a row fills the input boxes and arms the submit button with that guid
 * in its Tag, and submitting writes the boxes back to the model. Every successful change is
 * followed by refreshListView, which rebuilds all rows from the list. checkSameKey keeps keywords
 * unique, case-insensitively, across rules on add, edit and import.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Danmu;
using System.Linq;

namespace ThanksBLL
{
    public partial class AnswerForm : Form
    {
        /// <summary>
        /// When true, exceptions caught by the refresh, delete, edit and import handlers are shown
        /// to the user; when false they are swallowed silently. The backup handler shows its errors
        /// regardless of this flag.
        /// </summary>
        public static bool isDebug = true;

        private AnswerListModel answerListModel;
        public AnswerForm()
        {
            InitializeComponent();
            // The model is a reference type, so this field points at the same object held in
            // ThanksBLL.answerListModel, and every edit below changes that shared object directly.
            answerListModel = ThanksBLL.answerListModel;
            // Builds the rows at once so the form opens showing the existing rules.
            refreshListView();
        }

        private void clearListButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("你确定要清空吗?", "清空", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // With no shared model, an empty one is created so the clear still leaves a usable
                // list; that new object is held only by this form.
                if (answerListModel == null)
                {
                    answerListModel = new AnswerListModel();
                }
                // The clear runs under a lock on the model object itself, so it is serialized with
                // any other code that locks the same object.
                lock (answerListModel)
                {
                    answerListModel.list.Clear();
                }
                // Rows are cleared directly instead of through refreshListView, since the list is
                // now empty.
                mainListView.Items.Clear();
            }
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            // Both inputs are trimmed before the empty checks, so whitespace-only input is
            // rejected.
            string key = keysTextBox.Text.Trim();
            string answer = answerTextBox.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                Common.showError("关键字不能为空");
                return;
            }
            if (string.IsNullOrEmpty(answer))
            {
                Common.showError("答案不能为空");
                return;
            }
            string sameKey;
            // The key text may hold several comma-separated keywords; if any one of them is
            // already used by any rule, the whole add is refused.
            bool hasSame = checkSameKey(key, out sameKey);
            if (!hasSame)
            {
                // The constructor splits the key text into keywords and assigns a fresh guid.
                answerListModel.list.Add(new AnswerModel(key, answer));
            }
            else
            {
                Common.showError("关键词[" + sameKey + "]已存在, 请重新设置");
                return;
            }
            refreshListView();
            // Inputs are cleared only after a successful add, so a rejected entry stays in the
            // boxes for correction.
            answerTextBox.Text = "";
            keysTextBox.Text = "";
        }

        private void clearInputButton_Click(object sender, EventArgs e)
        {
            keysTextBox.Text = "";
            answerTextBox.Text = "";
        }

        /// <summary>
        /// Rebuilds all rows from the model list in order: column 1 is a 1-based running number
        /// that counts only non-null items (a list [a, null, b] shows 1 and 2), column 2 the
        /// comma-joined keywords, column 3 the answer, and Tag the guid that other handlers use to
        /// find the model.
        /// </summary>
        private void refreshListView()
        {
            try
            {
                mainListView.Items.Clear();
                int i = 1;
                foreach (AnswerModel item in answerListModel.list)
                {
                    if (item == null) continue;
                    ListViewItem listItem = new ListViewItem();
                    listItem.Text = (i++).ToString();
                    listItem.SubItems.Add(item.getKeysString());
                    listItem.SubItems.Add(item.answer);
                    listItem.Tag = item.guid;
                    mainListView.Items.Add(listItem);
                }
            }
            catch (Exception e)
            {
                if (isDebug)
                {
                    Common.showError(e);
                }
            }
        }

        private void deleteButton_Click(object sender, EventArgs e)
        {
            try
            {
                string guid = "";
                if (mainListView.SelectedItems != null && mainListView.SelectedItems.Count > 0)
                {
                    // Tag holds the guid string set by refreshListView; MultiSelect is off, so
                    // index 0 is the one selected row.
                    guid = mainListView.SelectedItems[0].Tag.ToString();
                }
                else
                {
                    Common.showError("请先选中项后删除");
                    return;
                }
                int index = -1;
                AnswerModel model = null;
                // The model is found by guid, not by row index, because row numbers are
                // display-only.
                for (int i = 0; i < answerListModel.list.Count; i++)
                {
                    AnswerModel tmp = answerListModel.list[i];
                    if (tmp.guid.ToString() == guid)
                    {
                        model = tmp;
                        index = i;
                        break;
                    }
                }
                // If no model carries the selected guid, nothing is removed and an error is shown.
                if (index >= 0 && model != null)
                {
                    answerListModel.list.RemoveAt(index);
                }
                else
                {
                    Common.showError("删除失败");
                    return;
                }
                refreshListView();
            }
            catch (Exception ex)
            {
                if (isDebug)
                {
                    Common.showError(ex);
                }
            }
        }

        private void submitEditButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(keysTextBox.Text.Trim()))
            {
                Common.showError("关键字不能为空");
                return;
            }
            if (string.IsNullOrEmpty(answerTextBox.Text.Trim()))
            {
                Common.showError("答案不能为空");
                return;
            }
            // The guid was placed in the Tag by editButton_Click; an empty Tag means no row is
            // armed for editing, so the button is disabled again.
            string guid = submitEditButton.Tag.ToString().Trim();
            if (string.IsNullOrEmpty(guid))
            {
                Common.showError("提交失败, 请重新选择编辑项");
                submitEditButton.Enabled = false;
                return;
            }
            AnswerModel updateModel = null;
            for (int i = 0; i < answerListModel.list.Count; i++)
            {
                AnswerModel tmp = answerListModel.list[i];
                if (tmp.guid.ToString() == guid)
                {
                    updateModel = tmp;
                    break;
                }
            }
            if (updateModel != null)
            {
                string sameKey;
                // Passing the guid leaves the edited rule itself out of the duplicate check:
                // resubmitting rule X with its own keyword 'hi' passes, but 'hi' already held by
                // another rule fails.
                bool hasSame = checkSameKey(keysTextBox.Text.Trim(), out sameKey, guid);
                if (!hasSame)
                {
                    // Keywords are re-split from the text box, replacing the old list, and the
                    // model is changed in place, so its guid and list position stay the same.
                    updateModel.keys = AnswerModel.generateKeys(keysTextBox.Text.Trim());
                    updateModel.answer = answerTextBox.Text.Trim();
                    answerTextBox.Text = "";
                    keysTextBox.Text = "";
                }
                else
                {
                    Common.showError("关键词[" + sameKey + "]已存在, 请重新设置");
                    return;
                }
            }
            else
            {
                Common.showError("编辑失败");
                return;
            }
            refreshListView();
            // Disarms submit until another row is loaded for editing.
            submitEditButton.Enabled = false;
            MessageBox.Show("编辑成功");
        }

        /// <summary>
        /// Loads the selected rule into the input boxes and arms submit with its guid;
        /// mainListView_ItemSelectionChanged also calls it, which is how editing starts, since the
        /// edit button is hidden.
        /// </summary>
        private void editButton_Click(object sender, EventArgs e)
        {
            try
            {
                string guid = "";
                if (mainListView.SelectedItems != null && mainListView.SelectedItems.Count > 0)
                {
                    guid = mainListView.SelectedItems[0].Tag.ToString();
                }
                else
                {
                    Common.showError("请先选中项后进行编辑");
                    return;
                }
                AnswerModel editModel = null;
                for (int i = 0; i < answerListModel.list.Count; i++)
                {
                    AnswerModel tmp = answerListModel.list[i];
                    if (tmp.guid.ToString() == guid)
                    {
                        editModel = tmp;
                        break;
                    }
                }
                if (editModel != null)
                {
                    keysTextBox.Text = editModel.getKeysString();
                    answerTextBox.Text = editModel.answer;
                    // The guid is stored rather than the row, so submit still finds the model
                    // after the rows are rebuilt.
                    submitEditButton.Tag = editModel.guid;
                    submitEditButton.Enabled = true;
                }
                else
                {
                    Common.showError("编辑失败");
                    return;
                }
            }
            catch (Exception ex)
            {
                if (isDebug)
                {
                    Common.showError(ex);
                }
            }
        }

        private void backupButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog save = new SaveFileDialog();
            try
            {
                save.FileName = Common.TEXT("自动回答备份文件.txt");
                save.Filter = Common.TEXT("txt files(*.txt)|*.txt|All files(*.*)|*.*");
                save.DefaultExt = Common.TEXT("txt");
                string savePath = Common.TEXT("C:/temp.txt");
                // The whole model is serialized to JSON before the dialog opens; the file receives
                // this JSON unchanged, the format importButton_Click reads back.
                string backupText = answerListModel.ToJson();
                if (save.ShowDialog() == DialogResult.OK)
                {
                    savePath = save.FileName;
                    // A StreamWriter built from a path alone writes UTF-8 and overwrites an
                    // existing file; the using block closes the file before the success message.
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(savePath))
                    {
                        sw.Write(backupText);
                    }
                    MessageBox.Show("备份成功");
                }
            }
            catch (Exception ex)
            {
                Common.showError(ex);
            }
        }

        private void importButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog();
            try
            {
                open.FileName = Common.TEXT("自动回答备份文件.txt");
                open.Filter = Common.TEXT("txt files(*.txt)|*.txt|All files(*.*)|*.*");
                open.DefaultExt = Common.TEXT("txt");
                string savePath = Common.TEXT("C:/temp.txt");
                string backupText = "";
                if (open.ShowDialog() == DialogResult.OK)
                {
                    savePath = open.FileName;
                    try
                    {
                        // Common.GetFileEncodeType picks the encoding from the file, and the raw
                        // bytes are then decoded with it.
                        var encoding = Common.GetFileEncodeType(savePath);
                        byte[] bytes = System.IO.File.ReadAllBytes(savePath);
                        backupText = encoding.GetString(bytes);
                        // An empty file ends the import with no message.
                        if (string.IsNullOrEmpty(backupText))
                        {
                            return;
                        }
                        // Separators are normalized before parsing: runs of tabs collapse to one,
                        // and every tab or full-width comma becomes an ASCII comma, so 'a\t\tb'
                        // turns into 'a\tb' and then 'a,b'. The replacement applies anywhere in
                        // the text, string values included.
                        backupText = backupText.Replace(Common.TEXT("\t\t\t"), Common.TEXT("\t"))
                                            .Replace(Common.TEXT("\t\t"), Common.TEXT("\t"))
                                            .Replace(Common.TEXT("\t"), Common.TEXT(","))
                                            .Replace(Common.TEXT("，"), Common.TEXT(","));
                        // Generate returns null for text it cannot parse, and that case adds
                        // nothing.
                        AnswerListModel importListModel = AnswerListModel.Generate(backupText);
                        if (importListModel != null && importListModel.list.Count() > 0)
                        {
                            string sameKey;
                            bool hasSame;
                            // Each imported rule is checked against the current list, which grows
                            // as rules are added. A rule whose keyword matches an existing rule or
                            // an earlier imported one is skipped entirely, with no notice.
                            foreach (AnswerModel item in importListModel.list)
                            {
                                hasSame = checkSameKey(item.getKeysString(), out sameKey);
                                if (!hasSame)
                                {
                                    answerListModel.list.Add(item);
                                }
                            }
                        }
                        MessageBox.Show("导入备份成功");
                        refreshListView();
                    }
                    catch (System.IO.IOException)
                    {
                        // Only I/O failures get this message; other exceptions reach the outer
                        // handler, which shows them only when isDebug is set.
                        Common.showError(Common.TEXT("导入备份失败, 请检查格式"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (isDebug)
                {
                    Common.showError(ex);
                }
            }
        }

        /// <summary>
        /// 遍历检查关键词中是否已经存在这个关键词了.
        /// </summary>
        /// <param name="key">当前关键词</param>
        /// <param name="sameKey">已有的关键词</param>
        /// <param name="tag">如果与这个tag相同则不视为已存在规则中关键词相同的行</param>
        /// <returns>是否已存在这个关键词在文件中</returns>
        private bool checkSameKey(string key, out string sameKey, string tag = "")
        {
            sameKey = "";
            // With no model there can be no duplicate; a new empty model is created so later adds
            // have a list to write to.
            if (answerListModel == null)
            {
                answerListModel = new AnswerListModel();
                return false;
            }
            bool hasSame = false;
            // The candidate is split the same way rules store keys, and each piece, trimmed and
            // lower-cased, is compared with every key of every rule. The first hit returns at once
            // with the candidate's piece in sameKey: 'Hi，hello' against a rule keyed 'HELLO' gives
            // true with sameKey 'hello'.
            List<string> keys = AnswerModel.generateKeys(key);
            foreach (string skey in keys)
            {
                foreach (AnswerModel item in answerListModel.list)
                {
                    // Skips the rule whose guid equals tag, so an edited rule may keep its own
                    // keywords.
                    if (!string.IsNullOrEmpty(tag) && item.guid.Trim() == tag.Trim())
                    {
                        continue;
                    }
                    foreach (string ikey in item.keys)
                    {
                        if (skey.Trim().ToLower() == ikey.Trim().ToLower())
                        {
                            sameKey = skey;
                            hasSame = true;
                            return hasSame;
                        }
                    }
                }
            }
            return hasSame;
        }

        private void mainListView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // ItemSelectionChanged fires on deselection too; only a change that leaves a row
            // selected loads it.
            if (mainListView.SelectedItems.Count > 0)
            {
                editButton_Click(sender, e);
            }
        }

        private void confirmButton_Click(object sender, EventArgs e)
        {
            // Calls ControlBLL.updateReplay before closing; closing the window any other way does
            // not go through this handler.
            ControlBLL.updateReplay();
            this.Close();
        }
    }
}
