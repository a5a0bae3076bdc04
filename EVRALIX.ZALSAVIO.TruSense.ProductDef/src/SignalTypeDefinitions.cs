/*
 * Keeps a list of signal type definitions that is read from and written to an XML document, by
 * default a file in the system data folder, and offers lookup by id and filtering by family.
 * Load(string) records the path it read, so the parameterless Save writes back to that file.
 * Objects built by the constructor or loaded from a stream keep the default path. There are two
 * copy routes: Clone copies the base object and then each item, while CloneMe writes the object to
 * XML in memory and reads it back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
	[Serializable]
	public class SignalTypeDefinitions : ConfigBase<SignalTypeDefinitions>, IObjectClone<SignalTypeDefinitions>
	{
		/// <summary>
		/// Bare file name, turned into a full path by SystemUtil in DefaultLoadFilespec.
		/// </summary>
		private const string DefaultXmlFileName = @"SignalTypeDefinitions.xml";

		#region -- Attributes --

		private string _version = "1";
		/// <summary>
		/// Marked NonSerialized so a serialized copy carries no path; Init sets the field again on
		/// every new or cloned object.
		/// </summary>
		[NonSerialized]
		private string _loadFilespec;
		private SafeObservableCollection<SignalTypeDefinition> _signalTypeCollection;

		#endregion -- Attributes --

		#region -- Construction --

		public SignalTypeDefinitions()
		{
			Init();
		}

		/// <summary>
		/// Shared by the constructor and Clone, so each object gets its own new collection and the
		/// default path rather than the values of another object.
		/// </summary>
		private void Init()
		{
			_loadFilespec = DefaultLoadFilespec();

			_signalTypeCollection = new SafeObservableCollection<SignalTypeDefinition>(true);
			CollectionInit(_signalTypeCollection);
		}

		#endregion -- Construction --

		#region -- Methods --

		public override object Clone()
		{
			var cloned = (SignalTypeDefinitions)base.Clone();
			// Init gives the copy a new, empty collection and the default path before any items
			// are added, so the items added next do not go into the source's collection.
			cloned.Init();

			// CloneCollection supplies copies of the items, which fill the copy's new collection.
			cloned._signalTypeCollection.AddRange(CloneCollection(_signalTypeCollection));

			return cloned;
		}

		public SignalTypeDefinitions CloneMe()
		{
			SignalTypeDefinitions cloned;

			using (var memoryStream = new MemoryStream())
			{
				// Position must go back to 0 after Save, because Save leaves the stream at its end
				// and Load would otherwise start reading there.
				Save(memoryStream);
				memoryStream.Position = 0;

				// A copy made this way comes from a stream, so it has the default path and not the
				// source's path.
				cloned = Load(memoryStream);
			}

			return cloned;
		}

		public static string DefaultLoadFilespec()
		{
			return SystemUtil.GetSystemDataFilespec(DefaultXmlFileName);
		}

		public static new SignalTypeDefinitions Load(string filespec)
		{
			var obj = ObjectXmlSerializer<SignalTypeDefinitions>.Load(filespec, SerializedFormat.Document);
			// Remembering the path lets Save() write back to the file this object came from.
			obj._loadFilespec = filespec;
			return obj;
		}

		public static new SignalTypeDefinitions Load(Stream stream)
		{
			// No path is known here, so the object keeps the default path set by Init.
			return ObjectXmlSerializer<SignalTypeDefinitions>.Load(stream, SerializedFormat.Document);
		}

		public void Save()
		{
			// Writes to the path recorded by Load(string), or to the default path when the object
			// was constructed or loaded from a stream.
			Save(_loadFilespec);
		}


		public void Save(string filespec)
		{
			ObjectXmlSerializer<SignalTypeDefinitions>.Save(this, filespec, SerializedFormat.Document);
		}

		public void Save(Stream stream)
		{
			ObjectXmlSerializer<SignalTypeDefinitions>.Save(this, stream, SerializedFormat.Document);
		}

		/// <summary>
		/// Clears the list first, so a null argument leaves it empty; the given items are added as
		/// they are, not copied.
		/// </summary>
		public void Replace(IEnumerable<SignalTypeDefinition> signalTypeCollection)
		{
			_signalTypeCollection.Clear();

			if (signalTypeCollection != null)
			{
				foreach (var item in signalTypeCollection)
				{
					_signalTypeCollection.Add(item);
				}
			}
		}

		public SignalTypeDefinition FindOrDefault(Guid signalTypeId)
		{
			// Returns the first definition whose id matches, or the default value when none does.
			return _signalTypeCollection.FirstOrDefault(c => c.SignalTypeId == signalTypeId);
		}

		public IEnumerable<SignalTypeDefinition> Select(IEnumerable<ChannelSignalFamilys> families)
		{
			// Keeps each definition whose Family equals any of the given families. The families
			// argument must not be null, because Any is called on it.
			var selected = from c in SignalTypeCollection
						   where families.Any(f => f == c.Family)
						   select c;

			// ToList runs the query now, so the returned list does not follow later changes to the
			// collection.
			return selected.ToList();
		}

		#endregion -- Methods --

		#region -- Properties --

		/// <summary>
		/// Starts as "1" unless the loaded document supplies a value.
		/// </summary>
		[XmlElement]
		[Browsable(false)]
		[Description("Version of this file - maintianed automatically by the system")]
		[Category("2 - Properties")]
		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// Has only a getter, so callers edit the items of this collection but cannot swap in
		/// another collection.
		/// </summary>
		[Description("Collection of all defined signal types")]
		[Category("2 - Properties")]
		public SafeObservableCollection<SignalTypeDefinition> SignalTypeCollection
		{
			get { return _signalTypeCollection;  }
		}

		#endregion -- Properties --
	}
}
