using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garrezo.ParameterViewer.ViewModels
{
    /// <summary>
    /// One parameter type of the experiment (a channel's algorithm output such as "ECG.HR"), shared
    /// by every subject that has it. Types loaded from one experiment carry the experiment's guid;
    /// computed types (moving average, clip) carry a new one.
    /// </summary>
    public class ParameterTypeInfo : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ParameterTypeInfo(P6DatabaseExtractor.ParameterInfo parameterInfo, Guid typeId)
        {
            TypeId = typeId;
            AlgorithmId = parameterInfo.AlgorithmId;
            AlgorithmLabel = parameterInfo.AlgorithmLabel;
            ParameterId = parameterInfo.ParameterId;
            ParameterName = parameterInfo.ParameterName;
            Units = parameterInfo.ParameterUnit;
            ChannelLabel = parameterInfo.ChannelLabel;
        }

        public Guid TypeId { get; private set; }
        public int AlgorithmId { get; private set; }
        public string AlgorithmLabel { get; private set; }
        public int ParameterId { get; private set; }
        public string ParameterName { get; private set; }
        public string Units { get; private set; }
        public string ChannelLabel { get; private set; }

        public string Name => ParameterName;

        /// <summary>
        /// "Channel.Parameter", or the parameter name alone when the type has no channel label.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(ChannelLabel) ? ParameterName : $"{ChannelLabel}.{ParameterName}";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value == _isSelected)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ParameterTypeInfo;
            return other != null &&
                   TypeId == other.TypeId &&
                   AlgorithmId == other.AlgorithmId &&
                   AlgorithmLabel == other.AlgorithmLabel &&
                   ChannelLabel == other.ChannelLabel &&
                   ParameterName == other.ParameterName;
        }

        public override int GetHashCode()
        {
            return TypeId.GetHashCode() ^ AlgorithmId ^ (ParameterName ?? string.Empty).GetHashCode() ^ (ChannelLabel ?? string.Empty).GetHashCode();
        }

        public override string ToString() => DisplayName;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
