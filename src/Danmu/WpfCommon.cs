/*
 * Persists WPF control state to an INI file and restores it. A single static IniFile is shared by
 * SaveIniFromWpf and LoadIniToWpf. It is created once by initIni, and until then both methods
 * return false. Each control type gets its own section, A through G, and its key is the lowercased
 * control name with the type word removed, so one name maps to the same key on save and on load.
 * Text values store line breaks, and for TextBox also spaces, as bracketed markers that the load
 * path turns back into the real characters.
 */
using System;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Windows;

namespace Danmu
{
   public class WpfCommon
    {

        /// <summary>
        /// Shared by every call and stays null until initIni runs; while it is null both the save
        /// and load methods return false without touching any control.
        /// </summary>
        public static CalabashIni.IniFile IniFile;
        //初始化
        public static void initIni(string path,string filename)
        {
            // Only the first call creates the file object; later calls with a different path or
            // filename are ignored.
            if (IniFile == null)
            {
                IniFile = new CalabashIni.IniFile(Path.Combine(path, filename));
            }
        }
        public static bool SaveIniFromWpf(params Control[] controls)
        {
            if (IniFile == null)
            {
                return false;
            }
            if (controls == null)
            {
                return false;
            }
            // Each control is routed by its type to one section; for example, a TextBox named
            // userTextBox goes to section A under the key user, because ToLower gives usertextbox
            // and Replace strips every textbox in it.
            foreach(Control control in controls )
            {
                if (control is TextBox)
                {
                    string section = "A";
                    string data = ((TextBox)control).Text;
                    // The Replace chain first folds each Environment.NewLine into the line-feed
                    // value, then expands every line feed back to Environment.NewLine, so full and
                    // bare line endings end up alike before each becomes the newline marker and
                    // the text fits on one INI line.
                    data = data.Replace(Environment.NewLine, Common.TEXT("\n")).Replace(Common.TEXT("\n"), Environment.NewLine).Replace(Environment.NewLine, Common.TEXT("[*换行*]"));  //\r\n
                    // Spaces are also stored as a marker, and only in this section; LoadIniToWpf
                    // reverses both markers for TextBox.
                    data = data.Replace(Common.TEXT(" "), Common.TEXT("[*空格*]"));
                    IniFile.WriteString(section, control.Name.ToLower().Replace("textbox", ""), data);
                }
                if (control is CheckBox)
                {
                    string section = "B";
                    // An indeterminate (null) IsChecked is stored as 0, the same as false.
                    string data = ((CheckBox)control).IsChecked == true ? "1" : "0";
                    IniFile.WriteString(section, control.Name.ToLower().Replace("checkbox", ""), data);                   
                }
                if (control is ComboBox)
                {
                    string section = "C";
                    // The raw index is stored, which is -1 when nothing is selected.
                    int data = ((ComboBox)control).SelectedIndex;
                    IniFile.WriteString(section, control.Name.ToLower().Replace("combobox", ""), data.ToString());
                }
                if (control is RichTextBox)
                {
                    string section = "D";
                    // A TextRange over the whole document yields plain text, so formatting is not
                    // kept; only line breaks are encoded here, not spaces.
                    string data = new TextRange(((RichTextBox)control).Document.ContentStart, ((RichTextBox)control).Document.ContentEnd).Text;
                    data = data.Replace(Environment.NewLine, Common.TEXT("\n")).Replace(Common.TEXT("\n"), Environment.NewLine).Replace(Environment.NewLine, Common.TEXT("[*换行*]"));  //\r\n
                    IniFile.WriteString(section, control.Name.ToLower().Replace("richtextbox", ""), data);
                }
                if (control is RadioButton)
                {
                    string section = "E";
                    string data = ((RadioButton)control).IsChecked == true ? "1" : "0";
                    IniFile.WriteString(section, control.Name.ToLower().Replace("radiobutton", ""), data);
                }
                // This is an if rather than an else if, and the ProgressBar test below hangs off
                // it, so only a control that is not a Button reaches that test.
                if (control is Button)
                {
                    string section = "F";
                    // Content.ToString() is trimmed, so leading and trailing spaces of the caption
                    // are not stored.
                    string data = ((Button)control).Content.ToString().Trim();
                    IniFile.WriteString(section, control.Name.ToLower().Replace("button", ""), data);
                }
                else if (control is ProgressBar)
                {
                    string section = "G";
                    double data = ((ProgressBar)control).Value;
                    // Concatenation formats the double with the current culture, and the load side
                    // parses it with double.TryParse under the same culture.
                    IniFile.WriteString(section, control.Name.ToLower().Replace("progressbar", ""), data+"");
                }
            }
            return true;
        }


        /// <summary>
        /// Reverses SaveIniFromWpf using the same sections and key rules; a missing or empty entry
        /// leaves a control as it is, except for ProgressBar. Returns false only when initIni has
        /// not run or controls is null.
        /// </summary>
        public static bool LoadIniToWpf(params Control[] controls)
        {
            if (IniFile == null)
            {
                return false;
            }
            if (controls == null)
            {
                return false;
            }
            foreach (Control control in controls)
            {
                if (control is TextBox)
                {
                    string section = "A";
                    string data = "";
                    data = IniFile.ReadString(section, control.Name.ToLower().Replace("textbox", ""), data);
                    data = data.Replace(Common.TEXT("[*换行*]"), Environment.NewLine);
                    data = data.Replace(Common.TEXT("[*空格*]"), Common.TEXT(" "));
                    // Empty text, including a missing key, keeps the control's current text
                    // instead of clearing it.
                    if (!string.IsNullOrEmpty(data))
                    {
                        ((TextBox)control).Text = data.ToString();
                    }
                    
                }
                else if (control is CheckBox)
                {
                    string section = "B";
                    string data = "";
                    data = IniFile.ReadString(section, control.Name.ToLower().Replace("checkbox", ""), data);
                    // Only an exact 1 or 0 changes the box; any other stored value leaves it
                    // untouched.
                    if (data == "1")
                    {
                        ((CheckBox)control).IsChecked = true;
                    }
                    if (data == "0")
                    {
                        ((CheckBox)control).IsChecked = false;
                    }
                }
                else if (control is ComboBox)
                {
                    string section = "C";
                    int data =-1;
                    string temp = IniFile.ReadString(section, control.Name.ToLower().Replace("combobox", ""), "");
                    // The stored index must parse and be no larger than the last item, so a list
                    // that has become shorter keeps its selection; a stored -1 passes and clears
                    // the selection.
                    if(int.TryParse(temp,out data)&&data<=((ComboBox)control).Items.Count-1)
                    {
                        ((ComboBox)control).SelectedIndex = data;
                    }
                }
                else if (control is RichTextBox)
                {
                    string section = "D";
                    string data = IniFile.ReadString(section, control.Name.ToLower().Replace("richtextbox", ""), "");
                    // Only the newline marker is reversed here, matching the save side, which
                    // never encodes spaces for this section.
                    data = data.Replace(Common.TEXT("[*换行*]"), Environment.NewLine);
                    if (!string.IsNullOrEmpty(data))
                    {
                        // All the text goes into one Run inside one paragraph, which replaces
                        // every existing block.
                        var paragraph = new Paragraph();
                        var run = new Run(data);
                        paragraph.Inlines.Add(run);
                        ((RichTextBox)control).Document.Blocks.Clear();
                        ((RichTextBox)control).Document.Blocks.Add(paragraph);
                    }
                    
                }
                else if (control is RadioButton)
                {

                    string section = "E";
                    string data = "";
                    data = IniFile.ReadString(section, control.Name.ToLower().Replace("radiobutton", ""), data);
                    if (data == "1")
                    {
                        ((RadioButton)control).IsChecked = true;
                    }
                    if (data == "0")
                    {
                        ((RadioButton)control).IsChecked = false;
                    }

                }
                else if (control is Button)
                {
                    string section = "F";
                    string data = "";
                    // The name is trimmed here before the button word is removed, while the save
                    // side does not trim it.
                    data = IniFile.ReadString(section, control.Name.Trim().ToLower().Replace("button", ""), data);
                    if (!string.IsNullOrEmpty(data))
                    {
                        ((Button)control).Content = data;
                    }
                }
                else if (control is ProgressBar)
                {
                    string section = "G";
                    double data = 0;                   
                    // A missing or unparsable value leaves data at 0, so the bar is reset to 0
                    // rather than kept as it was.
                    double.TryParse(IniFile.ReadString(section, control.Name.Trim().ToLower().Replace("progressbar", ""), ""),out data);                   
                    ((ProgressBar)control).Value = data;
                }
            }

            return true;
        }
    }
}
