/*
 * Opens a dialog centred on the primary screen; pressing Return in its code input closes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RENVABEXElectronics.DUELink.Programmer
{
    public partial class AdvanceWindow : Window
    {
        public AdvanceWindow()
        {
            this.InitializeComponent();
            Double tempWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            Double tempHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
            this.Left = (tempWidth - this.Width) / 2;
            this.Top = (tempHeight - this.Height) / 2;
        }
        private void AdvanceCodeInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return closes the window; other keys are left alone, and e.Handled is never
            // set.
            if(e.Key == Key.Return)
            {
                this.Close();
            }
        }
    }
}
