/*
 * Holds one saved data selection definition: the chosen subjects and signal types as name lists, a
 * definition type, a time window and a duration, all serialized through DataContract members.
 * IsNew and DeleteCommand are excluded both from serialization and from equality. Equality treats
 * the two name lists as sets, and the hash code is built to agree with that.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Windows.Input;

namespace Garrezo.UI.DataSelectionControl
{
    [DataContract]
    public class DefinitionModel
    {
        /// <summary>
        /// A fresh definition is named after the current local date and time in the culture's
        /// general "G" format and stays flagged IsNew until it is saved.
        /// </summary>
        public static DefinitionModel CreateNew()
        {
            return new DefinitionModel
            {
                Name = DateTime.Now.ToString("G"),
                IsNew = true
            };
        }

        /// <summary>
        /// The defaults describe the whole experiment: the full DateTime range with zero duration.
        /// DataContractSerializer does not run constructors, so instances read from a file get only
        /// the values stored in it.
        /// </summary>
        public DefinitionModel()
        {
            ChosenSubjectsList = new List<string>();
            ChosenSignalTypesList = new List<string>();
            DefinitionType = SegmentDefinitionType.EntireExperiment;
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MaxValue;
            Duration = TimeSpan.Zero;
            Name = string.Empty;
        }

        /// <summary>
        /// The lists are copied into new lists, so editing the copy does not change the source;
        /// IsNew and DeleteCommand are not copied and start as false and null.
        /// </summary>
        public DefinitionModel(DefinitionModel arg)
        {
            ChosenSubjectsList = arg.ChosenSubjectsList.ToList();
            ChosenSignalTypesList = arg.ChosenSignalTypesList.ToList();
            DefinitionType = arg.DefinitionType;
            StartTime = arg.StartTime;
            EndTime = arg.EndTime;
            Duration = arg.Duration;
            Name = arg.Name;
        }

        [DataMember]
        public List<string> ChosenSubjectsList { get; set; }

        [DataMember]
        public List<string> ChosenSignalTypesList { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public SegmentDefinitionType DefinitionType { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Not persisted, so every definition loaded from a file reads as not new.
        /// </summary>
        [IgnoreDataMember]
        public bool IsNew { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Takes the member name from a lambda such as () =&gt; Name, giving "Name"; a body that is
        /// not a member access raises nothing.
        /// </summary>
        protected void OnPropertyChanged<TProperty>(Expression<Func<TProperty>> propertySelector)
        {
            if (PropertyChanged == null)
            {
                return;
            }
            var expression = propertySelector.Body as MemberExpression;
            if (expression == null)
            {
                return;
            }
            OnPropertyChanged(expression.Member.Name);
        }
        #region  Commands
        [IgnoreDataMember]
        public ICommand DeleteCommand { get; set; }
        #endregion // Commands

        #region Equality Members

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
            return Equals((DefinitionModel) obj);
        }

        /// <summary>
        /// Scalar fields must match exactly. The Except checks in both directions compare the lists
        /// as sets, so order and duplicates are ignored, e.g. ["a","a","b"] equals ["b","a"].
        /// </summary>
        protected bool Equals(DefinitionModel other)
        {
            if (!string.Equals(Name, other.Name))
            {
                return false;
            }
            if (DefinitionType != other.DefinitionType)
            {
                return false;
            }
            if (!StartTime.Equals(other.StartTime))
            {
                return false;
            }
            if (!EndTime.Equals(other.EndTime))
            {
                return false;
            }
            if (!Duration.Equals(other.Duration))
            {
                return false;
            }
            if (ChosenSubjectsList.Except(other.ChosenSubjectsList).ToList().Count > 0)
            {
                return false;
            }
            if (other.ChosenSubjectsList.Except(ChosenSubjectsList).ToList().Count > 0)
            {
                return false;
            }
            if (ChosenSignalTypesList.Except(other.ChosenSignalTypesList).ToList().Count > 0)
            {
                return false;
            }
            if (other.ChosenSignalTypesList.Except(ChosenSignalTypesList).ToList().Count > 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Distinct followed by XOR gives the same value for any order or repetition of list
        /// entries, matching the set comparison in Equals; null lists and null entries contribute
        /// 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (ChosenSubjectsList != null ? ChosenSubjectsList.Distinct().Aggregate(0, (h, s) => h ^ (s != null ? s.GetHashCode() : 0)) : 0);
                hashCode = (hashCode*397) ^ (ChosenSignalTypesList != null ? ChosenSignalTypesList.Distinct().Aggregate(0, (h, s) => h ^ (s != null ? s.GetHashCode() : 0)) : 0);
                hashCode = (hashCode*397) ^ (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (int) DefinitionType;
                hashCode = (hashCode*397) ^ StartTime.GetHashCode();
                hashCode = (hashCode*397) ^ EndTime.GetHashCode();
                hashCode = (hashCode*397) ^ Duration.GetHashCode();
                return hashCode;
            }
        }
        #endregion
    }
}
