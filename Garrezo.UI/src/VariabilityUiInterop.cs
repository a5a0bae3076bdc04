/*
 * Gives callers static entry points into two WPF windows: a frequency bin set manager and a
 * variability window whose view model holds subjects, channels, algorithms and definitions. Each
 * window lives in a static field that a Create method fills with a new instance on every call.
 * Every other member dereferences those fields, so the matching Create call must run first.
 * Callers then fill the view model piece by piece, subjects and channels before source parameters,
 * timing marks and definitions, and show the window as a modal dialog. Results are read back
 * through lookup methods keyed by ids, indexes or names.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Garrezo.UI
{
    using Variability;

    public class VariabilityUiInterop
    {
        /// <summary>
        /// Shared by every static method in the class; it stays null until Create_freqBinSetMgr
        /// runs.
        /// </summary>
        static FeqBinSetManagerWindow _freqBinSetMgr = null;
        static VariabilityWindow _pgUiWindow = null;

        /// <summary>
        /// FromWin32 reads a Win32 COLORREF laid out as 0x00BBGGRR and returns an opaque color, so
        /// 0x0000FF becomes R=255, G=0, B=0 with A=255.
        /// </summary>
        public static Color ConvertFromWin32Color(int color)
        {
            var clr = System.Drawing.ColorTranslator.FromWin32(color);
            return Color.FromArgb(clr.A, clr.R, clr.G, clr.B);
        }

        /// <summary>
        /// ToWin32 keeps only red, green and blue, so alpha is lost; opaque red converts back to
        /// 0x0000FF, which is 255.
        /// </summary>
        public static int ConvertbackToWin32Color(Color clr)
        {
            return System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(clr.A, clr.R, clr.G, clr.B));
        }
        #region FreqBinSet Manager Interops
        /// <summary>
        /// Both branches store a new window and return true, so each call replaces any earlier
        /// instance.
        /// </summary>
        public static bool? Create_freqBinSetMgr()
        {
            if (_freqBinSetMgr == null)
            {
                _freqBinSetMgr = new FeqBinSetManagerWindow();
                return true;
            }
            else
            {
                _freqBinSetMgr = null; // Destroy existing instance first before creating a new one.
                _freqBinSetMgr = new FeqBinSetManagerWindow();
                return true;
            }
        }
        public static FeqBinSetManagerWindow FreqBinSetManagerWindow { get { return _freqBinSetMgr; } }
        public static bool? DisplayFeqBinSetManager()
        {
            // Blocks until the dialog closes and returns its DialogResult.
            return _freqBinSetMgr.ShowDialog();
        }
        #endregion
        /// <summary>
        /// As with the bin set manager, every call leaves a new window in the static field and
        /// returns true.
        /// </summary>
        public static bool? CreateVariabilityWindow()
        {
            if (_pgUiWindow == null)
            {
                _pgUiWindow = new VariabilityWindow();
                return true;
            }
            else
            {
                _pgUiWindow = null; // Destroy existing instance first before creating a new one.
                _pgUiWindow = new VariabilityWindow();
                
                return true;
            }
        }
        public static VariabilityWindow PGUIWindow { get { return _pgUiWindow; } }

        public static bool? DisplayVariabilityWindow()
        {
            // Definitions are backed up before the modal window opens, while the window is still
            // in its pre-dialog state.
            _pgUiWindow.Vm.BackupPgDefinitions();
            return _pgUiWindow.ShowDialog();
        }
 
        public static void AddExcludedAnalysisName(string AnalysisName)
        {
            _pgUiWindow.Vm.AddExcludedPGNames(AnalysisName);
        }
        public static  void SetDefaultSpecies(string defaultSpecies)
        {
            _pgUiWindow.Vm.DefaultSpecies = defaultSpecies;
        }
        #region Subject/Channel/Algorithm Interops

        // channels cannot be added before the subject
        public static bool? AddSubjectChannel(Int32 SubjectID, string subjectName, Int32 iChanID, string channelName,
            Int32 algoId, bool isParserSegmentsDefined)
        {
            // The channel is appended to whatever subject SafeAddSubject returns, and its
            // algorithm id is then registered in the algorithm collection; nothing here stops the
            // same channel being added twice.
            var pgSubject = _pgUiWindow.Vm.Subjects.SafeAddSubject(subjectName, SubjectID, isParserSegmentsDefined);
            PgChannel pgChannel = new PgChannel(iChanID, channelName, algoId);
            pgSubject.Channels.Add(pgChannel);
            _pgUiWindow.Vm.AlgorithmsCollection.SafeAddAlgorithm(algoId);
            return true;
        }

        public static bool? AddSourceParam(Int32 algoId, Int32 paramID, Int32 ParamIndex, string paramName)
        {
            var paramSource = new ParamSource(paramID, ParamIndex, paramName);

            PgAlgorithm algorithm =
                _pgUiWindow.Vm.AlgorithmsCollection.FirstOrDefault(alg => alg.AlgoId == algoId);
            // A parameter is added only if its algorithm is already known and no parameter with
            // the same ParamIndex exists yet. Otherwise the call does nothing, and it still
            // returns true.
            if (algorithm != null &&
                algorithm.SourceParams.FirstOrDefault(prm => prm.ParamIndex == ParamIndex) == null)
            {
                algorithm.SourceParams.Add(paramSource);
            }
            return true;
        }

        public static bool? AddTimingMark(Int32 algoId, Int32 markId, Int32 markType, string markName)
        {
            var timingMark = new TimingMark(markId, markType, markName);
            PgAlgorithm algorithm =
                _pgUiWindow.Vm.AlgorithmsCollection.FirstOrDefault(alg => alg.AlgoId == algoId);
            // Duplicates are detected by mark type, not mark id, so an algorithm keeps at most one
            // timing mark of each type.
            if (algorithm != null && algorithm.TimingMarks.FirstOrDefault(tmk => tmk.MarkType == markType) == null)
            {
                algorithm.TimingMarks.Add(timingMark);
            }
            return true;
        }
        #endregion


        public static void AddDefinition(PgDefinition pgDefinition)
        {
            _pgUiWindow.Vm.AddDefinition(pgDefinition);
            
            string errorMsg;
            // Parser segments are validated right after the definition is added; the error message
            // that comes back is not used here.
            _pgUiWindow.Vm.ValidateParserSegments(pgDefinition, out errorMsg);
        }
        #region retrieve objects
        public static PgSubject GetSubject(Int32 subId)
        {
            return _pgUiWindow.Vm.Subjects.FindSubject(subId);
        }
        public static PgChannel GetChannel(Int32 channelId)
        {
            return _pgUiWindow.Vm.Subjects.FindChannel(channelId);
        }
        public static ParamSource GetSourceParam(Int32 algoId, Int32 paramIndex)
        {
            PgAlgorithm algorithm =
                _pgUiWindow.Vm.AlgorithmsCollection.FirstOrDefault(alg => alg.AlgoId == algoId);
            if (algorithm == null)
            {
                return null;
            }

            // Returns null either when the algorithm id is unknown or when no parameter has that
            // index.
            var paramsource = algorithm.SourceParams.FirstOrDefault(
                param => param.ParamIndex == paramIndex);
            return paramsource;
        }

        public static TimingMark GetTimingMark(Int32 algoId, Int32 markType)
        {
            PgAlgorithm algorithm =
                _pgUiWindow.Vm.AlgorithmsCollection.FirstOrDefault(alg => alg.AlgoId == algoId);
            if (algorithm == null)
            {
                return null;
            }

            return algorithm.TimingMarks.FirstOrDefault(tmk => tmk.MarkType == markType);
        }
        public static Int32 GetFftPg(PgDefinition pgDef)
        {
            // Maps a stored index to a size that doubles at each step, 128 shifted left by the
            // index: 0 gives 128 and 3 gives 1024. Any index outside 0 to 6 gives Int32.MaxValue.
            switch (pgDef.FftPg)
            {
                case 0: return 128;
                case 1: return 256;
                case 2: return 512;
                case 3: return 1024;
                case 4: return 2048;
                case 5: return 4096;
                case 6: return 8192;
                default: return Int32.MaxValue;
            }
        }
        public static void SetFftPg(PgDefinition pgDef, Int32 value)
        {
            // This is the inverse of GetFftPg, so 2048 stores 4. Any value not in the table stores
            // 7, and GetFftPg then reads that back as Int32.MaxValue.
            switch (value)
            {
                case 128: { pgDef.FftPg = 0; break; }
                case 256: { pgDef.FftPg = 1; break; }
                case 512: { pgDef.FftPg = 2; break; }
                case 1024: { pgDef.FftPg = 3; break; }
                case 2048: { pgDef.FftPg = 4; break; }
                case 4096: { pgDef.FftPg = 5; break; }
                case 8192: { pgDef.FftPg = 6; break; }
                default: { pgDef.FftPg = 7; break; }
            }
        }
        #endregion
        #region Coomands

        public static void AddBin(PgDefinition pgDef, string name, double lowerLimit, double highLimit,
            System.Windows.Media.Color binColor, Int32 freqCompnentIndx)
        {
            // The color is rebuilt channel by channel into a new Color before the bin is appended
            // to the definition's bin set.
            var bin = new FreqBinDefinition(name, lowerLimit, highLimit, 
                System.Windows.Media.Color.FromArgb(binColor.A, binColor.R, binColor.G, binColor.B), freqCompnentIndx);
            pgDef.PgBinSet.Add(bin);
        }
        #endregion
        // Creation of PG Definition interops
        #region PG Defintion Creation Interops
        public static Int32 GetTotalPgCount()
        {
            return _pgUiWindow.Vm.PgDefinitions.Count;
        }
        public static void SetSelectedAlgorithm(PgDefinition pgDef, Int32 algoId)
        {
            // Becomes null if no algorithm has this id. The view model is then asked to work out
            // the subjects available for that algorithm.
            pgDef.SelectedAlgorithm = _pgUiWindow.Vm.AlgorithmsCollection.FirstOrDefault(algo => algo.AlgoId == algoId);
            _pgUiWindow.Vm.AvailSubjectsforAlgorithm(pgDef, algoId, false);
        }
        public static void SetAssignedSubjectChannel(PgDefinition pgdef, string templateName, 
            Int32 subjectID, Int32 channelId, string linkedDefId, bool isEnabled)
        {
            if (pgdef == null)
            {
                // With no definition object given, the definition is looked up by name; if that
                // fails too, the method does nothing.
                pgdef = _pgUiWindow.Vm.PgDefinitions.FirstOrDefault(def => def.Name == templateName);
            }
            if (pgdef != null)
            {
                var subj = _pgUiWindow.Vm.Subjects.FirstOrDefault(s => (s.Id == subjectID));
                if (subj == null)
                {
                    return;
                }
                // The assigned entry is matched by subject name, not id. If the definition has no
                // entry for the subject, nothing changes and no validation runs.
                var pgsubjchan = pgdef.AssignedChannels.FirstOrDefault(subchan => subchan.SubjectName == subj.Name);
                if (pgsubjchan != null)
                {
                    pgsubjchan.Enabled = isEnabled;
                    pgsubjchan.LinkedDefinitionId = linkedDefId;
                    pgsubjchan.SelectedChannel = subj.Channels.FirstOrDefault(c => c.Id == channelId);
                    string errMsg;
                    _pgUiWindow.Vm.ValidateParserSegments(pgdef, out errMsg);
                }
            }
        }
        /// <summary>
        /// Direct index access, so valid indexes run from 0 to GetTotalPgCount() minus 1.
        /// </summary>
        public static PgDefinition GetPgDefinition(Int32 nIndex) { return _pgUiWindow.Vm.PgDefinitions[nIndex]; }

        public static void SetCurrentPgDefinition(int ChannelID)
        {
            // The current definition is cleared first, so it stays null when ChannelID is -1 or
            // when no definition is assigned that channel.
            _pgUiWindow.Vm.CurrentPgDefinition = null;
            if (ChannelID == -1) return;

            // Takes the first definition in collection order that has any assigned channel with
            // this id.
            var pg = _pgUiWindow.Vm.PgDefinitions.FirstOrDefault(p => 
                p.AssignedChannels.FirstOrDefault(subchan => subchan.ChannelId == ChannelID) != null);
            if (pg != null)
            {
                _pgUiWindow.Vm.CurrentPgDefinition = pg;
            }
        }

        public static Boolean DoesDefinitionExist(string defName)
        {
            return _pgUiWindow.Vm.PgDefinitions.FirstOrDefault(def => def.Name == defName) != null;
        }
        #endregion
    }
}
