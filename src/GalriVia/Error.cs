/*
 * Shows an error in a WinForms message box with a help suffix that contains Contact.qqNumber,
 * which stays blank until UpdateQQNumber finishes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
namespace GalriVia
{
    public class Error
    {
        public static void ShowError(System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(Encrypt.TEXT("发生错误：") + ex.Message + Encrypt.TEXT(" ,如需帮助，请加群") + Contact.qqNumber);
        }
        public static void showError(string s)
        {
            System.Windows.Forms.MessageBox.Show(Encrypt.TEXT("发生错误：") + s + Encrypt.TEXT(" ,如需帮助，请加群") + Contact.qqNumber);
        }
    }
}
