namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// This class collects all the system WPF controls globally
    /// </summary>
    public static class SystemStylesUtil
    {
        /// <summary>
        /// This is where we create and collection all the resource dictionary for all the global default styles
        /// </summary>
        /// <param name="resourceDictionary"> this is the loaded window or all the global styled controls should we put in the system</param>
        public static void LoadStyles(System.Windows.ResourceDictionary resourceDictionary)
        {
            // Merge order matters: a later dictionary's keys override an earlier one's, so main
            // styles come first and the specific control styles after.
            resourceDictionary.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri(@"pack://application:,,,/Framework;component/Resources/SystemStyleMain.xaml", System.UriKind.RelativeOrAbsolute) });
            resourceDictionary.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri(@"pack://application:,,,/Framework;component/Resources/SystemStyleButton.xaml", System.UriKind.RelativeOrAbsolute) });
            resourceDictionary.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri(@"pack://application:,,,/Framework;component/Resources/SystemStyleText.xaml", System.UriKind.RelativeOrAbsolute) });
            resourceDictionary.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri(@"pack://application:,,,/Framework;component/Resources/SystemStyleLook.xaml", System.UriKind.RelativeOrAbsolute) });
            resourceDictionary.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new System.Uri(@"pack://application:,,,/Framework;component/Resources/SystemStyleScrollBar.xaml", System.UriKind.RelativeOrAbsolute) });
        }
    }
}
