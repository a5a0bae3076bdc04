/*
 * Group node in an export subject tree whose IsSelected reflects its SubjectSamplingViewModel
 * children. Assigning Children subscribes to each child's PropertyChanged, and any child change
 * recomputes the group flag as true only when every child is selected. Setting IsSelected while
 * ShouldSelectAll is true pushes the value down to every child.
 */
using Garrezo.UI.SamplingControl;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace Garrezo.UI.Export
{
    public class SubjectTreeViewModel : NotifyPropertyChangedViewModel
    {
        private bool _isSelected;
        private ListCollectionView _children;
        public string Name { get; set; }
        public bool IsVisible
        {
            // Requires Children to have been assigned; the node shows only when it has at least
            // one child.
            get { return this.Children.Count > 0; }
        }
        public System.Windows.Data.ListCollectionView Children
        {
            get
            {
                return _children;
            }
            set
            {
                // Removing and then adding the handler on the same items means assigning the same
                // view again does not add a second subscription.
                foreach (object child in value)
                {
                    if (child is System.ComponentModel.INotifyPropertyChanged)
                    {
                       (child as System.ComponentModel.INotifyPropertyChanged).PropertyChanged -= this.ChildPropertyChanged;
                    }
                }
                _children = value;
                foreach (object child in value)
                {
                    if (child is System.ComponentModel.INotifyPropertyChanged)
                    {                        
                        (child as System.ComponentModel.INotifyPropertyChanged).PropertyChanged += this.ChildPropertyChanged;
                    }
                }
                this.RefreshBasedOnChildChange();
            }
        }
        private void RefreshBasedOnChildChange()
        {
            // Every item must be a SubjectSamplingViewModel or the cast throws. For example, two
            // of three children selected gives false; with no children the previous value is kept,
            // but both notifications still fire.
            List<SubjectSamplingViewModel> subjectSamplingViewModels = this.Children.Cast<SubjectSamplingViewModel>().ToList();
            if (subjectSamplingViewModels.Any())
            {
                bool newSelected = true;
                foreach (SubjectSamplingViewModel subjectSampling in subjectSamplingViewModels)
                {
                    if(subjectSampling.IsSelected == false)
                    {
                        newSelected = false;
                    }                   
                }
                _isSelected = newSelected;
            }
            this.OnPropertyChanged(() => this.IsVisible);
            this.OnPropertyChanged(() => this.IsSelected);
        }
        /// <summary>
        /// Reacts to any property change of a child, not only IsSelected.
        /// </summary>
        private void ChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.RefreshBasedOnChildChange();
        }
        public bool ShouldSelectAll { get; set; }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (this.ShouldSelectAll == true)
                {
                    foreach (SubjectSamplingViewModel subjectSamplingViewModel in this.Children.Cast<SubjectSamplingViewModel>())
                    {
                        subjectSamplingViewModel.IsSelected = value;
                    }
                }
                // Assigned after the loop so the requested value stands even if child
                // notifications recomputed it meanwhile; without ShouldSelectAll only the group
                // flag changes, until the next child change recomputes it.
                _isSelected = value;
                this.OnPropertyChanged(() => this.IsSelected);
            }
        }
    } 
}
