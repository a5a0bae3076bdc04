/*
 * Shows discovered devices in a drop-down and displays the selected device's diagnostic web page
 * in an embedded browser. Device descriptions arrive as XML in IncomingMessage, are filtered by
 * the message-set mask and merged by serial number into a shared collection that marks itself
 * dirty. A one-second timer copies that collection under its lock and reconciles the combo box
 * against the copy. Choosing an item builds a URL, in one of two formats chosen once at
 * construction from a settings file, clears cached entries for its host and navigates there.
 * OnLoad registers this form on the browser's connection point, so the browser calls back into
 * QueryService and Authenticate for credentials; the registration is removed on closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using App.UrlCache;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.UI;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using Microsoft.Win32;
using Res = App.UrlCache.Resources2;

namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
   /// <summary>
   /// The form implements the service-provider and authentication interfaces itself, so the same
   /// instance is passed to Advise and answers both callbacks.
   /// </summary>
   public class DiagnosticViewer : Form, IComServiceProvider, IWindowAuthenticate
   {
      #region APIs
      /// <summary>
      /// Used by SetPolicy with IntPtr.Zero to read the path of the running executable.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError = true)]
      public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In][MarshalAs(UnmanagedType.U4)] int nSize);
      #endregion

      #region Private Fields
      private const string CHM_HELP_FILE   = "P3PlusMain.chm";

      private const string CHM_HELP_KEYWORD = "trusensediagnosticwebpage.htm";

      /// <summary>
      /// Fixed at construction; decides which diagnostic URL format NavigateToSelectedDevice uses.
      /// </summary>
      private readonly bool     cbIsProDiagnostic;
      /// <summary>
      /// Set from configuration by NavigateToPTDDiagnosticsHelpPage; OnHelpRequested falls back to
      /// the constants above when this or strHelpKeyword is null or empty.
      /// </summary>
      private          string   strHelpFile;
      private          string   strHelpKeyword;
      /// <summary>
      /// Filled by IncomingMessage and drained by PopulateCombo, both under its SyncRoot.
      /// </summary>
      private readonly DeviceCollection     cMyDiagDevList          = new DeviceCollection();
      /// <summary>
      /// Bit mask; only devices whose MessageSetCode shares at least one bit with it are kept.
      /// </summary>
      private readonly MxMessageSets        cMyMsgSet;
      private          Timer             c1SecTimer;
      private          Button            cHelpButton;
      private          MenuStrip         cMainMenu;
      private          ToolStripMenuItem cFileMenu;
      private          ToolStripMenuItem cExitMenuItem;
      private          ComboBox          cDevComboBox;
      private          IContainer        components;
      private          Label             cListTitle;
      private          ToolStripMenuItem cHelpMenu;
      private          ToolStripMenuItem cDiagHelpMenuItem;
      private          ToolStripMenuItem cAboutMenuItem;
      private          Button            cCloseButton;
      private          Label             cNoMatrixMessageLbl;
      private          Button            cRefreshButton;
      private          WebBrowser        cBrowser;
      private const    int               cSEcWebBrowser_S_OK           = 0;
      private const    int               cSEcWebBrowser_INET_E_DEFAULT_ACTION = unchecked((int)0x800C0011);
      private const    int               cSEcWebBrowser_E_NOINTERFACE  = unchecked((int)0x80004002);
      /// <summary>
      /// Cookie returned by Advise; Unadvise needs it to remove the same registration.
      /// </summary>
      private          uint              cAdvise;
      private          IConnectionPoint  cConnectionPoint;
      #endregion 

      #region Constructor

      /// <summary>
      /// Settings are read before InitializeComponent, and the registry value is written on every
      /// construction.
      /// </summary>
      public DiagnosticViewer(MxMessageSets myMessageSet)
      {
         cMyMsgSet         = myMessageSet;
         cbIsProDiagnostic = IsProDiagnostics();

         InitializeComponent();
         NavigateToPTDDiagnosticsHelpPage();
         // Writes the value 11001 under the feature-control subkey named by launchText, keyed by
         // this executable's file name.
         SetPolicy(LaunchMessages.launchText, 11001);
      }

      #endregion

      #region Events

      /// <summary>
      /// Raised by UpdateControls to ask the owner for a new discovery scan; results come back
      /// through IncomingMessage.
      /// </summary>
      public event VoidDelegate RescanUpnp;

      public event StringDelegate SendAppLogMessageToDacss;
      #endregion

      #region Private Methods

      #region Display Methods
      /// <summary>
      /// Navigate to the selected device
      /// </summary>
      private void NavigateToSelectedDevice()
      {
         // The cast assumes a non-null selection; the only caller checks for null first.
         var selectedItem = (DeviceDescription)cDevComboBox.SelectedItem;
         // The placeholder entry has no device behind it, so nothing is loaded.
         if (selectedItem.FriendlyName == Res.SelectMatrixMessage)
         {
            return;
         }

         // The pro format takes only the IP address; the other format takes the user name first,
         // then the IP address.
         string sURL = this.cbIsProDiagnostic ? String.Format(DiagnosticStrings.ProDiagnosticURL, selectedItem.IpAddressStr) : String.Format(DiagnosticStrings.P100PlusDiagnosticURL, DiagnosticStrings.LwUsername, selectedItem.IpAddressStr);
         if (!sURL.StartsWith(Uri.UriSchemeHttp) && !sURL.StartsWith(Uri.UriSchemeHttps))
         {
            sURL = Uri.UriSchemeHttp + @"://" + sURL;
         }

         if (Uri.TryCreate(sURL, UriKind.Absolute, out Uri uri))
         {
            // Cache entries are cleared by host name, not by full URL, before navigating.
            UrlCacheCleaner.ClearCacheForUrl(uri.DnsSafeHost);
            cBrowser.Navigate(uri);
         }
         else
         {
            System.Windows.MessageBox.Show(Res.InvalidUriErrorMsg, Res.ErrorMsgTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
         }
      }
      #endregion

      #region PTD Diagnostic Tool Help Navigation
      /// <summary>
      /// Initialize the navigation to the connected system diagnostics help file
      /// </summary>
      private void NavigateToPTDDiagnosticsHelpPage()
      {
         strHelpFile = EVRALIX.Common.DacssConfigurationManager.PtdDiagnosticsHelpFile;
         strHelpKeyword = EVRALIX.Common.DacssConfigurationManager.PtdDiagnosticsMainPageKeyword;
      }
      #endregion

      /// <summary>
      /// Close the form. Leave it up to OnClosing to unregister the window
      /// </summary>
      private void HandleCloseButtonClick()
      {
         Close();
      }


      /// <summary>
      /// Registered in OnLoad; when browse-only mode turns on, Invoke runs the close on the form's
      /// own thread.
      /// </summary>
      private void SystemIntraClassMessaging_IPropertyChangedOfObject(object sender, IntraVmMessageOnPropertyChangedEventArgs e)
      {
         if (e.PropertyName == nameof(SystemIntraClassMessaging.IsBrowseModeOnly))
         {
            if (SystemIntraClassMessaging.Instance.IsBrowseModeOnly)
            {
               this.Invoke(new CloseRequestHandler(this.HandleCloseButtonClick));
            }
         }
      }

      protected override void OnLoad(EventArgs e)
      {
         string connectMessage = string.Format(CultureInfo.InvariantCulture, Res.DiagnosticsViewerLaunch);
         // Undone in OnClosing through UnRegisterEventHandlers(this).
         SystemIntraClassMessaging.Instance.RegisterEventHandler(new IntraVmMessageOnPropertyChangedEvent(SystemIntraClassMessaging_IPropertyChangedOfObject), null);

         // Close is requested here, but the rest of OnLoad still runs.
         if (SystemIntraClassMessaging.Instance.IsBrowseModeOnly)
         {
            Close();
         }

         SystemLogger.Instance.LogInfo(connectMessage);
         SendAppLogMessageToDacss?.Invoke(connectMessage);

         base.OnLoad(e);

         // Restore window position
         SettingsUtil.Factory().RestoreFormBounds(this);
         // The designer strings are replaced with resource strings once the form loads.
         Text = Res.DialogTitle;
         this.cFileMenu.Text        = Res.FileMenu;
         this.cExitMenuItem.Text    = Res.ExitMenuItem;
         this.cHelpMenu.Text        = Res.HelpMenu;
         this.cDiagHelpMenuItem.Text= Res.DiagnosticsHelpMenuItem;
         this.cAboutMenuItem.Text   = Res.AboutMenuItem;
         this.cListTitle.Text       = Res.ListTitle;
         this.cNoMatrixMessageLbl.Text = Res.SelectMatrixMessage;
         this.cCloseButton.Text     = Res.CloseButton;
         this.cRefreshButton.Text   = Res.RefreshButton;
         Cursor = Cursors.Default;
         // The timer drives PopulateCombo; until its first tick the combo box stays empty.
         this.c1SecTimer.Start();

         try
         {
            cBrowser.Navigate(DiagnosticsViewerStrings.WebBrowserCtrlProgId);

            // A failed cast throws and is reported by the catch below, as is any other failure in
            // this block.
            IActiveXBrowser cDotNetWebBrowser = (IActiveXBrowser)cBrowser.ActiveXInstance;
            if (cDotNetWebBrowser != null)
            {
               Guid SID_SWebBrowserApp = new Guid(DiagnosticsViewerStrings.S_WEBBROWSER_APP);
               var IID_IWebBrowserApp  = typeof(SHDocVw.WebBrowser).GUID;
               // Silent stops the browser from showing its own dialog boxes.
               var webBrowser2 = (SHDocVw.WebBrowser)cDotNetWebBrowser.QueryService(ref SID_SWebBrowserApp, ref IID_IWebBrowserApp);
               if (null != webBrowser2)
               {
                  webBrowser2.Silent = true;
               }

               var sidConnectionPoint      = typeof(IConnectionPoint).GUID;
               var iidConnectionPoint      = typeof(IConnectionPoint).GUID;
               // The as-cast yields null when the service is not a connection point; then nothing
               // is advised and no Closing handler is added.
               this.cConnectionPoint = cDotNetWebBrowser.QueryService(ref sidConnectionPoint, ref iidConnectionPoint) as IConnectionPoint;
               if (this.cConnectionPoint != null)
               {
                  iidConnectionPoint = typeof(IWindowAuthenticate).GUID;
                  // Registers this form as a sink under the IWindowAuthenticate interface ID and
                  // stores the cookie in cAdvise.
                  this.cConnectionPoint.Advise(ref iidConnectionPoint, this, ref this.cAdvise);
                  // Added only after Advise succeeds, so Unadvise is only attempted on a non-null
                  // connection point.
                  Closing += DiagnosticViewerClosing;
               }
            }
         }
         catch (Exception ex)
         {
            // The full exception text is shown and the form stays open without the browser hooks.
            System.Windows.MessageBox.Show(ex.ToString(), Res.ErrorMsgTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
         }
      }

      /// <summary>
      /// Unregisters the window on closing.
      /// </summary>
      /// <param name="e">The CancelEventArgs arguments.</param>
      protected override void OnClosing(CancelEventArgs e)
      {
         SystemIntraClassMessaging.Instance.UnRegisterEventHandlers(this);
         string disconnectMessage = string.Format(CultureInfo.InvariantCulture, Res.DiagnosticsViewerClose);

         SystemLogger.Instance.LogInfo(disconnectMessage);
         SendAppLogMessageToDacss?.Invoke(disconnectMessage);

         // The browser is disposed and bounds saved before base.OnClosing raises the Closing
         // event.
         cBrowser.Dispose();

         // Save window position
         SettingsUtil.Factory().SaveFormBounds(this);
         base.OnClosing(e);
      }

      #region UI Events
      /// <summary>
      /// Requests a rescan and re-navigates to the current selection; the list itself changes
      /// later, on a timer tick.
      /// </summary>
      public void UpdateControls()
      {
         RescanUpnp?.Invoke();
         OnDevComboBoxSelectedIndexChanged( this, new EventArgs() );
      }

      private void HandleCancelButtonClick(object sender, EventArgs e)
      {
         // Setting DialogResult closes the form when it is shown modally; OnClosing then does the
         // cleanup.
         DialogResult = System.Windows.Forms.DialogResult.Cancel;
      }

      private void OnExitMenuItemClick(object sender, EventArgs e)
      {
         HandleCancelButtonClick(this, new EventArgs());
      }

      private void OnAboutMenuClick(object sender, EventArgs e)
      {
         var aboutDialog = new AboutDialog(Assembly.GetExecutingAssembly());
         // Disposed explicitly because a dialog shown with ShowDialog is not disposed when closed.
         aboutDialog.ShowDialog();
         aboutDialog.Dispose();
      }

      /// <summary>
      /// Also called directly by UpdateControls, so both guards apply to refreshes as well as to
      /// user selection.
      /// </summary>
      private void OnDevComboBoxSelectedIndexChanged(object sender, EventArgs e)
      {
         // Ignore notification if nothing is selected
         if (cDevComboBox.SelectedItem == null)
         {
            return;
         }

         // Ignore notification if the "No Matrix Detected" item is the one selected
         if (((DeviceDescription)cDevComboBox.SelectedItem).FriendlyName == Res.SelectMatrixMessage)
         {
            return;
         }

         NavigateToSelectedDevice();
      }

      private void OnHelpMenuItemClick(object sender, EventArgs e)
      {
         OnHelpRequested(this, new EventArgs());
      }

      /// <summary>
      /// Shared by the help button, the help menu item and the form's F1 HelpRequested event.
      /// </summary>
      private void OnHelpRequested(object sender, EventArgs e)
      {
         string sHelpFile = String.IsNullOrEmpty(strHelpFile) ? CHM_HELP_FILE : strHelpFile;
         string sHelpKeyword = String.IsNullOrEmpty(strHelpKeyword) ? CHM_HELP_KEYWORD : strHelpKeyword;
         // BaseDirectory normally ends with a separator, so GetDirectoryName only strips it, e.g.
         // "C:\App\" gives "C:\App".
         var sAppPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);


         // GetDirectoryName returns null for a root path; the bare file name is used then.
         string sNewHelpPath = sAppPath != null ? Path.Combine(sAppPath, sHelpFile) : sHelpFile;
         
         Help.ShowHelp(this,sNewHelpPath , sHelpKeyword);
      }

      /// <summary>
      /// Handles a click on the refresh button.
      /// </summary>
      /// <param name="sender">The sender.</param>
      /// <param name="e">The EventArgs argument.</param>
      private void RefreshButton_Click(object sender, EventArgs e)
      {
         this.UpdateControls();
      }
      #endregion

      /// <summary>
      /// Only general messages carrying the discovery-response code are handled; all others are
      /// ignored.
      /// </summary>
      public void IncomingMessage(MxMessage ngMessage)
      {
         if (ngMessage is DacssEvtGeneralMessage myGenMsg)
         {
            short usMsgId = myGenMsg.MessageCode;
            switch (usMsgId)
            {
               // Our main events: send/receive config consoles
               case DacssDiagAppMessageCode.DiagsUpnpDiscRespAvailableEvt:
               {
                  var deviceDescription = ObjectXmlSerializable<DeviceDescription>.LoadFromXmlString(myGenMsg.Message);
                  // Example: a MessageSetCode of 6 with a mask of 2 gives 6 & 2 = 2 and is kept; a
                  // code of 4 gives 4 & 2 = 0 and is dropped.
                  if (deviceDescription != null && ( deviceDescription.MessageSetCode & (uint)this.cMyMsgSet ) > 0)
                  {
                     this.cMyDiagDevList.AddOrReplace(deviceDescription);
                  }

                  break;
               }
            }
         }
      }

      /// <summary>
      /// Assigned as ToStringExtension, so this is the text the combo box shows, e.g. "Name
      /// (Model) #(Serial)".
      /// </summary>
      private static string GetDeviceDescriptionString( DeviceDescription cDeviceDescription )
      {
         if (cDeviceDescription.FriendlyName == Res.SelectMatrixMessage)
         {
            return cDeviceDescription.FriendlyName;
         }

         return $"{cDeviceDescription.FriendlyName}" +
                $"   ({cDeviceDescription.ModelName})" +
                $" #({cDeviceDescription.SerialNumber})";
      }

      /// <summary>
      /// Add new Scanned Devices - and remove devices that are no longer responding
      /// </summary>
      private void PopulateCombo(object sender, EventArgs ececueArgs)
      {
         // Only a snapshot is taken under the lock; all combo-box work happens outside it.
         List<DeviceDescription> needUpdateList = null;
         lock (cMyDiagDevList.SyncRoot)
         {
            if (cMyDiagDevList.IsDirty)
            {
               needUpdateList        = cMyDiagDevList.ToList();
               // Cleared inside the same lock, so a later AddOrReplace sets it again and the next
               // tick picks that change up.
               cMyDiagDevList.IsDirty = false;
            }
         }


         if (needUpdateList != null)
         {
            cDevComboBox.SuspendLayout();
            foreach (DeviceDescription cDeviceDescription in needUpdateList)
            {
               // The combo box gets clones, so its items are separate objects from those in the
               // shared collection.
               DeviceDescription copyOfDevDescription = (DeviceDescription)cDeviceDescription.Clone();
               copyOfDevDescription.ToStringExtension = GetDeviceDescriptionString;

               // Items are matched by serial number, not by reference.
               DeviceDescription oldDevDescription    = EnumerableUtil.Find<DeviceDescription>(cDevComboBox.Items, desc => desc.SerialNumber == copyOfDevDescription.SerialNumber);
               if (oldDevDescription == null)
               {
                  cDevComboBox.Items.Add(copyOfDevDescription);

               }
               else
               {
                  // An existing entry stays in the list, with CopySmall run between it and the new
                  // copy, rather than a duplicate being added.
                  copyOfDevDescription.CopySmall(oldDevDescription);
               }

            }

            // Items are copied to a list first because removing from Items while enumerating it
            // would throw.
            foreach (DeviceDescription cDescription in cDevComboBox.Items.Cast<DeviceDescription>().ToList())
            {
               // Any item whose serial number is missing from the snapshot is removed.
               if (needUpdateList.FirstOrDefault(desc => desc.SerialNumber == cDescription.SerialNumber) == null)
               {
                  cDevComboBox.Items.Remove(cDescription);
               }
            }

            cDevComboBox.ResumeLayout();
         }
      }

      /// <summary>
      /// Does this system support Pro Diagnostics?
      /// </summary>
      /// <returns>True if Pro Diagnostics (HTTPS, etc) is supported.</returns>
      private static bool IsProDiagnostics()
      {
         // Returns false when the file is missing, the node is absent, or its value is not "true"
         // or "false", which TryParse matches case-insensitively.
         bool bResult = false;

         if (File.Exists(DiagnosticsViewerStrings.LwSettings))
         {
            var oLiquidX = new XmlDocument();
            // A null resolver stops the load from fetching external resources referenced by the
            // document.
            oLiquidX.XmlResolver = null;
            oLiquidX.Load(DiagnosticsViewerStrings.LwSettings);

            XmlNode oXmlNode = oLiquidX.SelectSingleNode(DiagnosticsViewerStrings.LwXPathOptions);
            if (oXmlNode != null)
            {
               if (!bool.TryParse(oXmlNode.Value, out bResult))
               {
                  bResult = false;
               }
            }
         }

         return bResult;
      }

      /// <summary>
      /// Lists every collected device in a message box when the title label is double-clicked; each
      /// entry ends with ", ", e.g. "A, B, ".
      /// </summary>
      private void DevComboBox_DoubleClick(object sender, EventArgs e)
      {
         var deviceList = this.cMyDiagDevList;
         var string1 = deviceList.Select(deviceDescription => deviceDescription.ToString()).ToList();
         var shortList = string1.Aggregate(string.Empty, (current, next) => current + next + ", ");
         System.Windows.Forms.MessageBox.Show(shortList);

      }
      #endregion

      #region IAuthenticate Members
      /// <summary>
      /// Called by the browser through the advised sink; hands back a fixed user name and an empty
      /// password and reports success.
      /// </summary>
      public int Authenticate(ref IntPtr phwnd, ref string pszUsername, ref string pszPassword)
      {
         pszUsername = DiagnosticStrings.LwUsername;
         pszPassword = "";
         return (cSEcWebBrowser_S_OK);
      }
      #endregion

      #region IServiceProvider Members
      /// <summary>
      /// Answers only for the IWindowAuthenticate service ID; any other service gets E_NOINTERFACE.
      /// </summary>
      public int QueryService(ref Guid guidService, ref Guid riid, ref IntPtr ppv)
      {
         if (guidService != typeof(IWindowAuthenticate).GUID)
            return (cSEcWebBrowser_E_NOINTERFACE);

         // Use use this and not the out parameter because the out parameter can contain
         // null invaid for the QueryInterface call.
         IntPtr iacss = Marshal.GetIUnknownForObject(this /* "this" is the interface that 
                                                                we are implementing */);
            
         // QueryInterface adds the reference handed to the caller, and the extra reference from
         // GetIUnknownForObject is released next.
         int hr = Marshal.QueryInterface(iacss, ref riid, out ppv);
         Marshal.Release(iacss);
         return (hr);
      }
      #endregion

      #region Util functions
      /// <summary>
      /// Opens or creates the per-user feature-control subkey and stores value under this
      /// executable's file name as a DWORD.
      /// </summary>
      static void SetPolicy(string name, int value)
      {
         RegistryKey rk = Registry.CurrentUser;
         string subkey =
             @"Software\Microsoft\Internet Explorer\Main\FeatureControl\" + name;

         using (RegistryKey skey = rk.CreateSubKey(subkey))
         {
            if (skey != null)
            {
               // Paths longer than the 512-character buffer are truncated by GetModuleFileName.
               StringBuilder exePath = new StringBuilder(512);

               // app .exe name
               GetModuleFileName(IntPtr.Zero, exePath, exePath.Capacity );

               string exeName = Path.GetFileName(exePath.ToString());
               skey.SetValue(exeName, value, RegistryValueKind.DWord);
               skey.Close();
            }
         }
      }
      #endregion

      #region Dispose
      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (components != null)
            {
               components.Dispose();
            }
         }

         base.Dispose(disposing);
      }
      #endregion

      #region Windows Form Designer generated code
      /// <summary>
      /// The Close button is wired to HandleCancelButtonClick, and the timer to PopulateCombo with
      /// a 1000 ms interval.
      /// </summary>
      private void InitializeComponent()
      {
        this.components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof (DiagnosticViewer));
        this.cCloseButton = new Button();
        this.cMainMenu = new MenuStrip();
        this.cFileMenu = new ToolStripMenuItem();
        this.cExitMenuItem = new ToolStripMenuItem();
        this.cHelpMenu = new ToolStripMenuItem();
        this.cDiagHelpMenuItem = new ToolStripMenuItem();
        this.cAboutMenuItem = new ToolStripMenuItem();
        this.cDevComboBox = new ComboBox();
        this.c1SecTimer = new Timer( this.components );
        this.cListTitle = new Label();
        this.cHelpButton = new Button();
        this.cNoMatrixMessageLbl = new Label();
        this.cRefreshButton = new Button();
        this.cBrowser = new WebBrowser();
        this.cMainMenu.SuspendLayout();
        this.SuspendLayout();
        // 
        // cCloseButton
        // 
        this.cCloseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.cCloseButton.Location = new System.Drawing.Point( 692, 574 );
        this.cCloseButton.Name = "cCloseButton";
        this.cCloseButton.Size = new Size( 97, 22 );
        this.cCloseButton.TabIndex = 3;
        this.cCloseButton.Text = "Close";
        this.cCloseButton.UseVisualStyleBackColor = true;
        this.cCloseButton.Click += new EventHandler( this.HandleCancelButtonClick );
        // 
        // cMainMenu
        // 
        this.cMainMenu.Items.AddRange( new ToolStripItem[] {this.cFileMenu, this.cHelpMenu} );
        this.cMainMenu.Location = new System.Drawing.Point( 0, 0 );
        this.cMainMenu.Name = "cMainMenu";
        this.cMainMenu.Size = new Size( 801, 24 );
        this.cMainMenu.TabIndex = 3;
        this.cMainMenu.Text = "menuStrip1";
        // 
        // cFileMenu
        // 
        this.cFileMenu.DropDownItems.AddRange( new ToolStripItem[] {this.cExitMenuItem} );
        this.cFileMenu.Name = "cFileMenu";
        this.cFileMenu.Size = new Size( 37, 20 );
        this.cFileMenu.Text = "File";
        // 
        // cExitMenuItem
        // 
        this.cExitMenuItem.Name = "cExitMenuItem";
        this.cExitMenuItem.Size = new Size( 92, 22 );
        this.cExitMenuItem.Text = "Exit";
        this.cExitMenuItem.Click += new EventHandler( this.OnExitMenuItemClick );
        // 
        // cHelpMenu
        // 
        this.cHelpMenu.DropDownItems.AddRange( new ToolStripItem[] {this.cDiagHelpMenuItem, this.cAboutMenuItem} );
        this.cHelpMenu.Name = "cHelpMenu";
        this.cHelpMenu.Size = new Size( 44, 20 );
        this.cHelpMenu.Text = "Help";
        // 
        // cDiagHelpMenuItem
        // 
        this.cDiagHelpMenuItem.Name = "cDiagHelpMenuItem";
        this.cDiagHelpMenuItem.Size = new Size( 163, 22 );
        this.cDiagHelpMenuItem.Text = "Diagnostics Help";
        this.cDiagHelpMenuItem.Click += new EventHandler( this.OnHelpMenuItemClick );
        // 
        // cAboutMenuItem
        // 
        this.cAboutMenuItem.Name = "cAboutMenuItem";
        this.cAboutMenuItem.Size = new Size( 163, 22 );
        this.cAboutMenuItem.Text = "About …";
        this.cAboutMenuItem.Click += new EventHandler( this.OnAboutMenuClick );
        // 
        // cDevComboBox
        // 
        this.cDevComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cDevComboBox.FormattingEnabled = true;
        this.cDevComboBox.Location = new System.Drawing.Point( 12, 48 );
        this.cDevComboBox.Name = "cDevComboBox";
        this.cDevComboBox.Size = new Size( 398, 21 );
        this.cDevComboBox.Sorted = true;
        this.cDevComboBox.TabIndex = 1;
        this.cDevComboBox.SelectedIndexChanged += new EventHandler( this.OnDevComboBoxSelectedIndexChanged );
        // 
        // c1SecTimer
        // 
        this.c1SecTimer.Enabled = true;
        this.c1SecTimer.Interval = 1000;
        this.c1SecTimer.Tick += new EventHandler( this.PopulateCombo );
        // 
        // cListTitle
        // 
        this.cListTitle.AutoSize = true;
        this.cListTitle.BackColor = System.Drawing.Color.FromArgb( 139, 10, 46 );
        this.cListTitle.Font = new System.Drawing.Font( "Segoe UI", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
        this.cListTitle.ForeColor = System.Drawing.Color.White;
        this.cListTitle.Location = new System.Drawing.Point( 10, 24 );
        this.cListTitle.Margin = new Padding( 1, 0, 3, 0 );
        this.cListTitle.Name = "cListTitle";
        this.cListTitle.Padding = new Padding( 0, 8, 0, 0 );
        this.cListTitle.Size = new Size( 212, 21 );
        this.cListTitle.TabIndex = 0;
        this.cListTitle.Text = "Attached P-Series Matrix List:";
        this.cListTitle.DoubleClick += new EventHandler( this.DevComboBox_DoubleClick );
        // 
        // cHelpButton
        // 
        this.cHelpButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.cHelpButton.CausesValidation = false;
        this.cHelpButton.Font = new System.Drawing.Font( "Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0 );
        this.cHelpButton.Location = new System.Drawing.Point( 765, 47 );
        this.cHelpButton.Name = "cHelpButton";
        this.cHelpButton.Size = new Size( 24, 24 );
        this.cHelpButton.TabIndex = 4;
        this.cHelpButton.Text = "…";
        this.cHelpButton.UseVisualStyleBackColor = true;
        this.cHelpButton.Click += new EventHandler( this.OnHelpRequested );
        // 
        // cNoMatrixMessageLbl
        // 
        this.cNoMatrixMessageLbl.AutoSize = true;
        this.cNoMatrixMessageLbl.BackColor = System.Drawing.Color.FromArgb( 139, 10, 46 );
        this.cNoMatrixMessageLbl.ForeColor = System.Drawing.Color.White;
        this.cNoMatrixMessageLbl.Location = new System.Drawing.Point( 417, 55 );
        this.cNoMatrixMessageLbl.Name = "cNoMatrixMessageLbl";
        this.cNoMatrixMessageLbl.Size = new Size( 191, 13 );
        this.cNoMatrixMessageLbl.TabIndex = 0;
        this.cNoMatrixMessageLbl.Text = "No Matrix Hardware currently detected.";
        // 
        // cRefreshButton
        // 
        this.cRefreshButton.Location = new System.Drawing.Point( 617, 47 );
        this.cRefreshButton.Name = "cRefreshButton";
        this.cRefreshButton.Size = new Size( 85, 24 );
        this.cRefreshButton.TabIndex = 5;
        this.cRefreshButton.Text = "Refresh List";
        this.cRefreshButton.UseVisualStyleBackColor = true;
        this.cRefreshButton.Click += new EventHandler( this.RefreshButton_Click );
        // 
        // cBrowser
        // 
        this.cBrowser.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.cBrowser.Location = new System.Drawing.Point( 13, 76 );
        this.cBrowser.MinimumSize = new System.Drawing.Size( 20, 20 );
        this.cBrowser.Name = "cBrowser";
        this.cBrowser.Size = new Size( 776, 492 );
        this.cBrowser.TabIndex = 6;
        // 
        // DiagnosticViewer
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackgroundImage = ( (System.Drawing.Image)( resources.GetObject( "$this.BackgroundImage" ) ) );
        this.ClientSize = new Size( 801, 608 );
        this.Controls.Add( this.cBrowser );
        this.Controls.Add( this.cRefreshButton );
        this.Controls.Add( this.cNoMatrixMessageLbl );
        this.Controls.Add( this.cHelpButton );
        this.Controls.Add( this.cListTitle );
        this.Controls.Add( this.cDevComboBox );
        this.Controls.Add( this.cCloseButton );
        this.Controls.Add( this.cMainMenu );
        this.Cursor = Cursors.Default;
        this.MainMenuStrip = this.cMainMenu;
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size( 300, 300 );
        this.Name = "DiagnosticViewer";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "LiquidX™ 100 Plus Diagnostic Tool";
        this.HelpRequested += new HelpEventHandler( this.OnHelpRequested );
        this.cMainMenu.ResumeLayout( false );
        this.cMainMenu.PerformLayout();
        this.ResumeLayout( false );
        this.PerformLayout();
      }
      #endregion

      #region WebBrowser_Events

      /// <summary>
      /// Attached in OnLoad only after Advise succeeded; removes that registration using the stored
      /// cookie.
      /// </summary>
      private void DiagnosticViewerClosing(object sender, CancelEventArgs e)
      {
         this.cConnectionPoint.Unadvise(cAdvise);
      }

      #endregion

      /// <summary>
      /// Keeps one entry per serial number and a dirty flag that PopulateCombo polls and clears.
      /// </summary>
      internal sealed class DeviceCollection : SafeObservableCollection<DeviceDescription>
      {
        private  bool cbIsDirty;

         public DeviceCollection()
            : base(true)
         {
         }

         public void AddOrReplace( DeviceDescription device )
         {
            // Lookup is by serial number, so a device that re-reports replaces its earlier entry
            // instead of being added twice.
            DeviceDescription oldDevDescription = EnumerableUtil.Find<DeviceDescription>( this, desc => desc.SerialNumber == device.SerialNumber );
            if (oldDevDescription == null)
            {
               Add( device );
            }
            else
            {
               // The stored object is the old one: after CopySmall it is removed and re-added at
               // the end, and the incoming instance is not kept.
               device.CopySmall(oldDevDescription);
               Remove( oldDevDescription );
               Add( oldDevDescription );
            }

            // Set on every call, even when nothing changed, so each discovery response triggers a
            // combo refresh.
            this.IsDirty = true;
         }

         /// <summary>
         /// Locks SyncRoot; PopulateCombo already holds that lock when it calls this, which works
         /// because Monitor locks are reentrant.
         /// </summary>
         public bool IsDirty
         {
            get
            {
               lock (SyncRoot)
               {
                  return this.cbIsDirty;
               }
            }

            set
            {
               lock (SyncRoot)
               {
                  this.cbIsDirty = value;
               }
            }
         }
      }

     /// <summary>
     /// Holds the feature-control subkey name that the constructor passes to SetPolicy.
     /// </summary>
     private struct LaunchMessages
     {
         public static string launchText = "AddMatrixSuccess";
     }

     /// <summary>
     /// Signature for the Invoke call that closes the form from the property-changed handler.
     /// </summary>
     private delegate void CloseRequestHandler();
   }
}
