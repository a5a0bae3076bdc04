using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EVRALIX.Common
{
    /// <summary>
    /// How ObjectXmlSerializer writes an object.
    /// </summary>
    public enum SerializedFormat
    {
        /// <summary>Plain XmlSerializer output.</summary>
        Xml,
        /// <summary>XmlSerializer output, indented.</summary>
        XmlFormat,
        /// <summary>An indented XML document with its declaration.</summary>
        Document
    }

    /// <summary>
    /// Saves objects to and loads them from XML files, streams and strings with XmlSerializer.
    /// </summary>
    public static class ObjectXmlSerializer<T> where T : class
    {
        public static T Load(String filespec, SerializedFormat format)
        {
            using (FileStream stream = new FileStream(filespec, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Load(stream, format);
            }
        }

        public static T Load(Stream stream, SerializedFormat format)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stream);
        }

        public static T LoadFromString(String xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void Save(T obj, String filespec, SerializedFormat format)
        {
            String folder = Path.GetDirectoryName(Path.GetFullPath(filespec));
            if (!String.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            using (FileStream stream = new FileStream(filespec, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Save(obj, stream, format);
            }
        }

        /// <summary>
        /// Writes the object at the stream's position and leaves the stream open.
        /// </summary>
        public static void Save(T obj, Stream stream, SerializedFormat format)
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = format != SerializedFormat.Xml,
                OmitXmlDeclaration = false,
                CloseOutput = false
            };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                writer.Flush();
            }
        }

        public static String SaveToString(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Save(obj, stream, SerializedFormat.Xml);
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }
    }

    /// <summary>
    /// Base of objects that save themselves as XML, with hooks before and after saving and after loading.
    /// </summary>
    [Serializable]
    public abstract class ObjectXmlSerializable<T> where T : ObjectXmlSerializable<T>
    {
        [NonSerialized]
        private String _filespec;

        /// <param name="filespec">The file Save() writes; may be null.</param>
        protected ObjectXmlSerializable(String filespec)
        {
            _filespec = filespec;
        }

        public static T Load(String filespec)
        {
            T obj = ObjectXmlSerializer<T>.Load(filespec, SerializedFormat.Document);
            obj._filespec = filespec;
            obj.PostLoad();
            return obj;
        }

        public static T LoadFromXmlString(String xml)
        {
            T obj = ObjectXmlSerializer<T>.LoadFromString(xml);
            obj.PostLoad();
            return obj;
        }

        public void Save()
        {
            if (String.IsNullOrEmpty(_filespec))
            {
                throw new DacssExceptionNullValue("No file to save {0} to", GetType().Name);
            }
            Save(_filespec);
        }

        public void Save(String filespec)
        {
            PreSave();
            try
            {
                ObjectXmlSerializer<T>.Save((T)this, filespec, SerializedFormat.Document);
                _filespec = filespec;
            }
            finally
            {
                PostSave();
            }
        }

        /// <summary>
        /// Writes the object at the stream's position and leaves the stream open.
        /// </summary>
        public void Save(Stream stream)
        {
            PreSave();
            try
            {
                ObjectXmlSerializer<T>.Save((T)this, stream, SerializedFormat.Document);
            }
            finally
            {
                PostSave();
            }
        }

        public String SaveToXmlString()
        {
            PreSave();
            try
            {
                return ObjectXmlSerializer<T>.SaveToString((T)this);
            }
            finally
            {
                PostSave();
            }
        }

        protected virtual void PreSave()
        {
        }

        protected virtual void PostSave()
        {
        }

        protected virtual void PostLoad()
        {
        }
    }
}
