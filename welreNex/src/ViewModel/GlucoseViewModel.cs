/*
 * Drives the glucose calibration window. It holds the subjects, copies the selected channel's
 * calibration settings into editable properties, writes them back to one channel or to every
 * channel, and adds, imports and exports calibrations. Selecting a subject selects its first
 * channel, and selecting a channel loads its settings, converting and clamping the minimum
 * calibration range when the channel's Unit is not 0. Validation is delegated to the view through
 * the Validate, ValidateDateTime and ValidationError events, whose handlers report back through
 * the event args. In Aquire mode the validation events are raised on thread-pool tasks that the
 * commands await, and import and export are disabled.
 */
using welreNex.EventHandlers;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using welreNex;


namespace welreNex.ViewModel
{
    class GlucoseViewModel : ViewModelBase
    {
        /// <summary>
        /// Every constructor call sets this, so it points to the most recently created instance and
        /// is null until one exists.
        /// </summary>
        static public GlucoseViewModel Instance { get; private set; }
        
        public event ValidateEventHandler Validate;
        public event ValidateDateTimeEventHandler ValidateDateTime;
        public event ValidationErrorEventHandler ValidationError;
        public event CalibrationAddedEventHandler CalibrationAdded;
        public event EventHandler SettingsUpdated;
        public event EventHandler UpdateCalibrationTime;

        /// <summary>
        /// Index 0 is the upper and index 1 the lower bound for reference values.
        /// AddCalibrationCommand checks both the primary and the additional value against them,
        /// inclusively.
        /// </summary>
        double[] _backingDouble = new double[2];
        public double MaxReferenceValue
        {
            get { return _backingDouble[0]; }
            set { SetProperty(ref _backingDouble[0], value); }
        }
        public double MinReferenceValue
        {
            get { return _backingDouble[1]; }
            set { SetProperty(ref _backingDouble[1], value); }
        }


        /// <summary>
        /// Ten limit values in Max/Min pairs, each exposed by one property below. The setters go
        /// through SetProperty, so only a real change raises PropertyChanged.
        /// </summary>
        int[] _backingInt = new int[10];
        public int MaxMinimumCalRange
        {
            // The value is stored in the unit-0 scale. For any other unit the getter divides by
            // 18.018 and truncates, e.g. 400 becomes 22, so the converted upper limit never
            // exceeds the stored one. It reads SelectedChannel.Unit, so a channel must be
            // selected.
            get {
                if (this.SelectedChannel.Unit == 0)
                    return _backingInt[0]; 
                else
                    return (int)this.ConvertToMMOL(_backingInt[0]);
            }
            // The setter stores the value unconverted, so it must be given in the unit-0 scale
            // whatever channel is selected.
            set { SetProperty(ref _backingInt[0], value); }
        }
        public int MinMinimumCalRange
        {
            get {
                if (this.SelectedChannel.Unit == 0)
                    return _backingInt[1];
                else
                {
                    // The lower limit is rounded up instead, e.g. 40 / 18.018 = 2.22 becomes 3.
                    // This keeps the converted range inside the stored one.
                    float m = ConvertToMMOL(_backingInt[1]);
                    int i = (int)m;
                    if (i < m)
                        i++;
                    return i;
                }
            }
            set { SetProperty(ref _backingInt[1], value); }
        }

        /// <summary>
        /// These limits are returned as stored, without unit conversion.
        /// </summary>
        public int MaxInitialSlope
        {
            get { return _backingInt[2]; }
            set { SetProperty(ref _backingInt[2], value); }
        }
        public int MinInitialSlope
        {
            get { return _backingInt[3]; }
            set { SetProperty(ref _backingInt[3], value); }
        }
        public int MaxInitialOffset
        {
            get { return _backingInt[4]; }
            set { SetProperty(ref _backingInt[4], value); }
        }
        public int MinInitialOffset
        {
            get { return _backingInt[5]; }
            set { SetProperty(ref _backingInt[5], value); }
        }
        public int MaxCalibDamping
        {
            get { return _backingInt[6]; }
            set { SetProperty(ref _backingInt[6], value); }
        }
        public int MinCalibDamping
        {
            get { return _backingInt[7]; }
            set { SetProperty(ref _backingInt[7], value); }
        }
        public int MaxCalibInterval
        {
            get { return _backingInt[8]; }
            set { SetProperty(ref _backingInt[8], value); }
        }
        public int MinCalibInterval
        {
            get { return _backingInt[9]; }
            set { SetProperty(ref _backingInt[9], value); }
        }


        public GlucoseViewModel()
        {            
            // The instance is published to both static hooks before anything else. A second
            // instance replaces the first in both places.
            GlucoseViewModel.Instance = this;
            CalibrationCellValidationRule.CurrentViewModel = this;
            this.Subjects = new SubjectObservableCollection();
            this.NewCalibration = new Calibration();
            // By default, settings updates go to every channel of every subject.
            this.ApplyAllGlucoseChannels = true;
        }


        public SubjectObservableCollection Subjects
        {
            get;
            private set;
        }


        Subject _selectedSubject = null;
        public Subject SelectedSubject
        {
            get { return _selectedSubject; }
            set
            { 
                // The subject is stored first, then its first channel is loaded. A subject with no
                // channels sets SelectedChannel to null, while a null subject leaves the previous
                // channel selected. PropertyChanged is raised even when the same subject is set
                // again.
                _selectedSubject = value;
                if (_selectedSubject != null)
                    this.SelectedChannel = _selectedSubject.Channels.FirstOrDefault();
                OnPropertyChanged("SelectedSubject");
            }
        }


        /// <summary>
        /// This property raises no change notification, so the view does not refresh if it is set
        /// from code.
        /// </summary>
        public bool ApplyAllGlucoseChannels { get; set; }


        /// <summary>
        /// These are edit buffers for the selected channel's settings. MinCalRange is in the
        /// channel's display unit, and UpdateSettingsToSelectedChannel converts it back when
        /// saving. Each setter raises PropertyChanged even if the value is unchanged.
        /// </summary>
        float _minCalRange = 0;
        public float MinCalRange
        {
            get { return _minCalRange; }
            set 
            { 
                _minCalRange = value;
                this.OnPropertyChanged("MinCalRange");
            }
        }
        int _calibInterval = 0;
        public int CalibInterval
        {
            get { return _calibInterval; }
            set 
            { 
                _calibInterval = value;
                this.OnPropertyChanged("CalibInterval");
            }
        }
        int _calibDamping = 0;
        public int CalibDamping
        {
            get { return _calibDamping; }
            set 
            { 
                _calibDamping = value;
                this.OnPropertyChanged("CalibDamping");
            }
        }
        bool _useInitialSlopeOffset = false;
        public bool UseInitialSlopeOffset
        {
            get { return _useInitialSlopeOffset; }
            set 
            { 
                _useInitialSlopeOffset = value;
                this.OnPropertyChanged("UseInitialSlopeOffset");
            }
        }
        float _initialSlope = 0;
        public float InitialSlope
        {
            get { return _initialSlope; }
            set 
            { 
                _initialSlope = value;
                this.OnPropertyChanged("InitialSlope");
            }
        }
        float _initialOffset = 0;
        public float InitialOffset
        {
            get { return _initialOffset; }
            set 
            { 
                _initialOffset = value;
                this.OnPropertyChanged("InitialOffset");
            }
        }

        

        /// <summary>
        /// Dividing by 18.018 leaves the unit-0 scale, e.g. 90 becomes about 4.995; ConvertToMgDL
        /// multiplies back.
        /// </summary>
        private float ConvertToMMOL(float calRange)
        {
            return (float)(calRange / 18.018);
        }
        private float ConvertToMgDL(float calRange)
        {
            return (float)(calRange * 18.018);
        }
        
        Channel _selectedChannel = null;
        public Channel SelectedChannel
        {
            get { return _selectedChannel; }
            set 
            { 
                // The field is assigned before the settings are loaded so that MinMinimumCalRange
                // and MaxMinimumCalRange read the new channel's unit.
                _selectedChannel = value;
                if (_selectedChannel != null)
                {
                    if (_selectedChannel.Unit == 0)
                        this.MinCalRange = _selectedChannel.MinCalRange;
                    else
                    {
                        // For a non-zero unit the converted value is clamped to the converted
                        // limits. For example, a stored 36 converts to 1.998; with a stored lower
                        // limit of 40 (ceiling 3), it becomes 3. Unit-0 values are copied without
                        // clamping.
                        float minRange = ConvertToMMOL(_selectedChannel.MinCalRange);
                        if (minRange < this.MinMinimumCalRange)
                            minRange = this.MinMinimumCalRange;
                        if (minRange > this.MaxMinimumCalRange)
                            minRange = this.MaxMinimumCalRange;
                        this.MinCalRange = minRange;
                    }

                    // The remaining settings are copied unchanged. With a null channel none of
                    // this runs, and the edit buffers keep the previous channel's values.
                    this.CalibInterval = _selectedChannel.CalibInterval;
                    this.CalibDamping = _selectedChannel.CalibDamping;
                    this.UseInitialSlopeOffset = _selectedChannel.UseInitialSlopeOffset;
                    this.InitialOffset = _selectedChannel.InitialOffset;
                    this.InitialSlope = _selectedChannel.InitialSlope;
                }
                this.OnPropertyChanged("SelectedChannel");
            }
        }

        /// <summary>
        /// This is the template for new calibrations. AddCalibrationCommand clones it, so later
        /// edits to the template do not reach calibrations that were already added.
        /// </summary>
        Calibration _newCalibration;
        public Calibration NewCalibration
        {
            get { return _newCalibration; }
            set 
            { 
                _newCalibration = value;
                this.OnPropertyChanged("NewCalibration");
            }
        }

        /// <summary>
        /// Reference values are kept as raw text so that AddCalibrationCommand can parse them and
        /// report bad input. Both are cleared after a successful add.
        /// </summary>
        string _newCalRefVal = null;
        public string NewCalRefValue
        {
            get { return _newCalRefVal; }
            set
            {
                _newCalRefVal = value;
                this.OnPropertyChanged("NewCalRefValue");
            }
        }
        string _newCalAddtnlRefVal = null;
        public string NewCalAddtnlRefValue
        {
            get { return _newCalAddtnlRefVal; }
            set
            {
                _newCalAddtnlRefVal = value;
                this.OnPropertyChanged("NewCalAddtnlRefValue");
            }
        }

        /// <summary>
        /// Starts in Analysis mode. Aquire mode moves validation onto thread-pool tasks and
        /// disables import and export through their CanExecute predicates.
        /// </summary>
        UiMode _uiMode = UiMode.Analysis;
        public UiMode UiMode
        {
            get { return _uiMode; }
            set
            {
                _uiMode = value;
                this.OnPropertyChanged("UiMode");
            }
        }

        #region Commands     

        /// <summary>
        /// Returns whatever IsValid the handlers leave in the args. When nobody subscribes or chan
        /// is null, no handler runs and the value set by the args constructor is returned. The
        /// delegate is copied to a local so it cannot become null between the check and the call.
        /// </summary>
        public bool OnValidate(Channel chan, bool updateNaValues)
        {
            ValidateEventHandler validate = this.Validate;
            ValidateEventArgs e = new ValidateEventArgs(chan, true, updateNaValues);
            System.Diagnostics.Trace.WriteLine("OnValidate: UpdateNaValues? :" + updateNaValues.ToString());

            if ((validate != null) && (chan != null))
                validate(e);

            return e.IsValid;
        }
        public bool OnValidateDateTime(Calibration c, bool needOptionsDialog)
        {
            // Without a selected channel there is no Id to validate against, so the date is
            // reported invalid and the event is not raised.
            if (this.SelectedChannel == null)
                return false;

            // needOptionsDialog is passed to the handlers. AddCalibrationCommand passes false in
            // Aquire mode, where this method runs on a thread-pool thread.
            ValidateDateTimeEventArgs e = new ValidateDateTimeEventArgs(c, this.SelectedChannel.Id, needOptionsDialog);
        
            ValidateDateTimeEventHandler validateDateTime = this.ValidateDateTime;
            if (validateDateTime != null)
                validateDateTime(e);

            return e.IsValid;
        }
        /// <summary>
        /// Sends a validation message to the view together with the control it concerns.
        /// </summary>
        public void OnValidationError(string message, ControlId ctrlId)
        {
            ValidationErrorEventHandler validationError = this.ValidationError;
            if (validationError != null)
                validationError(new ValidationErrorEventArgs(message, ctrlId));
        }
        public void OnCalibrationAdded(Calibration c)
        {
            CalibrationAddedEventHandler calibrationAdded = this.CalibrationAdded;
            if (calibrationAdded != null)
                calibrationAdded(this, new CalibrationAddedEventArgs(c));
        }
        void OnSettingsUpdated()
        {
            EventHandler settingsUpdated = this.SettingsUpdated;
            if (settingsUpdated != null)
                settingsUpdated(this, EventArgs.Empty);
        }        

        #region Commands
        /// <summary>
        /// This window owns the file dialogs and the confirmation message box.
        /// </summary>
        public Window Owner { get; set; }

        ICommand _addCalibrationCommand = null;
        public ICommand AddCalibrationCommand
        {
            get
            {
                if (_addCalibrationCommand == null)
                {
                    // Each check runs in order, and a failed check raises ValidationError and
                    // returns before anything is added. The order is: parse and range-check the
                    // primary value, check the date window, then let the handlers validate the
                    // date. Only then is the calibration added, followed by the optional second
                    // value.
                    Func<object, Task> f = new Func<object, Task>(async (o) =>
                    {
                        if (this.SelectedChannel == null)
                            return;

                        // don't allow anything > 0sec
                        Calibration cal = (Calibration)this.NewCalibration.Clone();
                        // Subtracts the millisecond part of the date, e.g. 10:15:30.750 becomes
                        // 10:15:30.000.
                        cal.Date = cal.Date.AddMilliseconds(-cal.Date.Millisecond);

                        string strRefVal1 = this.NewCalRefValue;
                        string strRefVal2 = this.NewCalAddtnlRefValue;
                        double dblRefVal1 = 0.0, dblRefval2 = 0.0;

                        // Parses with the current culture; null or empty text also fails here.
                        if (!double.TryParse(strRefVal1, out dblRefVal1))
                        {
                            this.OnValidationError("Invalid reference value.", ControlId.RefValue);
                            return;
                        }

                        // The bounds are inclusive: with limits 20 and 600, 600 passes and 600.1
                        // fails.
                        if ((dblRefVal1 < this.MinReferenceValue) || (dblRefVal1 > this.MaxReferenceValue))
                        {
                            this.OnValidationError(
                                string.Format("Invalid reference value. Valid Range {0} to {1}",
                                this.MinReferenceValue, this.MaxReferenceValue), ControlId.RefValue);
                            return;
                        }

                        var dtVal = cal.Date;
                        // In Aquire mode the upper bound is the current time, otherwise the
                        // channel's MaxTime; both ends are inclusive.
                        var maxTime = this.UiMode == UiMode.Aquire ? DateTime.Now : this.SelectedChannel.MaxTime;
                        if (dtVal.CompareTo(SelectedChannel.MinTime) < 0 || dtVal.CompareTo(maxTime) > 0)
                        {
                            this.OnValidationError(
                                string.Format("Date and time are outside the valid range of \r\n{0:G} to {1:G}", SelectedChannel.MinTime, maxTime),
                                ControlId.DateTime);
                            return;
                        }        
                
                        cal.ReferenceValue = dblRefVal1;

                        bool valid = false;
                        // The Task.Run lambda captures tmp rather than cal, because cal is
                        // reassigned further down.
                        var tmp = cal;

                        bool needOptionsDlg = true;
                        if (this.UiMode == UiMode.Aquire)
                            needOptionsDlg = false;

                        // In Aquire mode validation runs on the thread pool and is awaited, so the
                        // rest of the method continues on the captured synchronization context
                        // once it completes.
                        if (this.UiMode == UiMode.Aquire) 
                            await Task.Run(() => { valid = OnValidateDateTime(tmp, needOptionsDlg); });
                        else
                            valid = OnValidateDateTime(tmp, needOptionsDlg);

                        if (!valid)
                        {
                            this.OnValidationError("Invalid calibration date time.", ControlId.DateTime);
                            return;
                        }

                        // The field is cleared only after every check has passed, so rejected
                        // input stays in place for correction.
                        this.NewCalRefValue = string.Empty;

                        SelectedChannel.CalibrationCollection.Add(cal);
                        // The optional second value is added as a clone with the same date and
                        // type. An unparsable second value is ignored silently. An out-of-range
                        // one raises ValidationError but does not remove the first calibration,
                        // which is already added.
                        if (!string.IsNullOrEmpty(strRefVal2) && double.TryParse(strRefVal2, out dblRefval2))
                        {
                            if ((dblRefval2 < this.MinReferenceValue) || (dblRefval2 > this.MaxReferenceValue))
                            {
                                this.OnValidationError(
                                    string.Format("Invalid reference value. Valid Range {0} to {1}",
                                    this.MinReferenceValue, this.MaxReferenceValue), ControlId.AddRefValue);
                            }                            
                            else
                            {
                                cal = (Calibration)cal.Clone();
                                cal.ReferenceValue = dblRefval2;

                                SelectedChannel.CalibrationCollection.Add(cal);
                            }
                        }                                                

                        // Cleared whether the second value was added, ignored or rejected.
                        this.NewCalAddtnlRefValue = string.Empty;

                        // The handler receives the last calibration added, which is the second one
                        // when both values were accepted.
                        this.OnCalibrationAdded(cal);

                        // Revalidates the whole channel without updating NA values.
                        if (this.UiMode == UiMode.Aquire)                        
                            await Task.Run(() => { OnValidate(SelectedChannel, false); });
                        else
                            OnValidate(SelectedChannel, false);
                    });
                    // AsyncRelayCommand keeps the command disabled while a previous add is still
                    // running.
                    _addCalibrationCommand = new AsyncRelayCommand(f);
                }
                return _addCalibrationCommand;
            }
        }

        ICommand _updateNewCalTime = null;
        public ICommand UpdateNewCalibrationTime
        {
            get
            {
                if (_updateNewCalTime == null)
                {
                    // Only raises UpdateCalibrationTime; the subscriber decides what time to set.
                    _updateNewCalTime = new RelayCommand
                    (
                        (o) =>
                        {

                            EventHandler updateCalibrationTime = this.UpdateCalibrationTime;
                            if (updateCalibrationTime != null)
                                updateCalibrationTime(this, EventArgs.Empty);
                        }
                    );
                }
                return _updateNewCalTime;
            }
        }

        /// <summary>
        /// OK, Apply and Cancel only raise the matching Request events for the view to act on.
        /// </summary>
        ICommand _okCommand = null;
        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand
                    (
                        (o) =>
                        {
                            this.OnRequestOK();
                        }
                    );
                }
                return _okCommand;
            }
        }

        ICommand _applyCommand = null;
        public ICommand ApplyCommand
        {
            get
            {
                if (_applyCommand == null)
                {
                    _applyCommand = new RelayCommand
                    (
                        (o) =>
                        {
                            this.OnRequestApply();
                        }
                    );
                }
                return _applyCommand;
            }
        }

        ICommand _cancelCommand = null;
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand
                    (
                        (o) =>
                        {
                            this.OnRequestCancel();
                        }
                    );
                }
                return _cancelCommand;
            }
        }

        void UpdateSettingsToSelectedChannel(Channel chan)
        {
            // The unit check uses the selected channel, not chan, because MinCalRange is in the
            // selected channel's display unit. When settings are applied to all channels, every
            // channel gets the same converted value.
            if (this.SelectedChannel.Unit == 0)
                chan.MinCalRange = this.MinCalRange;
            else
                chan.MinCalRange = this.ConvertToMgDL(this.MinCalRange);

            // The change is flagged before the interval is overwritten so that the caller can pass
            // it to OnValidate as updateNaValues; the caller clears the flag afterwards.
            if (chan.CalibInterval != this.CalibInterval)
            {
                chan.CalibIntervalChanged = true;
            }
            chan.CalibInterval = this.CalibInterval;

            chan.CalibDamping = this.CalibDamping;
            chan.UseInitialSlopeOffset = this.UseInitialSlopeOffset;
            chan.InitialOffset = this.InitialOffset;
            chan.InitialSlope = this.InitialSlope;

            // handle calibrations
            var initCal = chan.CalibrationCollection.FirstOrDefault(x => x.CalibrationType == CalibrationType.Initial);
            // Only the first Initial calibration is handled. It is removed when initial
            // slope/offset is off and updated in place when on. If it is missing while the option
            // is on, one is created at OriginStartTime with reference value 0.
            if (initCal != null)
            {
                if (!chan.UseInitialSlopeOffset)
                    chan.CalibrationCollection.Remove(initCal);
                else
                {
                    initCal.Offset = chan.InitialOffset;
                    initCal.Slope = chan.InitialSlope;
                }
            }
            else if (chan.UseInitialSlopeOffset)
            {
                Calibration c = new Calibration { 
                    CalibrationType = CalibrationType.Initial,
                    Date = chan.OriginStartTime,
                    ReferenceValue = 0.0,
                    Slope = chan.InitialSlope,
                    Offset = chan.InitialOffset
                };
                chan.CalibrationCollection.Add(c);
            }
        }

        ICommand _updateSettingsCommand = null;
        public ICommand UpdateSettingsCommand
        {
            get
            {
                if (_updateSettingsCommand == null)
                {
                    Func<object, Task> action = new Func<object, Task>(async (o) =>
                    {
                        // With no selected channel there is no unit to convert from, so nothing is
                        // updated.
                        if (this.SelectedChannel == null)
                            return;

                        if (this.ApplyAllGlucoseChannels)
                        {
                            // Channels are updated and validated one at a time. In Aquire mode
                            // each validation is awaited on the thread pool before the next
                            // channel starts.
                            foreach (var subject in this.Subjects)
                            {
                                foreach (var chan in subject.Channels)
                                {               
                                    UpdateSettingsToSelectedChannel(chan);

                                    if (this.UiMode == UiMode.Aquire)
                                        await Task.Run(() => { OnValidate(chan, chan.CalibIntervalChanged); });
                                    else
                                        OnValidate(chan, chan.CalibIntervalChanged);

                                    // The flag is reset after validation so that a later save
                                    // without an interval change does not request NA updates
                                    // again.
                                    chan.CalibIntervalChanged = false;
                                }
                            }
                        }
                        else
                        {
                            UpdateSettingsToSelectedChannel(this.SelectedChannel);

                            if (this.UiMode == UiMode.Aquire)
                                await Task.Run(() => { OnValidate(this.SelectedChannel, this.SelectedChannel.CalibIntervalChanged); });
                            else
                                OnValidate(this.SelectedChannel, this.SelectedChannel.CalibIntervalChanged);

                            this.SelectedChannel.CalibIntervalChanged = false;
                        }

                        // Raised once after all channels are done, not once per channel.
                        this.OnSettingsUpdated();
                    });
                    _updateSettingsCommand = new AsyncRelayCommand(action);
                }
                return _updateSettingsCommand;
            }
        }

        ICommand _importGluCommand = null;
        public ICommand ImportGlu
        {
            get
            {
                if (_importGluCommand == null)
                {
                    Func<object, Task> actionAsync = new Func<object, Task>(async (o) =>
                    {
                        Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog();

                        openFileDlg.Filter = "GLU and CSV files|*.glu;*.csv|All files|*.*";

                        // The import continues only when the user confirms a file; cancelling
                        // leaves everything unchanged.
                        var dlgResult = openFileDlg.ShowDialog(this.Owner);
                        if (dlgResult == true)
                        {
                            GluImport import = new GluImport();
                            import.Import(openFileDlg.FileName);

                            // The subject check applies only to .glu files and only when the
                            // current subject has a name. Answering No aborts before any
                            // calibration is added.
                            if (openFileDlg.FileName.EndsWith(".glu", StringComparison.OrdinalIgnoreCase) &&
                                !string.IsNullOrEmpty(SelectedSubject.Name) && !SelectedSubject.Name.Equals(import.AnimalID))
                            {
                                string message = string.Format("The subject name in the glu file '{0}' does not match the current subject '{1}'. \r\n\r\nAre you sure you want to import the calibrations from the glu file for '{0}' into '{1}'?",
                                                              import.AnimalID, SelectedSubject.Name);
                                if (MessageBox.Show(this.Owner, message, "Continue import", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                                    return;
                            }

                            // Imported calibrations are appended to the selected channel as they
                            // are, without being compared with existing ones.
                            foreach (var c in import.Calibrations)
                                this.SelectedChannel.CalibrationCollection.Add(c);

                            // Lines the importer could not read are listed in a modal window, and
                            // the readable calibrations stay imported.
                            var lines = import.LinesNotImported().ToList();
                            if (lines.Count > 0)
                            {
                                var window = new ImportErrorsWindow() { DataContext = lines };
                                window.ShowDialog();
                            }

                            // Revalidates with updateNaValues true because new calibrations were
                            // added.
                            if (this.UiMode == UiMode.Aquire)
                                await Task.Run(() => { OnValidate(this.SelectedChannel, true); });
                            else
                                OnValidate(this.SelectedChannel, true);
                        }
                    });

                    // The CanExecute predicate disables import in Aquire mode.
                    _importGluCommand = new AsyncRelayCommand(actionAsync, c => this._uiMode != UiMode.Aquire);
                }
                return _importGluCommand;
            }
        }

        ICommand _exportCalibrations = null;
        public ICommand ExportCalibrations
        {
            get
            {
                if (_exportCalibrations == null)
                {
                    // Export is disabled in Aquire mode by the predicate passed after the action.
                    _exportCalibrations = new RelayCommand(
                        (o) =>
                        {                            
                            Microsoft.Win32.SaveFileDialog saveFileDlg = new Microsoft.Win32.SaveFileDialog();

                            saveFileDlg.Filter = "CSV files|*.csv|All files|*.*";

                            var dlgResult = saveFileDlg.ShowDialog(this.Owner);
                            if (dlgResult == true)
                            {
                                using (var csvWriter = new CsvWriter(saveFileDlg.FileName))
                                {
                                    // write header
                                    csvWriter.WriteRecord("#DateTime", "RefValue", "CalType", "Enabled");

                                    // write data
                                    foreach (var cal in this.SelectedChannel.CalibrationCollection)
                                    {
                                        // Initial calibrations are skipped;
                                        // UpdateSettingsToSelectedChannel recreates them from the
                                        // settings.
                                        if (cal.CalibrationType != CalibrationType.Initial)
                                        {
                                            // The date uses the current culture's "G" format,
                                            // while the reference value uses the invariant
                                            // culture, so its decimal point is always '.'. The
                                            // type is written as its integer value and Enabled as
                                            // 1 or 0.
                                            csvWriter.WriteRecord(
                                                cal.Date.ToString("G"),
                                                cal.ReferenceValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                ((int)cal.CalibrationType).ToString(),
                                                cal.Enabled ? "1" : "0");
                                        }
                                    }
                                    csvWriter.Flush();
                                    csvWriter.Close();
                                }
                            }
                        },
                        c => this._uiMode != UiMode.Aquire);
                }
                return _exportCalibrations;
            }
        }


        #endregion Commands

        #region OK/Apply/Cancel

        /// <summary>
        /// OkCommand, ApplyCommand and CancelCommand raise these events; the subscriber decides
        /// what each one does.
        /// </summary>
        public event EventHandler RequestOK;
        public event EventHandler RequestApply;
        public event EventHandler RequestCancel;

        protected void OnRequestOK()
        {
            EventHandler handler = RequestOK;
            if (handler != null)
                handler(this, new EventArgs());
        }
        protected void OnRequestApply()
        {
            EventHandler handler = RequestApply;
            if (handler != null)
                handler(this, new EventArgs());
        }
        protected void OnRequestCancel()
        {
            EventHandler handler = RequestCancel;
            if (handler != null)
                handler(this, new EventArgs());
        }

        #endregion OK/Apply/Cancel
        #endregion Commands
    }
}
