/*
 * Opens an about dialog centred on the primary screen and labels it with the executing assembly's
 * version, prefixed by "v".
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RENVABEXElectronics.DUELink.Programmer
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
            Double tempWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            Double tempHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
            // This uses the Width from markup, so it must follow InitializeComponent; a 400-wide
            // window on a 1920-wide screen gets Left 760.
            this.Left = (tempWidth - this.Width) / 2;
            this.Top = (tempHeight - this.Height) / 2;

            Assembly versionInfo = Assembly.GetExecutingAssembly();
            versionNum.Content = "v" + versionInfo.GetName().Version?.ToString();
        }
    }
}
