using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Garrezo.Objects;
using Garrezo.Log;
using Garrezo.Objects.Variability;


namespace Garrezo.UI.Variability.Model
{
   /// <summary>
   /// View model for the PG Analayis.
   /// </summary>
   class VariabilityViewModel : INotifyPropertyChanged
   {

      internal FreqBinSetViewModel VmFreqMngr;

      #region Properties, Constructor, and Initialization Code
      /// <summary>
      /// This is the PgDefinition which is currently being edited.  Any changes to CurrentPgDefinition will propagate to PgDefinitions
      /// automatically.
      /// </summary>
      public bool IsCurrentDefinitionValid { get; set; }
      /// <summary>
      /// The setter validates the definition being replaced, not the incoming one.
      /// IsCurrentDefinitionValid therefore describes the outgoing definition, and it is left
      /// untouched when the outgoing one is null.
      /// </summary>
      private PgDefinition _currentPgDefinition;
      public PgDefinition CurrentPgDefinition
      {
         get { return _currentPgDefinition; }
         set
         {
            if (CurrentPgDefinition != null)
            {
               string err;
               PgDefinition pgDef = CurrentPgDefinition;
               ErrorCodes errCode = pgDef.Validate(out err);
               if (errCode != 0)
               {
                  IsCurrentDefinitionValid = false;
               }
               else
               {
                  IsCurrentDefinitionValid = true;
               }
            }
            _currentPgDefinition = value;
            
            OnPropertyChanged("CurrentPgDefinition");
         }
      }

      /// <summary>
      /// A collection of pulse/ecg/ekg/qrs definitions, each of which contains the data for 
      /// a single pulse/ecg/ekg/qrs definition.
      /// </summary>
      public ObservableCollection<PgDefinition> PgDefinitions { get; set; }

      /// <summary>
      /// Gets or sets the excluded names of the analysis
      /// </summary>
      private IList<string> _excludedAnalysisNames { get; set; }

      /// <summary>
      /// A collection to store Backup of Pg Definitions.
      /// This is required as we allo USeer to Cancel the changes so we can restore the old settings.
      /// </summary>
      private ObservableCollection<PgDefinition> PgDefinitionsBackup { get; set; }

      /// <summary>
      /// A name is recorded only if no loaded definition already uses it. Repeated names are kept
      /// once.
      /// </summary>
      public void AddExcludedPGNames(string AnalysisName)
      {
         var pgdef = PgDefinitions.FirstOrDefault(p => p.Name == AnalysisName);
         if (pgdef == null)
         {
            {
               var res = _excludedAnalysisNames.FirstOrDefault(n => n == AnalysisName);
               if (res == null)
               {
                  _excludedAnalysisNames.Add(AnalysisName);
               }
            }
         }

      }

      /// <summary>
      /// Creates a copy of existing pg definitiosn into PgDefintiosBackup for restoring them if somethign goes wrong.
      /// </summary>
      public void BackupPgDefinitions()
      {
         PgDefinitionsBackup.Clear();
         foreach (PgDefinition def in PgDefinitions)
         {
            
            // The Id and Name are assigned after Copy so the backup carries the source's identity.
            PgDefinition cDef = new PgDefinition(GetSpeciesSpecificXvalue(DefaultSpecies));
            cDef.Copy(def);


            cDef.Id = def.Id;
            cDef.Name = def.Name;
            PgDefinitionsBackup.Add(cDef);
         }
      }

      /// <summary>
      /// Puts back the copies taken by BackupPgDefinitions (the editor's Cancel).
      /// </summary>
      public void RestorePgDefinitions()
      {
         _currentPgDefinition = null;
         PgDefinitions.Clear();
         foreach (PgDefinition def in PgDefinitionsBackup)
            PgDefinitions.Add(def);
         BackupPgDefinitions();
         OnPropertyChanged("CurrentPgDefinition");
      }

      /// <summary>
      /// A difference in count alone reports a change. Otherwise each backup is matched to a live
      /// definition through PgDefinition's equality.
      /// </summary>
      public bool IsAnythingUpdated()
      {
         if (PgDefinitionsBackup.Count() != PgDefinitions.Count())
         {
            return true;
         }

         foreach (PgDefinition d in PgDefinitionsBackup)
         {
            if (!PgDefinitions.Contains(d))
               return true;
         }

         return false;
      }

      internal bool ValidateDefinitionName(out string err)
      {
         if (_currentPgDefinition == null)
         {
            err = null;
            return true;
         }
         if (VariabilityConstants.ValidateName(_currentPgDefinition.Name, out err) == false)
            return false;
         // The current definition is in the list itself, so one match is expected. The excluded
         // names come from AddExcludedPGNames.
         if (PgDefinitions.Count(d => d.Name == _currentPgDefinition.Name) > 1)
         {
            err = "HRV definition with the same name already exist!";
            return false;
         }
         if (_excludedAnalysisNames.Contains(_currentPgDefinition.Name))
         {
            err = "HRV definition with the same name already exist in the experiment!";
            return false;
         }
         err = null;
         return true;
      }

      internal FreqBinDefinition BinSetValidate(FreqBinDefinition currentbin, out string err, out BinValidationErrorCodes errCode)
      {
         // Bins are not checked when the frequency domain is off. The call then reports success
         // with no error and no offending bin.
         if (!_currentPgDefinition.UseFrequencyDomain)
         {
            errCode = BinValidationErrorCodes.Success;
            err = null;
            return null;
         }
         return _currentPgDefinition.PgBinSet.Validate(currentbin, out err, out errCode);
      }


      /// <summary>
      /// Indicates the selected item in the data grid
      /// </summary>
      private PgSubjectChannel _selectedPgSubjectChannel;
      public PgSubjectChannel SelectedPgSubjectChannel
      {
         get { return _selectedPgSubjectChannel; }
         set
         {
            _selectedPgSubjectChannel = value;
                           
            OnPropertyChanged("SelectedPgSubjectChannel");
         }
      }
      /// <summary>
      /// The default species type when a new PG definition is created.
      /// </summary>
      public string DefaultSpecies { get; set; }

      /// <summary>
      /// A collection of Subjects and their channel IDs.
      /// </summary>
      public SubjectObservableCollection Subjects { get; private set; }

      /// <summary>
      /// A collection of Algorithm and descriptions.
      /// </summary>
      public AlgorithmObservableCollection AlgorithmsCollection { get; private set; }

      public PgAlgorithm SelectedAlgorithm
      {
         get
         {
            if (CurrentPgDefinition == null)
               return null;
            return CurrentPgDefinition.SelectedAlgorithm;
         }

         // Requires a current definition and a non-null algorithm. Changing the algorithm rebuilds
         // the subject channel assignments.
         set
         {
            CurrentPgDefinition.SelectedAlgorithm = value;
            AvailSubjectsforAlgorithm(CurrentPgDefinition, CurrentPgDefinition.SelectedAlgorithm.AlgoId);
            OnPropertyChanged("SelectedAlgorithm");
         }
      }

      /// <summary>
      /// Step 1 keeps one assignment per subject, using the subject's first channel with this
      /// algorithm. Subjects that have no such channel are dropped. New assignments start disabled;
      /// existing ones keep their Enabled state but switch channel.
      /// </summary>
      public void AvailSubjectsforAlgorithm(PgDefinition pgDef, int algoId, bool enableFirstSubject = true)
      {
         string err;

         //1. Find the Subjects that has algorithm available. add it to assigned Channels.
         foreach (PgSubject sub in Subjects)
         {
            var ch = sub.Channels.FirstOrDefault(c => c.AlgoId == algoId);

            if (ch != null)
            {
               var assign_sub = pgDef.AssignedChannels.FirstOrDefault(subch => subch.SubjectName == sub.Name);
               if (assign_sub == null)
               {
                  var cobj = new PgSubjectChannel(ch.Id, ch.Name, sub.Name, false);
                  pgDef.AssignedChannels.Add(cobj);

               }
               else
               {
                  assign_sub.ChannelId = ch.Id;
                  assign_sub.ChannelName = ch.Name;
               }
            }
            else  //If there is no supported algoid for the subject, then remove the subject from assigned channels.
            {
               var assign_sub = pgDef.AssignedChannels.FirstOrDefault(subch => subch.SubjectName == sub.Name);
               if (assign_sub != null)
               {
                  pgDef.AssignedChannels.Remove(assign_sub);
               }
            }
         }

         // Step 2 refills each assignment's channel choices. Every assigned subject name must be
         // present in Subjects. SelectedChannel is set only when a channel's id matches the stored
         // ChannelId.
         foreach (PgSubjectChannel subchan in pgDef.AssignedChannels)
         {
            var sub = Subjects.FirstOrDefault(s => s.Name == subchan.SubjectName);
            subchan.Channels.Clear();
            foreach (PgChannel ch in sub.Channels)
            {
               if (algoId == ch.AlgoId)
               {
                  subchan.Channels.Add(ch);
                  if (ch.Id == subchan.ChannelId)
                     subchan.SelectedChannel = ch;

               }
            }
         }
         // At least one subject ends up enabled. With no assignments the method returns here, so
         // the parser-segment check is not run.
         if (enableFirstSubject)
         {
            if (!pgDef.AssignedChannels.Any())
               return;

            if (pgDef.AssignedChannels.FirstOrDefault(subchan => subchan.Enabled == true) == null)
               pgDef.AssignedChannels[0].Enabled = true;
         }
         ValidateParserSegments(pgDef, out err);
      }

      /// <summary>
      /// Checks if there are any subject channels available
      /// </summary>
      public bool IsAnySubjectChannels
      {
         get
         {
            if (Subjects.Any())
               return true;
            return false;
         }
      }
      public VariabilityViewModel()
      {
         IsCurrentDefinitionValid = true;
         VmFreqMngr = new FreqBinSetViewModel();
         Subjects = new SubjectObservableCollection();

         AlgorithmsCollection = new AlgorithmObservableCollection();

         PgDefinitions = new ObservableCollection<PgDefinition>();
         PgDefinitionsBackup = new ObservableCollection<PgDefinition>();
         WindowTitle = "Variability Analysis Editor";
         OkButtonDisplayString = "OK";
         _excludedAnalysisNames = new List<string>();
      }

      private int GetSpeciesSpecificXvalue(string species)
      {
         // A null or unrecognised species falls to the default case.
         switch (species)
         {
            case "Monkey":
               return 25;
            case "Mouse":
               return 6;
            case "Rat":
               return 9;
            default:
               return 50;
         }
      }

      #endregion Region

      #region Methods to Update Property Pg Definitions





      public void AddDefinition(PgDefinition pgDefinition)
      {

         PgDefinitions.Add(pgDefinition);
         pgDefinition.PgBinSet.Sort();
      }


      private string _currPgname;
      private const string Seperator = "_";
      public void StoreCurrPgNameBeforeEdit()
      {
         if (CurrentPgDefinition == null)
            _currPgname = "";
         else
            _currPgname = CurrentPgDefinition.Name;
      }

      public string GetCurrPgNameBeforeEdit()
      {
         return _currPgname;
      }

      public bool IsPgNameunique()
      {
         if (CurrentPgDefinition == null)
            return true;

         if (_currPgname == CurrentPgDefinition.Name)
            return true;

         foreach (PgDefinition pgdef in PgDefinitions)
         {
            if (pgdef != CurrentPgDefinition)
            {
               if (pgdef.Name == CurrentPgDefinition.Name)
               {
                  OnPropertyChanged("IsPgNameunique");
                  return false;
               }
            }

         }
         return true;
      }

      /// <summary>
      /// Generates a name for a newly created, copied, or loaded pulse gen analysis.  Said name will not duplicate with the names of other
      /// definitions and must be unique.
      /// </summary>
      /// <param name="pgDef"></param>
      private bool GeneratePgName(PgDefinition pgDef)
      {
         bool result = PgDefinitions.Contains(pgDef) ? false : true;
         //Generate a PG Name now.         
         string strName = pgDef.Name;
         int count = 0;
         string StartingPgName = strName;


         // Names reserved through AddExcludedPGNames block reuse along with the names of loaded
         // definitions.
         IList<string> PgNames = _excludedAnalysisNames.ToList();

         foreach (PgDefinition pgd in PgDefinitions)
         {
            if (!PgNames.Contains(pgd.Name))
               PgNames.Add(pgd.Name);
         }


         while (PgNames.FirstOrDefault(nm => nm == strName) != null)
         {
            count++;
            strName = StartingPgName + count.ToString();
         }

         if (count > 0)
            pgDef.Name = StartingPgName + count.ToString();
         else
            pgDef.Name = strName;
         return result;
      }


      /// <summary>
      /// Adds a new definition to the UI.
      /// 
      /// </summary>
      /// <param name="isCopy"></param>
      public void AddNewDefinition(bool isCopy)
      {
         if (!Subjects.Any())
            return;
         if (isCopy && CurrentPgDefinition == null)
            return;

         PgDefinition CurrPgDef = new PgDefinition(GetSpeciesSpecificXvalue(DefaultSpecies));

         if (isCopy == false)
         {
            // The new definition must be current before the algorithm is chosen, because the
            // SelectedAlgorithm setter fills CurrentPgDefinition's channels. If no set is marked
            // default, null is passed to LoadDefaultBins.
            CurrentPgDefinition = CurrPgDef;
            FreqBinSetDefinition freqBinset = VmFreqMngr.FreqBinSets.FirstOrDefault(binset => binset.IsDefault == true);
            CurrPgDef.LoadDefaultBins(freqBinset);
            SelectedAlgorithm = AlgorithmsCollection.FirstOrDefault();
         }
         else
         {
            CurrPgDef.Copy(CurrentPgDefinition);

         }
         GeneratePgName(CurrPgDef);

         
         // Enables the first subject channel, if the algorithm choice or the copy assigned any.
         if (CurrPgDef.AssignedChannels.Any())
            CurrPgDef.AssignedChannels[0].Enabled = true;
        
        

         PgDefinitions.Add(CurrPgDef);
         // In the new-definition branch this is the same object, so the setter validates the new
         // definition itself.
         CurrentPgDefinition = CurrPgDef;
      }

      private string ValidateParserSegSubjects(PgDefinition def)
      {
         string res = null;
         // Selects enabled assignments whose subject has no parser segments. Each assigned subject
         // must exist in Subjects.
         foreach (var sub in from subchan in def.AssignedChannels where subchan.Enabled let s = Subjects.FirstOrDefault(subj => subj.Name == subchan.SubjectName) where s.IsParserSegmentsDefined==false select subchan)
         {
            // The names are comma-joined, for example "Rat1, Rat2". The result is null when every
            // enabled subject has segments.
            if (res == null)
               res = sub.SubjectName;
            else
               res = res + ", " + sub.SubjectName;
         }

         return res;
      }




      public bool ValidateParserSegments(PgDefinition def, out string err)
      {
         // The error is cleared first so an earlier message does not outlive a passing check.
         def.Error = null;

         // Parser segments are only needed when the frequency domain, parser segments and
         // frequency bins are all turned on.
         if (def.UseFrequencyDomain == false || def.IsParserSegments == false || def.UseFrequencyBins == false)
         {
            err = null;
            return true;
         }

         string subjectList = ValidateParserSegSubjects(def);


         if (subjectList != null)
         {

            err = "Parser Segments are not defined for " + subjectList;
            def.Error = err;
            return false;
         }

         err = null;
         return true;
      }

      public void EnableAllSubject_Click()
      {
         foreach (PgSubject sub in Subjects)
         {
            // Subjects with no assignment for the current algorithm are skipped.
            var pgsub = CurrentPgDefinition.AssignedChannels.FirstOrDefault(assignedchan => assignedchan.SubjectName == sub.Name);
            if (pgsub != null)
            {
               pgsub.Enabled = true;              
            }
         }
         OnPropertyChanged("EnableAllSubject_Click");
      }


      /// <summary>
      /// Removes the current Pg Definition from the collection of PG definitions.
      /// </summary>
      public void RemoveAssignedSubject()
      {
         // Setting the current definition to null still runs the setter's validation on the
         // removed definition.
         PgDefinitions.Remove(CurrentPgDefinition);
         CurrentPgDefinition = null;
      }



      /// <summary>
      /// Deletes the current pulse gen definition from the collection of PG definitions.
      /// </summary>
      public void DeleteDefinition()
      {
         PgDefinitions.Remove(CurrentPgDefinition);
         CurrentPgDefinition = null;
      }

      private string  GenerateDefaultBinName()
      {
         string strName = "Bin1";
         int count = 0;
         string DefstrName = "Bin";
         while (CurrentPgDefinition.PgBinSet.FirstOrDefault(bn => bn.Name == strName) != null)
         {
            count++;
            strName = DefstrName+ count.ToString();
         }
         if (count > 0)
            return DefstrName + count.ToString();
         else
            return strName;
      }

      /// <summary>
      /// The new bin starts at the last bin's high limit and is 1 wide. Re-sorting places it when
      /// other bins exist.
      /// </summary>
      public FreqBinDefinition AddNewBin()
      {
         string strName = GenerateDefaultBinName();
         double lowerlimit = 0;
         int bins = CurrentPgDefinition.PgBinSet.Count();

         if (bins > 0)
            lowerlimit = CurrentPgDefinition.PgBinSet[bins - 1].HighLimit;
         FreqBinDefinition tbDef = new FreqBinDefinition(strName, lowerlimit, lowerlimit + 1,VariabilityConstants.DefaultBinColor, -1);
         CurrentPgDefinition.PgBinSet.Add(tbDef);
         if(bins>0)
            CurrentPgDefinition.PgBinSet.Sort();
         OnPropertyChanged("AddNewBin");
         return tbDef;
      }

      public void DeleteBin(FreqBinDefinition bin)
      {
         CurrentPgDefinition.PgBinSet.Remove(bin);
         OnPropertyChanged("DeleteBin");
      }

      /// <summary>
      /// The named set must exist. Its bins are copied into new objects, so later edits to this
      /// definition leave the shared set unchanged.
      /// </summary>
      public void LoadBinSet(string binSetname)
      {
         CurrentPgDefinition.PgBinSet.Clear();
         var newBinset = VmFreqMngr.FreqBinSets.FirstOrDefault(binset => binset.Name == binSetname);
         foreach (FreqBinDefinition binDef in newBinset.FreqBinSet)
         {
            FreqBinDefinition bindef = new FreqBinDefinition(binDef.Name, binDef.LowLimit, binDef.HighLimit, binDef.BinColor, (int)binDef.FrequencyCompnentIndex);
            CurrentPgDefinition.PgBinSet.Add(bindef);
         }
         CurrentPgDefinition.PgBinSet.Sort();

      }

      /// <summary>
      /// Sets the string that will be used in the OK button.  This allows reuse of the existing OK button.
      /// </summary>
      public string OkButtonDisplayString { get; set; }

      /// <summary>
      /// This title will be displayed on the Window.
      /// </summary>
      private string _windowTitle;
      public string WindowTitle
      {
         get { return _windowTitle; }
         set
         {
            // The title may be empty but not null.
            if (value == null)
               throw new ArgumentNullException("value");
            _windowTitle = value;
            OnPropertyChanged("WindowTitle");
         }
      }
      #endregion
      #region INotifyPropertyChanged

      public event PropertyChangedEventHandler PropertyChanged;

      protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
      {
         if (Equals(storage, value))
         {
            return false;
         }

         storage = value;
         OnPropertyChanged(propertyName);
         return true;
      }

      // This method is called by the Set accessor of each property.
      // The CallerMemberName attribute that is applied to the optional propertyName
      // parameter causes the property name of the caller to be substituted as an argument.
      protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
      {
         PropertyChangedEventHandler handler = PropertyChanged;
         if (handler != null)
            handler(this, new PropertyChangedEventArgs(propertyName));
      }
      #endregion
   }
}
