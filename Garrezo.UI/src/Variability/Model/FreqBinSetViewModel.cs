/*
 * Loads frequency bin sets from the database into an observable collection, lets the editor add,
 * delete, validate and mark bins and sets as default, and then writes everything back. LoadBinSets
 * runs in the constructor and again in Refresh, which clears the collection first. LoadBinSets
 * also creates the database object that UpdateBinSetstoDatabase later reuses. The bin operations
 * act on CurrBinSetDefinition, so it must be set before AddNewBin, DeleteBin or default bin naming
 * run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Garrezo.Objects;
using Garrezo.Log;
using Garrezo.Objects.Variability;

namespace Garrezo.UI.Variability.Model
{

   /// <summary>
   /// Represents the Bin sets. 
   /// </summary>
   class FreqBinSetViewModel : INotifyPropertyChanged
   {
      private FreqBinSetDefinition _currBinSetDefinition;

      /// <summary>
      /// CurrSelected BinSet Definition. 
      /// </summary>
      public FreqBinSetDefinition CurrBinSetDefinition
      {
         get { return _currBinSetDefinition; }
         set
         {
            _currBinSetDefinition = value;        
            OnPropertyChanged("CurrBinSetDefinition");
         }
      }
      /// <summary>
      /// List of all BinSets. 
      /// </summary>
      public ObservableCollection<FreqBinSetDefinition> FreqBinSets { get; set; }

      public int SelectedBinIndex { get; set; }

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Replaced with a new instance on every load; saving uses whichever instance the last load
      /// created.
      /// </summary>
      Garrezo.Objects.GarrezoDatabase GarrezoDb;
    
      public FreqBinSetViewModel()
      {
        
         FreqBinSets = new ObservableCollection<FreqBinSetDefinition>();
       
        
         
         LoadBinSets();                        
      }
       
      internal void Refresh()
      {                  
         FreqBinSets.Clear();        
         LoadBinSets();
      }

      private void LoadBinSets()
      {
         GarrezoDb = new Objects.GarrezoDatabase();
         GarrezoDb.CreateBinSetTables();
        
         // Each row holds one bin together with its set's columns, so a set is built up from every
         // row that shares its name.
         DataRow[] rows = GarrezoDb.GetBinSets().ToArray();
         foreach (DataRow row in rows)
         {
            var binsetname = Convert.ToString(row["BinsetName"]);
            var binname = Convert.ToString(row["BinName"]);
            var Species = Convert.ToString(row["Species"]);
            var IsDefault = Convert.ToInt32(row["IsDefault"]);
            var LowLimit = Convert.ToSingle(row["LowerLimit"]);
            var UpperLimit = Convert.ToSingle(row["UpperLimit"]);
            var winclr = Convert.ToInt32(row["Color"]);
            var BandComponent = Convert.ToInt32(row["FreqComponent"]);
            var BinSetDef = FreqBinSets.FirstOrDefault(binset => binset.Name == binsetname);
            // The set is created from the first row carrying its name; species and default flag
            // from later rows of that set are ignored. A non-zero IsDefault means true.
            if (BinSetDef == null)
            {
               BinSetDef = new FreqBinSetDefinition(binsetname, Species, (int)IsDefault != 0);
               FreqBinSets.Add(BinSetDef);
            }
            // Colors are stored as Win32 integers; ConvertbackToWin32Color reverses this when
            // saving.
            var Color = VariabilityUiInterop.ConvertFromWin32Color(winclr);

            FreqBinDefinition bdef = new FreqBinDefinition(binname, LowLimit, UpperLimit, Color, BandComponent);

            BinSetDef.FreqBinSet.Add(bdef);
            // The set is re-sorted after each row is added, so it is sorted once loading ends.
            BinSetDef.FreqBinSet.Sort();

         }
      }

      /// <summary>
      /// Trace: if no bin is named Bin1, the result is Bin1. If Bin1 exists, count becomes 1 and
      /// Bin1 is tested again, then count becomes 2 and Bin2 is tested. So with Bin1 and Bin2
      /// taken, the result is Bin3.
      /// </summary>
      private string GenerateDefaultBinName()
      {
         string strName = "Bin1";
         int count = 0;
         string DefstrName = "Bin";
         while (CurrBinSetDefinition.FreqBinSet.FirstOrDefault(bn => bn.Name == strName) != null)
         {
            count++;
            strName = DefstrName + count.ToString();
         }

         if (count > 0)
            return DefstrName + count.ToString();
         else
            return strName;
      }




      internal FreqBinDefinition BinSetValidate(FreqBinDefinition currentbin, FreqBinSetDefinition freqBinSet, out string err, out BinValidationErrorCodes errCode)
      {

         return freqBinSet.FreqBinSet.Validate(currentbin, out err, out errCode);

      }

      /// <summary>
      /// The new bin starts at the high limit of the last bin in list order and is one unit wide.
      /// For example, a last bin ending at 4 gives 4 to 5, and an empty set gives 0 to 1. The
      /// frequency component index is -1.
      /// </summary>
      internal FreqBinDefinition AddNewBin()
      {
         string strName = GenerateDefaultBinName();
         double lowerlimit = 0;
         int bins = CurrBinSetDefinition.FreqBinSet.Count();
         if (bins > 0)
            lowerlimit = CurrBinSetDefinition.FreqBinSet[bins - 1].HighLimit;
         FreqBinDefinition tbDef = new FreqBinDefinition(strName, lowerlimit, lowerlimit + 1, VariabilityConstants.DefaultBinColor, -1);
         CurrBinSetDefinition.FreqBinSet.Add(tbDef);
         OnPropertyChanged("AddNewBin");
         return tbDef;
      }

      internal void DeleteBin(FreqBinDefinition bin)
      {
         if (bin != null)
         {
            CurrBinSetDefinition.FreqBinSet.Remove(bin);
            OnPropertyChanged("DeleteBin");
         }
      }

      /// <summary>
      /// RemoveAll is called first, then each set and each of its bins are added again from memory.
      /// Sets deleted in the editor are therefore not added back.
      /// </summary>
      public void UpdateBinSetstoDatabase()
      {
         GarrezoDb.RemoveAll();
         foreach (FreqBinSetDefinition binSetDef in FreqBinSets)
         {            
            GarrezoDb.AddBinSet(binSetDef.Name,binSetDef.Species,binSetDef.IsDefault);
            foreach (FreqBinDefinition binDef in binSetDef.FreqBinSet)
               GarrezoDb.AddBin(binSetDef.Name, binDef.Name, (float)binDef.LowLimit, (float)binDef.HighLimit, VariabilityUiInterop.ConvertbackToWin32Color(binDef.BinColor), (int)binDef.FrequencyCompnentIndex);
            
         }
      }

      private string GenerateDefaultBinSetName()
      {
         string strName = "BinSet1";
         int count = 0;
         string DefstrName = "BinSet";
         while (FreqBinSets.FirstOrDefault(bn => bn.Name == strName) != null)
         {
            count++;
            strName = DefstrName+ count.ToString();
         }

         if(count > 0)
            return DefstrName + count.ToString();
         else
            return strName;
      }

      internal bool ValidateBinSetname(string name, out string err)
      {
         if (VariabilityConstants.ValidateName(name, out err) == false)
            return false;
         // The name being checked belongs to a set already in the collection, so one match is that
         // set itself. Only two or more matches count as a duplicate.
         if(FreqBinSets.Count(b=>b.Name == name) > 1)
         {
            err = "Bit set with the same name already exists.";
            return false;
         }
         err = null;
         return true;
      }

      public FreqBinSetDefinition AddNewBinSet()
      {
         // A new set gets a generated name, an empty species and is not the default. It also
         // becomes the current selection.
         var newBinset = new FreqBinSetDefinition(GenerateDefaultBinSetName(), "",false);
         newBinset.LoadDefaultBins();
         FreqBinSets.Add(newBinset);
         CurrBinSetDefinition = newBinset;
         OnPropertyChanged("AddNewBinSet");
         return newBinset;

      }

      public bool DeleteBinSet(FreqBinSetDefinition binSet)
      {
         if (binSet != null)
         {
           // Sets with a non-empty species are refused and false is returned. A null argument
           // returns true and changes nothing.
           if(binSet.Species != "")
            {  
               return false;
            }
            bool bdefault = binSet.IsDefault;
            FreqBinSets.Remove(binSet);

            // When the deleted set was the default, the default moves to the first remaining set
            // with a non-empty species. If there is no such set, no set is the default.
            if (bdefault)
            {  
               var def = FreqBinSets.FirstOrDefault(binset => binset.Species != "");
               if (def != null)
                  def.IsDefault = true;
            }
            OnPropertyChanged("DeleteBinSet");
         }
         return true;


      }

      public void SetAsDefaultBinSet(FreqBinSetDefinition newDefaultBinSet)
      {
         if (newDefaultBinSet != null)
         {
            if (newDefaultBinSet.IsDefault)
               return;

            foreach (FreqBinSetDefinition binset in FreqBinSets)
            {
               // Sets are matched by name, so every set sharing that name becomes default and all
               // others are cleared.
               binset.IsDefault = newDefaultBinSet.Name == binset.Name;
            }
            OnPropertyChanged("SetAsDefaultBinSet");



         }

      }
      /// <summary>
      /// Returns false and raises no event when the new value equals the stored one.
      /// </summary>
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

      protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
      {
         // The handler is copied to a local first, so an unsubscribe between the null check and
         // the call cannot leave a null delegate.
         PropertyChangedEventHandler handler = PropertyChanged;
         if (handler != null)
            handler(this, new PropertyChangedEventArgs(propertyName));
      }



   }
}
