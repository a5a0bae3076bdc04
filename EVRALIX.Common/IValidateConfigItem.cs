using System;
using System.Collections.Generic;

namespace EVRALIX.Common
{
    /// <summary>
    /// A configuration item that can check itself and one of its property values.
    /// </summary>
    public interface IValidateConfigItem
    {
        /// <summary>Every error message of the item; empty when it is valid.</summary>
        IList<String> ValidateThisObject();

        /// <summary>The error message for the value of the named property, or null/empty when it is valid.</summary>
        String ValidatePropertyValue(String propertyName, Object value);
    }

    /// <summary>
    /// A typed copy of an object.
    /// </summary>
    public interface IObjectClone<T>
    {
        T CloneMe();
    }
}
