using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace EVRALIX.Common
{
    /// <summary>
    /// Lets a configuration object of any type be given its owner.
    /// </summary>
    internal interface IConfigChild
    {
        Object Parent { get; set; }
    }

    /// <summary>
    /// Base of the configuration objects (product definitions, configuration bags and their items): change
    /// notification, owner (Parent) of the items in its collections, copies, and per-property validation errors
    /// shown through IDataErrorInfo.
    /// </summary>
    [Serializable]
    public abstract class ConfigBase<T> : NotifiableFields, ICloneable, IObjectClone<T>, IValidateConfigItem, IDataErrorInfo, IConfigChild
        where T : ConfigBase<T>
    {
        /// <summary>Characters that names and descriptions may not hold.</summary>
        private static readonly char[] InvalidCharacters = { '\r', '\n', '\t', '<', '>', '&', '"', '\'', '\\', '/', '|', '?', '*', ':' };

        [NonSerialized]
        private Object _parent;

        [NonSerialized]
        private Dictionary<String, String> _itemErrors = new Dictionary<String, String>();

        protected ConfigBase()
        {
        }

        /// <summary>
        /// The object whose collection holds this one; set by CollectionInit of the owner.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public Object Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        #region Copies

        /// <summary>
        /// Shallow copy with no owner, no listeners and no errors of its own. Derived classes that hold collections
        /// give the copy new collections and fill them through CloneCollection.
        /// </summary>
        public virtual Object Clone()
        {
            ConfigBase<T> copy = (ConfigBase<T>)MemberwiseClone();
            copy._parent = null;
            copy._itemErrors = new Dictionary<String, String>();
            copy.ClearPropertyChangedListeners();
            return copy;
        }

        public T CloneMe()
        {
            return (T)Clone();
        }

        /// <summary>
        /// Copies of each item of the collection, in order.
        /// </summary>
        protected static List<TItem> CloneCollection<TItem>(IEnumerable<TItem> source)
        {
            var result = new List<TItem>();
            if (source == null)
            {
                return result;
            }
            foreach (TItem item in source)
            {
                ICloneable cloneable = item as ICloneable;
                result.Add(cloneable != null ? (TItem)cloneable.Clone() : item);
            }
            return result;
        }

        #endregion

        #region Owned collections

        /// <summary>
        /// Makes this object the Parent of every item the collection holds now or is given later; a removed
        /// item loses its Parent.
        /// </summary>
        protected void CollectionInit(IEnumerable collection)
        {
            if (collection == null)
            {
                return;
            }
            foreach (Object item in collection)
            {
                Adopt(item);
            }
            INotifyCollectionChanged observable = collection as INotifyCollectionChanged;
            if (observable != null)
            {
                observable.CollectionChanged += OwnedCollectionChanged;
            }
        }

        private void OwnedCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (Object item in e.OldItems)
                {
                    IConfigChild child = item as IConfigChild;
                    if (child != null && ReferenceEquals(child.Parent, this))
                    {
                        child.Parent = null;
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (Object item in e.NewItems)
                {
                    Adopt(item);
                }
            }
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A cleared collection reports no old items; the items still in it are adopted again.
                IEnumerable items = sender as IEnumerable;
                if (items != null)
                {
                    foreach (Object item in items)
                    {
                        Adopt(item);
                    }
                }
            }
        }

        private void Adopt(Object item)
        {
            IConfigChild child = item as IConfigChild;
            if (child != null)
            {
                child.Parent = this;
            }
        }

        #endregion

        #region Validation

        public virtual IList<String> ValidateThisObject()
        {
            return new List<String>();
        }

        public virtual String ValidatePropertyValue(String propertyName, Object value)
        {
            return SetItemError(propertyName, value, null);
        }

        /// <summary>
        /// Gives the property the value a comparison rule (one property checked against another) is to see; the
        /// base has no such rule and ignores it.
        /// </summary>
        public virtual void SetValueForComparisonValidatorsOnly(String propertyName, Object inputValue)
        {
        }

        /// <summary>
        /// True while the named property holds a recorded error.
        /// </summary>
        protected Boolean IsItemInError(String propertyName)
        {
            return _itemErrors != null && _itemErrors.ContainsKey(propertyName ?? String.Empty);
        }

        /// <summary>
        /// Records the error of a property (format and args as String.Format) and returns its text; a null format
        /// clears the property's error and returns null.
        /// </summary>
        protected String SetItemError(String propertyName, Object value, String format, params Object[] args)
        {
            if (_itemErrors == null)
            {
                _itemErrors = new Dictionary<String, String>();
            }
            String key = propertyName ?? String.Empty;
            if (format == null)
            {
                _itemErrors.Remove(key);
                return null;
            }
            String message = args == null || args.Length == 0 ? format : String.Format(CultureInfo.CurrentCulture, format, args);
            _itemErrors[key] = message;
            return message;
        }

        /// <summary>
        /// Clears the property's error (the property passed its checks); returns null.
        /// </summary>
        protected String SetItemError(String propertyName, Object value)
        {
            return SetItemError(propertyName, value, null);
        }

        /// <summary>
        /// Replaces the characters a name may not hold by '_'; replaced tells whether any was found.
        /// </summary>
        protected static String ReplaceInvalidCharacters(String value, out Boolean replaced)
        {
            replaced = false;
            if (value == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (Array.IndexOf(InvalidCharacters, c) >= 0 || Char.IsControl(c))
                {
                    sb.Append('_');
                    replaced = true;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        String IDataErrorInfo.Error
        {
            get
            {
                return _itemErrors == null || _itemErrors.Count == 0 ? String.Empty : String.Join(Environment.NewLine, _itemErrors.Values.ToArray());
            }
        }

        String IDataErrorInfo.this[String columnName]
        {
            get
            {
                String error;
                return _itemErrors != null && _itemErrors.TryGetValue(columnName ?? String.Empty, out error) ? error : String.Empty;
            }
        }

        #endregion
    }
}
