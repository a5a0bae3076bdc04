/*
 * Represents one selectable entry in the data selection lists, built either from a subject or from
 * a channel segment, with change notification for its selected and enabled state. Equality and
 * hashing use only the name, sampling method and signal type id, so items built from different
 * segments with the same signal type count as the same entry.
 */
using System;
using Garrezo.Objects;

namespace Garrezo.UI.DataSelectionControl
{
    internal class DataSelectionItemViewModel : NotifyPropertyChangedViewModel
    {
        private bool _isSelected;
        private bool _isEnabled;
        public string Name { get; private set; }
        public Subject Subject { get; private set; }
        public SamplingTypeID SamplingMethod { get; private set; }
        public Guid SignalTypeId { get; set; }
        public string HoverText { get; set; }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // The setter raises PropertyChanged only on a real change, so a parent tree
                // listening to this item does not recompute on redundant sets.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged(() => IsSelected);
            }
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled == value)
                {
                    return;
                }

                _isEnabled = value;
                OnPropertyChanged(() => IsEnabled);
            }
        }

        /// <summary>
        /// Subject-based items leave SignalTypeId at Guid.Empty, so in practice they compare by
        /// name and sampling method.
        /// </summary>
        public DataSelectionItemViewModel(Garrezo.Objects.Subject subject)
        {
            Subject = subject;
            Name = subject.Name;
            SamplingMethod = subject.SamplingId;
            IsSelected = false;
            IsEnabled = true;
            HoverText = "";
        }

        /// <summary>
        /// Segment-based items leave Subject null and SamplingMethod at its default, and take their
        /// name from converting the signal type id to SignalType.
        /// </summary>
        public DataSelectionItemViewModel(ChannelSegment channelSegment)
        {
            try
            {
                SignalTypeId = channelSegment.SignalTypeId;
                var signalType = (SignalType) SignalTypeId;
                Name = signalType.ToString();
                HoverText = "";
            }
            catch (InvalidCastException)
            {
                // When that conversion throws InvalidCastException, the segment label becomes the
                // name and HoverText is not assigned.
                Name = channelSegment.Label;
            }
            IsSelected = false;
            IsEnabled = true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((DataSelectionItemViewModel) obj);
        }

        protected bool Equals(DataSelectionItemViewModel other)
        {
            return string.Equals(Name, other.Name) && SamplingMethod == other.SamplingMethod && SignalTypeId.Equals(other.SignalTypeId);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal items hash alike;
        /// unchecked lets the multiplication by 397 wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (int) SamplingMethod;
                hashCode = (hashCode*397) ^ SignalTypeId.GetHashCode();
                return hashCode;
            }
        }
    }
}
