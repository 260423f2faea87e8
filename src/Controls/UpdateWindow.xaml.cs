/*
 * Progress window driven from outside: callers push status text and either a percentage or an
 * indeterminate state.
 */
using System.Windows;
using System.Windows.Controls;

namespace MuCompilador.Instalador.Controls
{
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        public void SetStatus(string text)
        {
            TxtStatus.Text = text;
        }

        /// <summary>
        /// Indeterminate mode blanks the percentage text and keeps the bar's previous Value;
        /// otherwise percent is shown rounded, so 42.6 becomes "43%".
        /// </summary>
        public void SetProgress(double percent, bool indeterminate = false)
        {
            UpdateProgress.IsIndeterminate = indeterminate;
            if (!indeterminate)
            {
                UpdateProgress.Value = percent;
                TxtPercent.Text = $"{percent:0}%";
            }
            else
            {
                TxtPercent.Text = "";
            }
        }
    }
}
