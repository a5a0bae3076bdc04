using EVRALIX.Common;
using System;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// Type of object provided by IIntraClassMessaging constructor as Master parameter.
    /// </summary>
    public interface IConfigurationViewModelMaster : IIntraClassMessaging
    {
        /// <summary>
        /// Provides access (to users of IConfigurationViewModelMaster) to keep track of current validation object. For adding new rules to MVVMControl.
        /// </summary>
        /// <value>
        /// The current validation object.
        /// </value>
        IValidateConfigItem CurrentValidationObject { get; set; }
        /// <summary>
        /// Gets or sets the sub validation object. Used if CurrentValidationObject is a collection
        /// </summary>
        /// <value>
        /// The sub validation object.
        /// </value>
        object SubValidationObject { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [page error condition] (call master.ConfigurationManager.Manager.ValidateAll(), and return new value.
        /// Usually if called) is true and if you know the most recent validation task was user changed field and new rules validation should take place on that field (i.e, not by button click on page).
        /// </summary>
        /// <value>
        ///   <c>true</c> if [page error condition]; otherwise, <c>false</c>.
        /// </value>
        bool PageErrorCondition { get; set; }
    }
}
