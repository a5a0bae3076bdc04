/*
 * Builds a subject picker for the current experiment. Each subject is wrapped in a
 * SubjectViewModel, and the wrappers are grouped under up to three sampling groups: Continuous,
 * Schedule 1 and Schedule 2. Each group is a name-sorted, live-filtered view over one shared list.
 * A group watches its children and reports itself selected only when every child is selected.
 * Setting a group's selection pushes the value down to its children, guarded by a flag so the
 * children's events do not feed back. The top view model re-raises any group change as
 * SelectedSubjectsChanged and exposes the selected Subject objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Garrezo.Objects;

namespace Garrezo.UI.SubjectTreeControl
{
    public partial class SubjectTreeControl : UserControl
    {
        public SubjectTreeControl()
        {
            InitializeComponent();
        }
    }

    internal class SubjectTreeControlViewModel : NotifyPropertyChangedViewModel, IRequestClose, IFireRequestClose
    {
        public SubjectTreeControlViewModel()
        {
            // Order matters: BindToSelectionChanged loops over SamplingGroups, which is null until
            // InitializeSamplingGroups has assigned it.
            var subjects = Experiment.CurrExperiment.Subjects.Select(CreateItemViewModel).ToList();
            InitializeSamplingGroups(subjects);
            BindToSelectionChanged();
        }

        private void InitializeSamplingGroups(List<SubjectViewModel> subjects)
        {
            SamplingGroups = new List<SubjectTreeViewModel>();

            // All three views wrap the same list, so a SubjectViewModel toggled in one view is the
            // same object seen by any other view; each view keeps only subjects whose
            // SamplingMethod matches its filter.
            var continuousSamplingSubjects = new ListCollectionView(subjects);
            continuousSamplingSubjects.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            continuousSamplingSubjects.Filter = s => (s as SubjectViewModel).SamplingMethod == SamplingTypeID.Continuous;
            // With live filtering, a PropertyChanged for SamplingMethod from an item makes the
            // view re-test that item against the filter.
            continuousSamplingSubjects.IsLiveFiltering = true;
            continuousSamplingSubjects.LiveFilteringProperties.Add("SamplingMethod");
            // A group is created only if its view has items now and is never added later; for
            // example, with no Schedule2 subjects, SamplingGroups ends with two groups.
            if (continuousSamplingSubjects.Count > 0)
            {
                var continuousGroup = new SubjectTreeViewModel
                {
                    Name = "Continuous",
                    Children = continuousSamplingSubjects,
                    ShouldSelectAll = true
                };
                SamplingGroups.Add(continuousGroup);
            }

            var schedule1SamplingSubjects = new ListCollectionView(subjects);
            schedule1SamplingSubjects.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            schedule1SamplingSubjects.Filter = s => (s as SubjectViewModel).SamplingMethod == SamplingTypeID.Schedule1;
            schedule1SamplingSubjects.IsLiveFiltering = true;
            schedule1SamplingSubjects.LiveFilteringProperties.Add("SamplingMethod");
            if (schedule1SamplingSubjects.Count > 0)
            {
                var schedule1Group = new SubjectTreeViewModel
                {
                    Name = "Schedule 1",
                    Children = schedule1SamplingSubjects,
                    ShouldSelectAll = true
                };
                SamplingGroups.Add(schedule1Group);
            }

            var schedule2SamplingSubjects = new ListCollectionView(subjects);
            schedule2SamplingSubjects.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            schedule2SamplingSubjects.Filter = s => (s as SubjectViewModel).SamplingMethod == SamplingTypeID.Schedule2;
            schedule2SamplingSubjects.IsLiveFiltering = true;
            schedule2SamplingSubjects.LiveFilteringProperties.Add("SamplingMethod");
            if (schedule2SamplingSubjects.Count > 0)
            {
                var schedule2Group = new SubjectTreeViewModel
                {
                    Name = "Schedule 2",
                    Children = schedule2SamplingSubjects,
                    ShouldSelectAll = true
                };
                SamplingGroups.Add(schedule2Group);
            }
        }

        private void BindToSelectionChanged()
        {
            foreach (var group in SamplingGroups)
            {
                // Any group notification fires SelectedSubjectsChanged, including the IsVisible
                // and IsSelected ones that RefreshBasedOnChildChange raises whenever a child
                // changes.
                group.PropertyChanged += (o, e) => UpdateOnSelectionChanged();
            }
        }

        private void UpdateOnSelectionChanged()
        {
            // Reading the event into a local first means a handler removed between the check and
            // the call cannot cause a null invocation.
            var handler = SelectedSubjectsChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedSubjectsChanged;

        public List<SubjectTreeViewModel> SamplingGroups { get; private set; }

        private SubjectViewModel CreateItemViewModel(Subject s)
        {
            var result = new SubjectViewModel(s);

            // Only SamplingMethod and PriorityIndex notifications mark the experiment as changed;
            // selection and enabled changes do not.
            result.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "SamplingMethod" || args.PropertyName == "PriorityIndex")
                {
                    Experiment.CurrExperiment.HasChanges = true;
                }
            };

            return result;
        }
        public event EventHandler<RequestCloseEventArgs> RequestClose;

        /// <summary>
        /// A new RequestCloseCommand is built on every read of this property.
        /// </summary>
        public ICommand CloseCommand { get { return new RequestCloseCommand(this); } }

        public void DoRequestClose()
        {
            // Groups are cleared only when something listens to RequestClose; after that,
            // SelectedSubjects is empty and IsValid is false.
            if (RequestClose != null)
            {
                SamplingGroups.Clear();
                RequestClose(this, new RequestCloseEventArgs());
            }
        }

        public bool IsValid
        {
            // True when at least one child in any group is selected; enumeration stops at the
            // first match.
            get { return SelectedSubjects.Any(); }
        }

        public IEnumerable<Subject> SelectedSubjects
        {
            get
            {
                // Evaluated lazily, so every enumeration re-reads the current selection; Cast
                // throws if a group holds anything but SubjectViewModel.
                return SamplingGroups.SelectMany(o => o.Children.Cast<SubjectViewModel>())
                    .Where(o => o.IsSelected)
                    .Select(o => o.Subject);
            }
        }
    }

    public class SubjectTreeViewModel : NotifyPropertyChangedViewModel
    {
        public string Name { get; set; }

        public bool IsVisible
        {
            // Counts only the items that pass the view's filter, so a group whose subjects all
            // move away becomes invisible.
            get { return Children.Count > 0; }
        }

        private bool _updateAllInProgress;
        private bool _isSelected;
        private ListCollectionView _children;

        public ListCollectionView Children
        {
            get { return _children; }
            set
            {
                // Unbind previous
                if (_children != null)
                {
                    // Enumerating a view yields only items passing its filter at that moment;
                    // handlers are attached and removed for that visible set only.
                    foreach (var child in (IEnumerable)_children)
                    {
                        if (child is INotifyPropertyChanged)
                        {
                            (child as INotifyPropertyChanged).PropertyChanged -= ChildPropertyChanged;
                        }
                    }
                }

                _children = value;

                // Bind to new event
                foreach (var child in (IEnumerable)value)
                {
                    if (child is INotifyPropertyChanged)
                    {
                        (child as INotifyPropertyChanged).PropertyChanged += ChildPropertyChanged;
                    }
                }

                // The new value must not be null, since the binding loop enumerates it; the group
                // state is then recomputed from the new children.
                RefreshBasedOnChildChange();
            }
        }

        private void RefreshBasedOnChildChange()
        {
            // Skipped while the IsSelected setter is pushing a value to the children, so each
            // child's notification does not recompute the group mid-update.
            if (_updateAllInProgress)
            {
                return;
            }

            var childSubjects = Children.Cast<SubjectViewModel>();
            // Cast over a view is not an IList, so the sequence is materialised once and not
            // enumerated twice by Any and the loop.
            var subjects = childSubjects as IList<SubjectViewModel> ?? childSubjects.ToList();
            // An empty group keeps its previous _isSelected; with three children of which two are
            // selected, the result is false, and with all three selected it is true.
            if (subjects.Any())
            {
                var isSelected = true;
                foreach (var subject in subjects)
                {
                    if (!subject.IsSelected)
                    {
                        isSelected = false;
                    }
                }
                _isSelected = isSelected;
            }

            // Both notifications are raised even when nothing changed, which also triggers
            // SelectedSubjectsChanged upstream.
            OnPropertyChanged(() => IsVisible);
            OnPropertyChanged(() => IsSelected);
        }

        private void ChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshBasedOnChildChange();
        }

        public bool ShouldSelectAll { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {

                // Every group built by SubjectTreeControlViewModel has ShouldSelectAll set, so
                // toggling a group toggles all its visible children.
                if (ShouldSelectAll && !_updateAllInProgress)
                {
                    try
                    {
                        _updateAllInProgress = true;
                        foreach (var subject in Children.Cast<SubjectViewModel>())
                        {
                            subject.IsSelected = value;
                        }

                        if (!value)
                        {
                            foreach (var subject in Children.Cast<SubjectViewModel>())
                            {
                                subject.IsSelected = false;
                            }
                        }
                    }
                    finally
                    {
                        _updateAllInProgress = false;
                    }
                }

                // Stored after the loop so the value set here wins over any recomputation; without
                // ShouldSelectAll the group flag changes alone until the next child change.
                _isSelected = value;
                OnPropertyChanged(() => IsSelected);
            }
        }
    }

    internal class SubjectViewModel : NotifyPropertyChangedViewModel
    {
        private bool _isSelected;
        private bool _isEnabled;

        /// <summary>
        /// Name and SamplingMethod are read from the Subject once; they are get-only and do not
        /// follow later changes to the Subject.
        /// </summary>
        public SubjectViewModel(Subject subject)
        {
            Subject = subject;
            Name = subject.Name;
            SamplingMethod = subject.SamplingId;
            IsSelected = false;
            IsEnabled = true;
            HoverText = "";
        }

        public string Name { get; }

        public Subject Subject { get; private set; }

        public SamplingTypeID SamplingMethod { get; }

        public Guid SignalTypeId { get; set; }

        public string HoverText { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Raising only on a real change means setting the same value notifies nothing, so
                // the parent group does not recompute.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(() => IsSelected);
                }
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(() => IsEnabled);
                }
            }
        }

        /// <summary>
        /// Equality uses Name and SamplingMethod, not the wrapped Subject, so two wrappers of
        /// different subjects with the same name and method count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((SubjectViewModel)obj);
        }

        protected bool Equals(SubjectViewModel other)
        {
            return string.Equals(Name, other.Name) && SamplingMethod == other.SamplingMethod;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same two fields as Equals; unchecked lets the multiply by 397 wrap on
                // overflow instead of throwing.
                return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ (int)SamplingMethod;
            }
        }
    }
}
