/*
 * Prompts for one line of text in a modal dialog. Show fills in the prompt and default value, and
 * Ok_Click closes the window only when the trimmed input is not blank, storing it in Result.
 */
using System;
using System.Windows;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// A small single-line text prompt.
    /// Result is null when cancelled.
    /// </summary>
    public partial class InputDialog : Window
    {
        public string Result = null;

        public InputDialog()
        {
            InitializeComponent();
            // Selecting all on load lets typing replace the default value outright.
            this.Loaded += (s, e) => { ValueBox.Focus(); ValueBox.SelectAll(); };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string v = (ValueBox.Text ?? "").Trim();
            if (v.Length == 0) { MessageBox.Show("不能为空"); return; }
            Result = v;
            DialogResult = true;
        }

        public static string Show(Window owner, string title, string prompt, string defaultValue)
        {
            var w = new InputDialog { Owner = owner, Title = title };
            w.PromptText.Text = prompt;
            w.ValueBox.Text = defaultValue ?? "";
            bool? ok = w.ShowDialog();
            // Cancelling or closing the window gives null; input "  abc " returns "abc".
            return (ok == true) ? w.Result : null;
        }
    }
}
