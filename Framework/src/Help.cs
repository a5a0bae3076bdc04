/*
 * Attaches help file and keyword properties to WPF elements and binds the application Help command
 * on every FrameworkElement, so Help opens a compiled help file at a topic chosen from the current
 * window. The static constructor registers the two attached properties, copies configured help
 * settings from DacssConfigurationManager into static fields, then registers the command binding.
 * Help is enabled only when the target or a visual ancestor carries a non-empty Filename. When
 * run, it always opens TruSenseConfigurationHelpFile from the application directory, using a
 * keyword found by climbing to the visual root and, for the window named MainWindow, looking into
 * its selected tab.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework
{
    using System;
    using System.IO;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using EVRALIX.Common;
    
    public static class Help
    {
        /// <summary>
        /// Fallback help file name, returned by TruSenseConfigurationHelpFile when no configured
        /// value is available.
        /// </summary>
        private const string DefaultTruSenseConfigurationHelpFile = "DACSS.chm";

        /// <summary>
        /// These Default constants are the fallback values returned by the matching TruSense
        /// keyword properties below.
        /// </summary>
        private const string DefaultTruSenseHwConfigPageKeyword 
                    = "trusensehardwareconfiguration1.htm";

        private const string DefaultTruSenseWizardMainPageKeyword = "trusensewizard.htm";

        private const string DefaultTruSenseWizardPage1Keyword = "page1selectclcsforstudy.htm";

        private const string DefaultTruSenseWizardPage2Keyword
                    = "page2frequencyconfiguration.htm";

        private const string DefaultTruSenseWizardPage3Keyword
                    = "page3findallimplantswithinrange.htm";

        private const string DefaultTruSenseWizardPage4Keyword
                    = "page4assignimplantstoclcs.htm";

        private const string DefaultTruSenseWizardPage5Keyword
                    = "page5warningofpendingchanges.htm";

        private const string DefaultTruSenseWizardPage6Keyword
                    = "page6changeimplantfrequencies.htm";

        private const string DefaultTruSenseWizardPage7Keyword
                    = "page7acceptconfiguration.htm";

        /// <summary>
        /// Cached configured values. LoadConfiguredHelpSettings fills them at static construction,
        /// and each property re-reads its own field from DacssConfigurationManager while that field
        /// is still null or empty.
        /// </summary>
        private static string _tsConfigurationHelpFile;

        private static string _tsHwConfigPageKeyword;

        private static string _tsWizardMainPageKeyword;

        private static string _tsWizardPage1Keyword;

        private static string _tsWizardPage2Keyword;

        private static string _tsWizardPage3Keyword;

        private static string _tsWizardPage4Keyword;

        private static string _tsWizardPage5Keyword;

        private static string _tsWizardPage6Keyword;

        private static string _tsWizardPage7Keyword;

        /// <summary>
        /// Only the presence of a non-empty Filename on the element or an ancestor matters here: it
        /// enables the Help command. Its value is not used when the help file is opened.
        /// </summary>
        public static readonly DependencyProperty FilenameProperty;

        /// <summary>
        /// Read only on the root window or on the selected TabItem of the main window's tab
        /// control.
        /// </summary>
        public static readonly DependencyProperty KeywordProperty;

        /// <summary>
        /// Initializes the <see cref="Help"/> class. 
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static Help()
        {
            // Registered without metadata, so an element with no value set reports null.
            FilenameProperty = DependencyProperty.
                    RegisterAttached("Filename", typeof(string), typeof(Help));

            KeywordProperty = DependencyProperty.
                    RegisterAttached("Keyword", typeof(string), typeof(Help));

            // Fields are filled here, but every property also reloads its field while it is empty,
            // so a setting that is empty at startup can still be picked up on a later read.
            LoadConfiguredHelpSettings();

            // A class-level binding makes every FrameworkElement, including derived controls,
            // answer ApplicationCommands.Help without a binding on each element.
            CommandManager.RegisterClassCommandBinding(
                                typeof(FrameworkElement), 
                                new CommandBinding(
                                        ApplicationCommands.Help,
                                        OnExecuteHelp,
                                        OnCanExecuteHelp));
        }

        /// <summary>
        /// Copies all ten configured values in one pass. Any of them may be null or empty, which
        /// the properties handle on read.
        /// </summary>
        private static void LoadConfiguredHelpSettings()
        {
            _tsConfigurationHelpFile = DacssConfigurationManager.PtdConfigurationHelpFile;
            _tsHwConfigPageKeyword = DacssConfigurationManager.PtdHwConfigPageKeyword;
            _tsWizardMainPageKeyword = DacssConfigurationManager.PtdWizardMainPageKeyword;
            _tsWizardPage1Keyword = DacssConfigurationManager.PtdWizardPage1Keyword;
            _tsWizardPage2Keyword = DacssConfigurationManager.PtdWizardPage2Keyword;
            _tsWizardPage3Keyword = DacssConfigurationManager.PtdWizardPage3Keyword;
            _tsWizardPage4Keyword = DacssConfigurationManager.PtdWizardPage4Keyword;
            _tsWizardPage5Keyword = DacssConfigurationManager.PtdWizardPage5Keyword;
            _tsWizardPage6Keyword = DacssConfigurationManager.PtdWizardPage6Keyword;
            _tsWizardPage7Keyword = DacssConfigurationManager.PtdWizardPage7Keyword;
        }

        /// <summary>
        /// Retries the configuration while the cache is empty, then falls back to the default file
        /// name, so this property never returns null or empty.
        /// </summary>
        public static string TruSenseConfigurationHelpFile
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsConfigurationHelpFile))
                {
                    _tsConfigurationHelpFile =
                            DacssConfigurationManager.PtdConfigurationHelpFile;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ? 
                        DefaultTruSenseConfigurationHelpFile : 
                        _tsConfigurationHelpFile);
            }
        }

        /// <summary>
        /// Retries the configured keyword while its cache is empty. The wizard page keyword
        /// properties that follow use the same reload shape.
        /// </summary>
        public static string TruSenseHwConfigPageKeyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsHwConfigPageKeyword))
                {
                    _tsHwConfigPageKeyword = DacssConfigurationManager.PtdHwConfigPageKeyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ?
                        DefaultTruSenseHwConfigPageKeyword :
                        _tsHwConfigPageKeyword);
            }
        }

        public static string TruSenseWizardMainPageKeyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardMainPageKeyword))
                {
                    _tsWizardMainPageKeyword =
                            DacssConfigurationManager.PtdWizardMainPageKeyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ?
                        DefaultTruSenseWizardMainPageKeyword :
                        _tsWizardMainPageKeyword);
            }
        }

        public static string TruSenseWizardPage1Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage1Keyword))
                {
                    _tsWizardPage1Keyword = DacssConfigurationManager.PtdWizardPage1Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ? 
                        DefaultTruSenseWizardPage1Keyword :
                        _tsWizardPage1Keyword);
            }
        }

        public static string TruSenseWizardPage2Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage2Keyword))
                {
                    _tsWizardPage2Keyword = DacssConfigurationManager.PtdWizardPage2Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ? 
                        DefaultTruSenseWizardPage2Keyword :
                        _tsWizardPage2Keyword);
            }
        }

        public static string TruSenseWizardPage3Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage3Keyword))
                {
                    _tsWizardPage3Keyword = DacssConfigurationManager.PtdWizardPage3Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ?
                        DefaultTruSenseWizardPage3Keyword :
                        _tsWizardPage3Keyword);
            }
        }

        public static string TruSenseWizardPage4Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage4Keyword))
                {
                    _tsWizardPage4Keyword = DacssConfigurationManager.PtdWizardPage4Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ?
                        DefaultTruSenseWizardPage4Keyword :
                        _tsWizardPage4Keyword);
            }
        }

        public static string TruSenseWizardPage5Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage5Keyword))
                {
                    _tsWizardPage5Keyword = DacssConfigurationManager.PtdWizardPage5Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ?
                        DefaultTruSenseWizardPage5Keyword :
                        _tsWizardPage5Keyword);
            }
        }

        public static string TruSenseWizardPage6Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage6Keyword))
                {
                    _tsWizardPage6Keyword = DacssConfigurationManager.PtdWizardPage6Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ? 
                        DefaultTruSenseWizardPage6Keyword :
                        _tsWizardPage6Keyword);
            }
        }

        public static string TruSenseWizardPage7Keyword
        {
            get 
            {
                if (string.IsNullOrEmpty(_tsWizardPage7Keyword))
                {
                    _tsWizardPage7Keyword = DacssConfigurationManager.PtdWizardPage7Keyword;
                }

                return (string.IsNullOrEmpty(_tsConfigurationHelpFile) ?
                        DefaultTruSenseWizardPage7Keyword :
                        _tsWizardPage7Keyword);
            }
        }

        /// <summary>
        /// Returns null when no Filename has been set, because the property has no default value.
        /// </summary>
        public static string GetFilename(DependencyObject d)
        {
            return (string)d.GetValue(FilenameProperty);
        }

        public static void SetFilename(DependencyObject d, string value)
        {
            d.SetValue(FilenameProperty, value);
        }

        /// <summary>
        /// Returns null when no Keyword has been set on the object.
        /// </summary>
        public static string GetKeyword(DependencyObject d)
        {
            return (string)d.GetValue(KeywordProperty);
        }

        public static void SetKeyword(DependencyObject d, string value)
        {
            d.SetValue(KeywordProperty, value);
        }

        /// <summary>
        /// Only ever sets CanExecute to true. When the target is not a FrameworkElement, or no
        /// Filename is found up its visual tree, the argument's default of false stands and Help
        /// stays disabled.
        /// </summary>
        private static void OnCanExecuteHelp(object target, CanExecuteRoutedEventArgs e)
        {
            var element = target as FrameworkElement;
            if (element != null)
            {
                if (!string.IsNullOrEmpty(GetFilenameFromWPFObject(element)))
                {
                    e.CanExecute = true;
                }
            }
        }

        private static void OnExecuteHelp(object target, ExecutedRoutedEventArgs e)
        {
            // The original source is the element where the command started, not the element that
            // owns the binding. If it is not a DependencyObject, the cast yields null and no
            // keyword is passed.
            var originalSource = e.OriginalSource as DependencyObject;

            string filename = TruSenseConfigurationHelpFile;
            // A base directory ending in a separator makes GetDirectoryName return that same
            // directory without the trailing separator, so the help file is looked up next to the
            // application.
            string appPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            // GetDirectoryName returns null for a root path; the bare file name is then passed as
            // it is.
            if (appPath != null)
            {
                filename = Path.Combine(appPath, filename);
            }
            
            // No owner control is passed, and the keyword may be null when no window keyword was
            // found.
            System.Windows.Forms.Help.ShowHelp(null, filename, GetKeywordFromWPFObject(originalSource));
        }

        /// <summary>
        /// Recursively returns the nearest non-empty Filename, starting at the element itself and
        /// moving up visual parents. It returns null once the root has been passed without a match.
        /// </summary>
        private static string GetFilenameFromWPFObject(DependencyObject d)
        {
            if (d != null)
            {
                string result = GetFilename(d);
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                return GetFilenameFromWPFObject(VisualTreeHelper.GetParent(d));
            }

            return null;
        }

        /// <summary>
        /// Walks visual parents up to the topmost ancestor, or stays on the element itself if it
        /// has none. For example, a Button inside a Grid inside a Window ends at the Window, and
        /// the keyword is then built from there.
        /// </summary>
        private static string GetKeywordFromWPFObject(DependencyObject d)
        {
            if (d != null)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(d);
                DependencyObject parentWin = d;
                while (parent != null)
                {
                    parentWin = parent;
                    parent = VisualTreeHelper.GetParent(parent);
                }

                return BuildKeywordFromLocation(parentWin);
            }

            return null;
        }

        /// <summary>
        /// Only a Window root produces a keyword; any other kind of visual root returns null.
        /// </summary>
        private static string BuildKeywordFromLocation(DependencyObject d)
        {
            var w = d as Window;
            if (w != null)
            {
                // Only the window named MainWindow gets tab-aware lookup, and it falls back to its
                // own Keyword at each step that fails.
                if (w.Name == "MainWindow")
                {
                    var mainLogicalchildren = LogicalTreeHelper.GetChildren(w);
                    Grid mainGrid = null;
                    // Takes the first direct logical child that is a Grid; later children are
                    // ignored.
                    foreach (var item in mainLogicalchildren)
                    {
                        mainGrid = item as Grid;
                        if (mainGrid != null)
                        {
                            break;
                        }
                    }

                    // If there is no Grid, the window's own Keyword is used, as it is for any
                    // other window.
                    if (mainGrid == null)
                    {
                        return GetKeyword(w);
                    }

                    //1 Grid child is a panel/tabcontrol
                    var viewLogicalChildren = LogicalTreeHelper.GetChildren(mainGrid);
                    TabControl tabNav = null;
                    // Searches only the Grid's direct logical children, so a TabControl nested
                    // deeper is not found.
                    foreach (var item in viewLogicalChildren)
                    {
                        tabNav = item as TabControl;
                        if (tabNav != null)
                        {
                            break;
                        }
                    }

                    if (tabNav == null)
                    {
                        return GetKeyword(w);
                    }

                    //TabControl, get the tab selected
                    TabItem tabItemSelected = tabNav.SelectedItem as TabItem;
                    // SelectedItem is a TabItem only when the tabs are declared as TabItem
                    // objects. With data-bound items or no selection, the cast yields null and the
                    // window keyword is used.
                    if (tabItemSelected == null)
                    {
                        return GetKeyword(w);
                    }

                    //return the keyword associated to the tab item selected
                    return GetKeyword(tabItemSelected);
                }
                else
                {
                    // Windows other than MainWindow always use their own Keyword.
                    return GetKeyword(w);
                }
            }

            return null;
        }
    }
}
