/*
 * Exposes one named column of a DataRow as a property descriptor, so binding or grid code can read
 * and write row[Name] as if it were a property of the declared type. The stored type is only
 * reported through PropertyType; values are passed through without conversion, reset is
 * unsupported and nothing is marked for serialization.
 */
using System;
using System.ComponentModel;
using System.Data;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    public class DataColumn : PropertyDescriptor
    {
        private readonly Type _propertyType;

        public DataColumn(string name, Type type, Attribute[] attrs = null) : base(name, attrs)
        {
            _propertyType = type;
        }

        public override object GetValue(object component)
        {
            return ((DataRow)component)[Name];
        }

        public override void SetValue(object component, object value)
        {
            ((DataRow)component)[Name] = value;
        }

        public override bool IsReadOnly => false;
        public override Type PropertyType => _propertyType;
        public override Type ComponentType => typeof(DataRow);

        public override void ResetValue(object component)
        {
            throw new NotSupportedException();
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
