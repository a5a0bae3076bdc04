using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;
using Discovery;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace EVRALIX.ZALSAVIO.EApr
{
    public partial class EAprConfiguration : Window
    {
        public const int MaxAprsAllowed = 1;

        public const string WindowName = "EAprConfigurationDialog";
        private readonly SourcesManager _sourcesManager;

        public EAprConfiguration(ref SourcesManager sourcesManager)
        {
            InitializeComponent();

            _sourcesManager = sourcesManager;

            OnSystemCollection.CollectionChanged += OnSystemCollection_CollectionChanged;

            // Locks the shared manager so the source lookup sees a stable set while the lists are
            // first filled.
            lock (_sourcesManager)
            {
                // A device whose SourceId already has a source starts on the system side; every
                // other device starts on the network side.
                foreach (var ambientDevice in DeviceRegistry.GetDevices())
                {
                    //Determine if this source is already found..
                    if (_sourcesManager.GetSource(ambientDevice.SourceId) != null)
                        //Goes In the OnSystem Collection
                        OnSystemCollection.Add(ambientDevice);
                    else
                        // Goes In the OnNetwork Collection
                        OnNetworkCollection.Add(ambientDevice);
                }
            }
            DataContext = this;        
        }

        private readonly SafeObservableCollection<AmbientDevice> _onSystemCollection = new SafeObservableCollection<AmbientDevice>(true);
        private readonly SafeObservableCollection<AmbientDevice> _onNetworkedCollection = new SafeObservableCollection<AmbientDevice>(true);

        #region Data Core Components

        public SafeObservableCollection<AmbientDevice> OnSystemCollection => _onSystemCollection;

        public SafeObservableCollection<AmbientDevice> OnNetworkCollection => _onNetworkedCollection;

        // This is a Watch trigger for whenever a new device is altered into the System
        // Used to early develop that we can only have one source for EAPR in an Emitter
        private void OnSystemCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var newDevice in e.NewItems.OfType<AmbientDevice>())
                {
                    // Count already includes the newly added device, so with MaxAprsAllowed of 1 a
                    // second device pushes it to 2 and is sent back to the network list.
                    if (OnSystemCollection.Count > MaxAprsAllowed)
                    {
                        // The handler can fire from the background search thread, so the move is
                        // dispatched to the list box's UI thread.
                        SystemListBox.Dispatcher.Invoke(() =>
                        {
                            // Removing inside the handler raises CollectionChanged again, but with
                            // no NewItems, so it does not loop.
                            var lel = OnSystemCollection.Remove(newDevice);
                            OnNetworkCollection.Add(newDevice);
                        });

                    }

                }
            }
        }

        #endregion

        #region Command Handler Fields

        // Command to pass Un added Devices from OnNetwork Collections TO the OnSystem Collection
        private RelayCommand _addCommand;
        // Command to pass Actvie System Devces FROM OnSystem TO OnNetwork Collection
        private RelayCommand _removeCommand;
        // Command to Update and Search for EAPr Devices
        private RelayCommand _searchCommand;
        // Command to Save the Data
        private RelayCommand _saveCommand;
        // Command Cancels the current Data state and retains the previous EAPR Data
        private RelayCommand _cancelCommand;
        #endregion

        #region Commands Components

        // Command to pass Un added Devices from OnNetwork Collections TO the OnSystem Collection
        public ICommand AddCommand => _addCommand ?? (_addCommand = new RelayCommand(x =>  OnNetworkCollection.DragMoveItemTo(OnSystemCollection, true), x => true, null));

        // Command to pass Actvie System Devces FROM OnSystem TO OnNetwork Collection
        public ICommand RemoveCommand => _removeCommand ?? (_removeCommand = new RelayCommand(x =>  OnSystemCollection.DragMoveItemTo(OnNetworkCollection, true), x => true, null));

        // Command to Update and Search for EAPr Devices
        public ICommand SearchCommand => _searchCommand ?? (_searchCommand = new RelayCommand( x =>
        {
            var updateTask = Task.Factory.StartNew(UpdateAprCollections);
        }, x => true, null));

        // Command to Save the Data
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(x =>
        {
            lock (_sourcesManager)
            {
                // Saving replaces every source with the current system list, so devices moved back
                // to the network side are dropped.
                _sourcesManager.Reset();
                foreach (var entry in OnSystemCollection)
                {
                    //Check if this object is notNull
                    if (entry == null)
                        throw new Exception("OnSystemAprCollection: Member can not be Null");

                    _sourcesManager.AddSource(entry);
                }
            }
            // Setting DialogResult also closes the dialog, which must have been shown modally.
            DialogResult = true;
        }, x => true, null));

        // Command Cancels the current Data state and retains the previous EAPR Data
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(x => Close(), x => true, null));

        #endregion

        private bool _updateLock;
        [SuppressMessage("Microsoft.Reliability", "CA2007:DoNotDirectlyAwaitATask", Justification = "")]
        private async void UpdateAprCollections()
        {
            // Stops a second search from starting while one is running; the flag is a plain bool
            // and is not synchronised.
            if (_updateLock) return;

            _updateLock = true;
            DeviceRegistry.BeginSearch();
            await Task.Factory.StartNew(UpdateAprs);
            _updateLock = false;            
        }


        private void UpdateAprs()
        {
            try
            {
                // Both lists stay as they are if discovery does not finish within the interval.
                if (!DeviceRegistry.SearchComplete.WaitOne(DiscoveryConfig.TenSecondInterval))
                {
                    SystemLogger.Instance.LogInfo("EAprConfiguration Timed out waiting for the terminate lock of EVRALIXControl");
                    return;
                }

                // The serial numbers of the current system devices are kept so the same devices
                // land on the system side after the lists are rebuilt.
                var currentDevices = OnSystemCollection.ToArray();

                OnSystemCollection.Clear();
                OnNetworkCollection.Clear();

                var ambientDevices = DeviceRegistry.GetDevices();

                lock (_sourcesManager)
                {
                    foreach (var ambientDevice in ambientDevices)
                    {
                        //Determine if this source is already found..
                        if (currentDevices.Any(cc => cc.SerialNumber == ambientDevice.SerialNumber))
                            //Goes In the OnSystem Collection
                            OnSystemCollection.Add(ambientDevice);
                        else
                            // Goes In the OnNetwork Collection
                            OnNetworkCollection.Add(ambientDevice);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception type is logged, and the lists may be left partly filled.
                SystemLogger.Instance.LogInfo("EAprConfiguration.cs {0} Exception updating the Network for EAprs", e.GetType());
            }
        }
    }
}
