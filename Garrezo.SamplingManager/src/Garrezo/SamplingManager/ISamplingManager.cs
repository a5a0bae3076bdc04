/*
 * Declares the contract a sampling manager offers: lifecycle calls, starting and stopping subjects
 * and whole schedules, pulling data packets and events, opening configuration and diagnostics for
 * a given Zalsavio id, and listing available Fahis, configured data sources and signal types.
 * State, engine and alarm changes reach callers through three events, and an
 * ISamplingControlStateRetriever can be attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVRALIX.Common.Zalsavio;
using Garrezo.Objects;
using EVRALIX.ZalsavioEngine;

namespace Garrezo.SamplingManager
{
    /// <summary>
    /// Extends IDisposable, so an implementation can be placed in a using block or disposed by its
    /// owner.
    /// </summary>
    public interface ISamplingManager : IDisposable
    {
        bool Init(int maxSystemSubjectLimit, Experiment experiment, IntPtr handle, IDravadexAcquire dravadexAcquire);

        void Term();

        void SetDefaultConfiguration();

        void GetZalsavioConfigurationReport(Guid zalsavioId, Stream report);

        void StopAll();

        bool ExperimentPathValid();

        bool StartSubjects(IList<long> subjects);

        bool StopSubjects(IList<long> subjects);

        bool StartSchedule(SamplingTypeID scheduleType);

        void StopSchedule(SamplingTypeID scheduleType);

        ExperimentPacket GetData();

        void FlushZalsavioEngineQueue();

        ZalsavioEngineEventArgs GetZalsavioEvent();

        SamplingManagerEventArgs GetEvent();

        bool OpenConfig(Guid zalsavioId);

        bool OpenDiagnosticsUI(Guid zalsavioId);

        IEnumerable<IZalsavioDescriptor> EnumerateAvailableFahis();

        IEnumerable<ZalsavioDataSource> EnumerateConfiguredDataSources(Guid zalsavioId);

        IList<IZalsavioSignalType> AvailableSignalTypes();

        long AggRate { get; }

        bool GlobalVideoSave { get; set; }

        /// <summary>
        /// Takes a count of extra subjects rather than their ids, so the answer depends only on how
        /// many more would start sampling.
        /// </summary>
        bool WillSubjectLimitBeExeeded(int additionalSubjectsToStartSampling);

        event EventHandler<SamplingStateEventArgs> SamplingStateEventHandler;

        event EventHandler<SamplingManagerEventArgs> ZalsavioEngineEventHandler;

        event EventHandler<BindableAlarmInfoEventArgs> AlarmInfoChanged;

        /// <summary>
        /// The sampling control's answer whether a schedule has subjects, which guards a reset of
        /// the configuration.
        /// </summary>
        ISamplingControlStateRetriever SamplingControlStateRetriever { get; set; }
    }
}
