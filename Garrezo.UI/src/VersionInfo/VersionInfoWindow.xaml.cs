/*
 * Builds a product information window. The constructor gathers license details, operating system
 * data, caller-supplied channel counts and analysis modules, and the file versions of files beside
 * the executing assembly, adding them as LviCustomItem rows to five list views. GetAllTextBlocks
 * later reads those lists back, pads every cell to a column width derived from how many 'W'
 * characters fit a given width, and returns one TextBlock per output line. Print_Click lays those
 * blocks onto fixed pages with a header and footers, and Email_Click copies their text to the
 * clipboard and opens a mailto link. Both handlers therefore rely on the lists the constructor
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Garrezo.License;
using Garrezo.UI.Extensions;

namespace Garrezo.UI.VersionInfo
{
	/// <summary>
	/// Interaction logic for VersionInfoWindow.xaml
	/// </summary>
	public partial class VersionInfoWindow : Window
	{
		#region Class Members

		private const string NA_TEXT = "N/A";
		private string m_VersionNumber;
		private string m_SerialNumber;
		private string m_TechSupportEmail;
		/// <summary>
		/// Looked up in the Windows system directory; only names that exist there get a row on the
		/// System list, and missing ones are skipped silently.
		/// </summary>
		private readonly string[] g_szSystemFiles = { "sidetab.ocx", "menugrid.ocx", "GroupCheckbox.ocx", "P3Service.exe" };

		/// <summary>
		/// Encapsulates item and sub items collections
		/// </summary>
		private class LviCustomItem
		{
			/// <summary>
			/// Text fills the first column and SubItems fill the following columns in order;
			/// GetAllTextBlocks pads each one to the same width.
			/// </summary>
			public string Text { get; set; }
			public string[] SubItems { get; set; }
		}

		#endregion
		#region Constructors

		public VersionInfoWindow( bool haveAD, int hardwareChannels, int permittedChannels, string techSupportEmail, List<string[]> analysisModules )
		{
			InitializeComponent();


			m_TechSupportEmail = techSupportEmail;

			// Get license information
			LicenseFile licenseFile = new LicenseFile();
			// A thrown read, or a read that loads nothing, leaves licenseFile null. The license
			// rows below then show N/A, the subscription row and option list stay empty, and the
			// serial number stays null.
			try
			{
				licenseFile.ReadLicenseFromSystem();
				if( !licenseFile.IsLicenseLoaded )
					licenseFile = null;
			} catch
			{
				licenseFile = null;
			}
			// haveAD only changes this label, appending " - Post" when it is false.
			string processName = "Garrezo Physiology Platform";
			if( !haveAD )
				processName += " - Post";
			lblProductName.Content = processName;

			// The version is the entry assembly's file version, and GetAllTextBlocks reuses it for
			// its version line.
			m_VersionNumber = FileVersionInfo.GetVersionInfo( Assembly.GetEntryAssembly().Location ).FileVersion;
			lblProductVersion.Content = "Version " + m_VersionNumber;
			// Only the first serial number is shown; without one, the label and the printed serial
			// line are blank.
			if( licenseFile != null && licenseFile.SerialNumbers.Count > 0 )
			{
				m_SerialNumber = licenseFile.SerialNumbers.FirstOrDefault().ToString();
			}
			lblSerialNumber.Content = m_SerialNumber;

			// The caption and architecture come from the first Win32_OperatingSystem instance via
			// WMI, and the version comes from Environment.OSVersion as major.minor.build. The text
			// "; " plus the service pack is inserted only when that string is non-empty.
			var win = new System.Management.ManagementClass("Win32_OperatingSystem").GetInstances().OfType<System.Management.ManagementObject>().FirstOrDefault();
			var windowsVersion = string.Format( "{0} (Version {1}{2}) ({3})",
				GetPropertyValue( win.Properties, "Caption" ),
				Environment.OSVersion.Version.ToString( 3 ),
				Environment.OSVersion.ServicePack.Length > 0 ? string.Format( "; {0}", Environment.OSVersion.ServicePack ) : "",
				GetPropertyValue( win.Properties, "OSArchitecture" ) );


			// General
			lstGeneral.Items.Add( new LviCustomItem { Text = "License Version", SubItems = new[] { licenseFile != null ? licenseFile.Version.ToString() : NA_TEXT } } );
			lstGeneral.Items.Add( new LviCustomItem { Text = "Permitted P3 Version", SubItems = new[] { licenseFile == null ? NA_TEXT : licenseFile.P3Version } } );
			lstGeneral.Items.Add( new LviCustomItem { Text = "Expiration Date", SubItems = new[] { licenseFile != null ? licenseFile.ExpirationDate.ToString( "d" ) : NA_TEXT } } );
			lstGeneral.Items.Add( new LviCustomItem { Text = "Available Hardware Channels", SubItems = new[] { hardwareChannels.ToString() } } );
			lstGeneral.Items.Add( new LviCustomItem { Text = "Permitted Channels", SubItems = new[] { permittedChannels.ToString() } } );
			lstGeneral.Items.Add( new LviCustomItem { Text = "Windows Version", SubItems = new[] { windowsVersion } } );
			lstGeneral.Items.Add( new LviCustomItem { Text = "Current User", SubItems = new[] { string.Format( "{0}\\{1}", Environment.UserDomainName, Environment.UserName ) } } );
			if( licenseFile != null && licenseFile.IsOptionEnabled( LicenseOption.SubscriptionLicense ) )
			{
				// The expiration is cut to midnight before the current time is subtracted, and
				// TimeSpan.Days truncates toward zero. With expiry tomorrow and the time now
				// 15:00, the gap is 9 hours, which shows as 0 days; once past expiry the count
				// goes negative.
				var remainingDays = new DateTime( licenseFile.ExpirationDate.Year, licenseFile.ExpirationDate.Month, licenseFile.ExpirationDate.Day ) - DateTime.Now;
				lstGeneral.Items.Add( new LviCustomItem { Text = "Days left on subscription", SubItems = new[] { string.Format( "{0}", remainingDays.Days ) } } );
			}
			// Enabled options are listed in enum declaration order. (The licence's options hold no
			// PP feature or SavePPChanges option, so none is hidden here.)
			foreach( LicenseOption item in Enum.GetValues( typeof( LicenseOption ) ) )
			{
				if( licenseFile != null && licenseFile.IsOptionEnabled( item ) )
					lstP3Options.Items.Add( new LviCustomItem { Text = LicenseFile.GetOptionName( item ) } );
			}

			// Analysis
			foreach( var module in analysisModules )
			{
				// Each module needs at least three strings, one per column, so null or shorter
				// entries are skipped instead of failing on indexing; elements past the third are
				// ignored.
				if( module == null || module.Length < 3 )
					continue;
				lstAnalysis.Items.Add( new LviCustomItem { Text = module[0], SubItems = new[] { module[1], module[2] } } );
			}

			// Application
			var exeAssembly = Assembly.GetExecutingAssembly();
			// Executables are listed before libraries, each group in the order
			// Directory.EnumerateFiles returns them.
			foreach( var file in Directory.EnumerateFiles( Path.GetDirectoryName( exeAssembly.Location ), "*.exe" ) )
			{
				lstApplication.Items.Add( new LviCustomItem { Text = Path.GetFileName( file ), SubItems = new[] { FileVersionInfo.GetVersionInfo( file ).FileVersion } } );
			}
			foreach( var file in Directory.EnumerateFiles( Path.GetDirectoryName( exeAssembly.Location ), "*.dll" ) )
			{
				lstApplication.Items.Add( new LviCustomItem { Text = Path.GetFileName( file ), SubItems = new[] { FileVersionInfo.GetVersionInfo( file ).FileVersion } } );
			}

			// System
			foreach( var fileName in g_szSystemFiles )
			{
				var file = Path.Combine( Environment.SystemDirectory, fileName );
				if( File.Exists( file ) )
				{
					lstSystem.Items.Add( new LviCustomItem { Text = fileName, SubItems = new[] { FileVersionInfo.GetVersionInfo( file ).FileVersion } } );
				}
			}
		}

		/// <summary>
		/// Gets a management property value
		/// </summary>
		/// <param name="dataCollection">PropertyDataCollection returned from a ManagementObject</param>
		/// <param name="name">The name of the property in question</param>
		/// <returns></returns>
		private string GetPropertyValue( System.Management.PropertyDataCollection dataCollection, string name )
		{
			// A missing property or a null value yields an empty string, so the Windows version
			// line still formats.
			var property = dataCollection.OfType<System.Management.PropertyData>().FirstOrDefault( x => x.Name == name );
			return (property != null && property.Value != null) ? property.Value.ToString() : string.Empty;
		}

		#endregion
		#region Event Handlers

		private void Close_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void Print_Click( object sender, RoutedEventArgs e )
		{
			try
			{
				System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
				// Cancelling the dialog returns before anything is built.
				if( printDialog.ShowDialog( this ) != true )
					return;

				// Get printable area
				var printCapabilities = printDialog.PrintQueue.GetPrintCapabilities( printDialog.PrintTicket );
				var printableArea = new Size( printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight );
				var imageableArea = new Size( printCapabilities.PageImageableArea.ExtentWidth, printCapabilities.PageImageableArea.ExtentHeight );

				// Determine print margins
				var leftMarginSize = 1.0 * 72;
				var topMarginSize = 91.19999999999999;
				var rightMarginSize = 1.0 * 72;
				var bottomMarginSize = 91.19999999999999;

				// Build the document
				var document = new FixedDocument();
				document.DocumentPaginator.PageSize = new Size( printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight );

				// Calculate area for content
				var contentArea = new Size( printableArea.Width - leftMarginSize - rightMarginSize, printableArea.Height - topMarginSize - bottomMarginSize );

				// Get list of texts with proper page setup
				var fixedWidthfont = (from fontFamily in Fonts.SystemFontFamilies
									  where fontFamily.Source == "Consolas"
									  select fontFamily).FirstOrDefault();

				if( fixedWidthfont == null )
					fixedWidthfont = (from fontFamily in Fonts.SystemFontFamilies
									  where fontFamily.Source == "Lucida Console"
									  select fontFamily).FirstOrDefault();
				if( fixedWidthfont == null )
					fixedWidthfont = ( from fontFamily in Fonts.SystemFontFamilies
					where fontFamily.Source == "Courier New"
					select fontFamily ).FirstOrDefault();
				if( fixedWidthfont == null )
					fixedWidthfont = SystemFonts.MessageFontFamily;

				var allTextBlocks = GetAllTextBlocks( fixedWidthfont, contentArea );

				FixedPage fixedPage = null;
				var pageNumber = 0;
				var textIndex = 0;
				double heightLocation = 0;

				// Pages are created lazily: a null fixedPage means the previous page was finished,
				// so the next block opens a new page numbered from 1, with content starting at the
				// top margin.
				while( textIndex < allTextBlocks.Count )
				{
					if( fixedPage == null )
					{
						pageNumber++;

						// New fixed page
						heightLocation = topMarginSize;

						fixedPage = new FixedPage { Background = Brushes.White, Width = printableArea.Width, Height = printableArea.Height };

						// Set header
						var header = CreateTextBlock( "Garrezo Product Information", fixedWidthfont, 12, FontWeights.Bold );
						// Measure must run before DesiredSize is read, because the header is
						// placed 10 units above the top margin, offset by its measured height.
						header.Measure( printableArea );
						FixedPage.SetLeft( header, leftMarginSize );
						FixedPage.SetTop( header, topMarginSize - header.DesiredSize.Height - 10 );
						fixedPage.Children.Add( header );

						// Set footer
						var footerPageNum = CreateTextBlock( string.Format( "Page: {0}", pageNumber ), fixedWidthfont, 12, FontWeights.Bold );
						footerPageNum.Measure( printableArea );
						FixedPage.SetLeft( footerPageNum, leftMarginSize );
						FixedPage.SetBottom( footerPageNum, bottomMarginSize - footerPageNum.DesiredSize.Height - 10 );
						fixedPage.Children.Add( footerPageNum );

						var footerDateTime = CreateTextBlock( string.Format( "{0}", DateTime.Now.ToString( "f" ) ), fixedWidthfont, 12, FontWeights.Bold );
						footerDateTime.Measure( printableArea );
						FixedPage.SetRight( footerDateTime, rightMarginSize );
						FixedPage.SetBottom( footerDateTime, bottomMarginSize - footerDateTime.DesiredSize.Height - 10 );
						fixedPage.Children.Add( footerDateTime );
					}

					var textBlock = allTextBlocks[textIndex];
					// Fixing the width to the content width makes Measure wrap long lines and
					// report the wrapped height, which then becomes the advance to the next block.
					textBlock.Width = printableArea.Width - leftMarginSize - rightMarginSize;
					textBlock.Measure( printableArea );		// Measure will update the DesiredSize, as well as increasing the height as needed if text won't fit on a single line
					var heightIncrease = 14;        // Default line height
					heightIncrease = (int)textBlock.DesiredSize.Height;

					FixedPage.SetLeft( textBlock, leftMarginSize );
					FixedPage.SetTop( textBlock, heightLocation );
					fixedPage.Children.Add( textBlock );

					heightLocation += heightIncrease;

					++textIndex;
					// A page closes after the last block, or when another block of the current
					// block's height would cross the bottom margin. E.g. with page height 1000 and
					// bottom margin 91.2, the limit is 908.8, so with 14-unit blocks the page
					// closes once heightLocation exceeds 894.8.
					if( textIndex >= allTextBlocks.Count || heightLocation + heightIncrease > fixedPage.Height - bottomMarginSize )
					{
						// Layout is run on the finished page before it is wrapped in PageContent,
						// so child positions are computed before printing.
						fixedPage.Measure( printableArea );
						fixedPage.Arrange( new Rect( new Point(), printableArea ) );
						fixedPage.UpdateLayout();

						var pageContent = new PageContent();
						( (System.Windows.Markup.IAddChild)pageContent ).AddChild( fixedPage );
						document.Pages.Add( pageContent );
						fixedPage = null;
					}
				}

				printDialog.PrintDocument( document.DocumentPaginator, "Garrezo Product Information" );

			} catch( Exception ex )
			{
				// Failures from the dialog, layout or printing are shown in a message box instead
				// of propagating out of the handler.
				MessageBox.Show( ex.Message, "Garrezo", MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		private void Email_Click( object sender, RoutedEventArgs e )
		{
			// Put the version information onto the clipboard
			var allTextBlocks = GetAllTextBlocks( SystemFonts.MessageFontFamily, new Size( 816, 1056 ) );
			var sb = new StringBuilder();
			foreach( var textBlock in allTextBlocks )
			{
				sb.AppendLine( textBlock.Text );
			}
			Clipboard.SetText( sb.ToString() );

			// Create the email
			string sEMailURL = "mailto:";

			sEMailURL += m_TechSupportEmail;

			string subject = "Garrezo Product Information";
			sEMailURL += "?subject=" + subject;

			string message = "Product information has been copied to the clipboard,  Paste it here:" + Environment.NewLine + Environment.NewLine;
			sEMailURL += "&body=" + message;

			//Add Line Breaks
			sEMailURL = sEMailURL.Replace( "\r", "%0d" );
			sEMailURL = sEMailURL.Replace( "\n", "%0a" );

			// With UseShellExecute set, the mailto link is handed to the handler the shell has
			// registered for it.
			Process myProcess = new Process();
			myProcess.StartInfo.FileName = sEMailURL;
			myProcess.StartInfo.UseShellExecute = true;
			myProcess.Start();
		}

		private void SoftwareLicense_Click( object sender, RoutedEventArgs e )
		{
			// The path is relative to the current working directory; nothing happens when the file
			// is absent.
			if( File.Exists( "License.pdf" ) )
			{
				System.Diagnostics.Process.Start( "License.pdf" );
			}
		}
		#endregion
		#region Printing Support

		private TextBlock CreateTextBlock( string text, FontFamily font, double fontSize, FontWeight fontWeight )
		{
			// A new FontFamily is built from the source name, and wrapping is on so that Measure
			// can grow a block's height at a fixed width.
			return new TextBlock
				   {
					   VerticalAlignment = VerticalAlignment.Top,
					   Text = text,
					   FontFamily = new FontFamily( font.Source ),
					   FontSize = fontSize,
					   FontWeight = fontWeight,
					   TextWrapping = TextWrapping.Wrap
				   };
		}

		private List<TextBlock> GetAllTextBlocks( FontFamily font, Size printableArea )
		{
			const double fontSize = 12;
			var stringSize = 20;

			// figure out char count
			var testString = CreateTextBlock( "W", font, fontSize, FontWeights.Normal );
			var availableSize = new Size( double.PositiveInfinity, double.PositiveInfinity );
			testString.Measure( availableSize );
			// W is appended to a test block measured with unbounded space until the block reaches
			// the target width; four characters are then subtracted. E.g. if 80 Ws are needed,
			// stringSize becomes 76.
			while( testString.DesiredSize.Width < printableArea.Width )
			{
				testString.Text += "W";
				testString.Measure( availableSize );
			}

			stringSize = testString.Text.Length - 4;

			var allText = new List<TextBlock>();
			allText.Add( CreateTextBlock( "Garrezo Physiology Platform", font, fontSize, FontWeights.Regular ) );
			allText.Add( CreateTextBlock( string.Format( "Version: {0}", m_VersionNumber ), font, fontSize, FontWeights.Regular ) );
			allText.Add( CreateTextBlock( string.Format( "Serial Number: {0}", m_SerialNumber ), font, fontSize, FontWeights.Regular ) );
			allText.Add( CreateTextBlock( "", font, fontSize, FontWeights.Regular ) );

			// The lists are emitted in this order, each as a bold title, a bold padded header
			// line, one padded line per row, and a blank line.
			var lvArray = new[] { lstGeneral, lstP3Options, lstAnalysis, lstApplication, lstSystem };
			foreach( var lvi in lvArray )
			{
				// First, Get the name of the tab (should be the TabItem's header)
				string lvTabName = lvi.Name;
				// When the list is not hosted in a Grid inside a TabItem, its control name is used
				// as the title.
				if( lvi.Parent is Grid && (lvi.Parent as Grid).Parent is TabItem )
					lvTabName = ( ( lvi.Parent as Grid ).Parent as TabItem ).Header.ToString();

				allText.Add( CreateTextBlock( lvTabName, font, fontSize, FontWeights.Bold ) );

				// Each column is padded to a fixed width
				// These are used to build the column header, as well as each line item
				var rightJustifiedValue = string.Empty;
				// Each column gets an equal integer share of stringSize; e.g. 76 characters over 2
				// columns gives 38. The format "{0,-38}" left-aligns and pads with spaces, and
				// longer values are not cut, so they push later columns right.
				var subItemWidth = stringSize / ( lvi.View as GridView ).Columns.Count;
				var rjCharSet = string.Concat( "{0,-", subItemWidth, "}" );
				foreach( var header in ( lvi.View as GridView ).Columns )
				{
					rightJustifiedValue += string.Format( rjCharSet, header.Header );
				}
				allText.Add( CreateTextBlock( "  " + rightJustifiedValue, font, fontSize, FontWeights.Bold ) );

				// Now add information
				foreach( LviCustomItem item in lvi.Items )
				{
					string subItemString = string.Format( rjCharSet, item.Text );
					// Rows without SubItems, such as option rows, print only the first column.
					if( item.SubItems != null )
					{
						for( int i = 0; i < item.SubItems.Length; ++i )
						{
							subItemString += string.Format( rjCharSet, item.SubItems[i] );
						}
					}
					allText.Add( CreateTextBlock( "  " + subItemString, font, fontSize, FontWeights.Regular ) );
				}
				allText.Add( CreateTextBlock( "", font, fontSize, FontWeights.Regular ) );
			}

			string szPPP3ini = Path.Combine( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), "ppp3.ini" );
			// When present, ppp3.ini beside the executing assembly is appended line by line under
			// its own title; otherwise the output ends with the last list's blank line.
			if( File.Exists( szPPP3ini ) )
			{
				allText.Add( CreateTextBlock( "PPP3.ini Information", font, fontSize, FontWeights.Bold ) );

				using( StreamReader file = File.OpenText( szPPP3ini ) )
				{
					string line;
					while( ( line = file.ReadLine() ) != null )
					{
						allText.Add( CreateTextBlock( line, font, fontSize, FontWeights.Regular ) );
					}
				}
			}

			return allText;
		}

		#endregion
	}
}
