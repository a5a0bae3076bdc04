/*
 * Describes one receiver model for editing and XML storage: a model number, a name, converter,
 * RF-type and DRA flags, and a list of activity zones. The constructor and Clone both call
 * CommonInit, so every instance owns its own zone collection. Clone and the ActivityZones setter
 * fill that collection with copies of the zones, never the caller's objects. ValidateThisObject
 * returns the identity and name problems as a list of messages.
 */
namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using EVRALIX.Common;
    using EVRALIX.Common.SafeCollections;

    /// <summary>
    /// Metadata for the interactive requirements of constructing a receiver.
    /// </summary>
    [Serializable]
    public class ReceiverInfo : ConfigBase<ReceiverInfo>
    {
        UInt32 _model;
        string _modelName = "Set me";
        bool _isConverter = false;

        public ReceiverInfo()
        {
            CommonInit();
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", ModelName, Model);
        }

        private void CommonInit()
        {
            _activityZones = new SafeObservableCollection<ActivityZoneInfo>(true);
            CollectionInit(ActivityZones);
        }

        public override object Clone()
        {
            ReceiverInfo clone = (ReceiverInfo)base.Clone();
            // Gives the clone a new zone collection before the copies are added, so the clone's
            // list is separate from this instance's list.
            clone.CommonInit();
            clone.ActivityZones.AddRange(CloneCollection(ActivityZones));
            return clone;
        }



        [Description("Model number of the Receiver")]
        [Category("1 - Identity")]
        [XmlAttribute]
        public UInt32 Model
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
            }
        }

        [Description("Model Name of the Receiver")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public string ModelName
        {
            get
            {
                return _modelName;
            }
            set
            {
                _modelName = value;
            }
        }

        [Description("IsConverter")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public bool IsConverter
        {
            get
            {
                return _isConverter;
            }
            set
            {
                _isConverter = value;
            }
        }

        RfTypeEnum _rfType = RfTypeEnum.Universal;

        [Description("RfType")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public RfTypeEnum RfType
        {
            get
            {
                return _rfType;
            }
            set
            {
                _rfType = value;
            }
        }

        bool _draCompatible = true;

        [Description("DraCompatible")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public bool DraCompatible
        {
            get
            {
                return _draCompatible;
            }
            set
            {
                _draCompatible = value;
            }
        }


        SafeObservableCollection<ActivityZoneInfo> _activityZones;


        [Description("Edit the ActivityZone collection")]
        [Category("2 - Properties")]
        public SafeObservableCollection<ActivityZoneInfo> ActivityZones
        {
            get
            {
                return _activityZones;
            }
            set
            {
                // The incoming items are copied into a list before Clear, so assigning the current
                // collection to itself keeps its zones instead of emptying them first. Assigning
                // null leaves the collection empty.
                var items = value == null ? null : new List<ActivityZoneInfo>(value);
                _activityZones.Clear();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // Each zone is stored as a CloneMe copy, so later edits to the caller's
                        // items do not change this receiver.
                        _activityZones.Add(item.CloneMe());
                    }
                }

                // The collection object itself is never replaced, so the change notification is
                // raised here by hand.
                OnPropertyChanged("ActivityZones");
            }
        }

        public override IList<string> ValidateThisObject()
        {
            var retlist = new List<string>();
            if (Model == 0)
                retlist.Add("Receiver model not set");
            // An empty name only gets the "not set" message. A name of 16 characters fails the
            // length check, and one of 15 passes.
            if (ModelName.Length == 0)
                retlist.Add("Receiver Model Name not set");
            if (ModelName.Length > 15)  //arbitrary
                retlist.Add("Receiver Model Name too long");
            return retlist;
        }
    }

}
