/*
 * Tracks which subject channels have had their algorithm changed and clears the data tied to them.
 * A caller uses CheckForAlgorithmDependentData to ask whether the current experiment's marks and
 * results databases hold cycles, bad-data marks or algorithm-specific data for given channel ids.
 * Confirmed ids are then recorded with AlgorithmChangeConfirmed. ClearAlgorithmDependentData
 * deletes those three kinds of data for each recorded channel, reports progress and flags the
 * experiment for saving. All database work runs against Experiment.CurrExperiment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using A;
using Garrezo.Objects;

namespace Garrezo.Objects
{
    public class AlgorithmDependentData : IAlgorithmDependentData
    {
        private IMainUIState mainUIState;
        private bool shouldSaveExperiment;
        /// <summary>
        /// Ids confirmed for clearing, kept without duplicates. Nothing here ever empties the list,
        /// so a clear pass covers every id recorded so far.
        /// </summary>
        private readonly List<long> subjectChannelIdsWithAlgoChange;
        public AlgorithmDependentData(IMainUIState mainUIState)
        {
            this.shouldSaveExperiment = false;
            this.subjectChannelIdsWithAlgoChange = new List<long>();
            this.MainUIState = mainUIState;
        }
        public IList<long> SubjectChannelIdsWithAlgoChange
        {
            get
            {
                // Returns a copy, so callers cannot change the tracked list through it.
                return this.subjectChannelIdsWithAlgoChange.ToList<long>();
            }
        }
        private IMainUIState MainUIState
        {
            get
            {
                return this.mainUIState;
            }
            set
            {
                this.mainUIState = value;
            }
        }
        /// <summary>
        /// False until ClearAlgorithmDependentData finishes, then true; nothing here resets it.
        /// </summary>
        public bool ShouldSaveExperiment()
        {
            return this.shouldSaveExperiment;
        }
        /// <summary>
        /// Adds only ids not already present and keeps the order in which they were first seen.
        /// </summary>
        public void AlgorithmChangeConfirmed(IEnumerable<long> subjectChannelIds)
        {
            foreach (long subjectChannelId in subjectChannelIds)
            {
                if (!this.subjectChannelIdsWithAlgoChange.Contains(subjectChannelId))
                {
                    this.subjectChannelIdsWithAlgoChange.Add(subjectChannelId);
                }
            }
        }
        public AlgorithmDependentDataResult CheckForAlgorithmDependentData(IEnumerable<long> subjectChannelIds)
        {
            AlgorithmDependentDataResult algorithmDependentDataResult = new AlgorithmDependentDataResult();
            // Materialized once, so both database queries see the same ids even when the input is
            // a lazy sequence.
            List<long> list = subjectChannelIds.ToList<long>();
            // Each database is opened only if its files exist; a missing database counts as
            // holding no data of that kind.
            if (MarksDatabase.DatabaseFilesExist(Experiment.CurrExperiment))
            {
                MarksDatabase marksDatabase = new MarksDatabase(Experiment.CurrExperiment, null);
                algorithmDependentDataResult.MarksExist = marksDatabase.CyclesExist(list);
                algorithmDependentDataResult.BadDataMarksExist = marksDatabase.BadDataMarksExist(list);
                marksDatabase.Dispose();
            }
            else
            {
                algorithmDependentDataResult.MarksExist = false;
                algorithmDependentDataResult.BadDataMarksExist = false;
            }
            if (ResultsDatabase.DatabaseFilesExist(Experiment.CurrExperiment))
            {
                ResultsDatabase resultsDatabase = new ResultsDatabase(Experiment.CurrExperiment, "", null);
                algorithmDependentDataResult.DerivedDataExists = resultsDatabase.AlgorithmSpecificDataExists(list);
                resultsDatabase.Dispose();
            }
            else
            {
                algorithmDependentDataResult.DerivedDataExists = false;
            }
            return algorithmDependentDataResult;
        }
        /// <summary>
        /// Unlike the check, this opens both databases without testing that their files exist. Each
        /// tracked channel is mapped to its subject through SubjectChannelToSubjectMap and then to
        /// its channel object. A missing subject or channel throws and stops the pass, and channels
        /// already handled stay cleared.
        /// </summary>
        public void ClearAlgorithmDependentData(ref CancellationToken cancellationToken, IProgress<ProgressStatus> progress, object data)
        {
            int percentage = 0;
            using (MarksDatabase marksDatabase = new MarksDatabase(Experiment.CurrExperiment, null))
            {
                using (ResultsDatabase resultsDatabase = new ResultsDatabase(Experiment.CurrExperiment, "", null))
                {
                    // Iterates the tracked list itself, so the list must not be changed while a
                    // pass runs.
                    using (List<long>.Enumerator enumerator = this.subjectChannelIdsWithAlgoChange.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            long subjectChannelId = enumerator.Current;
                            Subject subject = Experiment.CurrExperiment.Subjects.FirstOrDefault((Subject s) => s.SubjectId == Experiment.CurrExperiment.SubjectChannelToSubjectMap[subjectChannelId]);
                            if (subject == null)
                            {
                                throw new Exception(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(95));
                            }
                            SubjectChannel subjectChannel = subject.Channels.FirstOrDefault((SubjectChannel c) => c.SubjectChannelId == subjectChannelId);
                            if (subjectChannel == null)
                            {
                                throw new Exception(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(158));
                            }
                            progress.Report(new ProgressStatus
                            {
                                Percentage = percentage,
                                StatusText = string.Format(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(237), subjectChannel.Label, subject.Name)
                            });
                            marksDatabase.DeleteCycles(new List<long>
							{
								subjectChannelId
							});
                            // Each channel has three steps, each worth 100 / (count * 3) in
                            // integer division, and progress is reported before each step. With 4
                            // channels each step adds 8 and the loop ends at 96; the final report
                            // sets 100 to cover the rounding loss. With more than 33 channels the
                            // step is 0.
                            percentage += 100 / (this.subjectChannelIdsWithAlgoChange.Count * 3);
                            progress.Report(new ProgressStatus
                            {
                                Percentage = percentage,
                                StatusText = string.Format(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(346), subjectChannel.Label, subject.Name)
                            });
                            marksDatabase.DeleteBadDataMarks(new List<long>
							{
								subjectChannelId
							});
                            percentage += 100 / (this.subjectChannelIdsWithAlgoChange.Count * 3);
                            progress.Report(new ProgressStatus
                            {
                                Percentage = percentage,
                                StatusText = string.Format(c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(461), subjectChannel.Label, subject.Name)
                            });
                            resultsDatabase.ClearAlgorithmDependentData(new List<long>
							{
								subjectChannelId
							});
                            percentage += 100 / (this.subjectChannelIdsWithAlgoChange.Count * 3);
                        }
                    }
                }
            }
            // Set only after every channel has been cleared; the final report carries Result 1 at
            // 100 percent.
            this.shouldSaveExperiment = true;
            progress.Report(new ProgressStatus
            {
                Percentage = 100,
                StatusText = c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(562),
                Result = 1
            });
        }
    }
}
