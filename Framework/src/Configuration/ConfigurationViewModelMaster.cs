/*
 * Process-wide holder for the configuration page's validation state. It stores the current
 * validation object, a sub-object and a page error flag as named values on the base messaging
 * class.
 */
using System.Runtime.CompilerServices;
using EVRALIX.Common;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public class ConfigurationViewModelMaster : IntraClassMessaging, IConfigurationViewModelMaster
    {
        private static ConfigurationViewModelMaster instance;

        public const string CurrentValidationObjectEnvName = "CurrentValidationObject";
        public const string SubValidationObjectEnvName = "SubValidationObject";
        public const string PageErrorConditionEnvName = "PageErrorCondition";

        protected ConfigurationViewModelMaster() { }

        /// <summary>
        /// Created lazily on first access. Dispose clears the static field, so the next access
        /// creates a new instance.
        /// </summary>
        public static IConfigurationViewModelMaster Instance
        {
            get
            {
                ConfigurationViewModelMaster future = instance;
                if (future == null)
                {
                    future = new ConfigurationViewModelMaster();
                    instance = future;
                }
                return future;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                instance = null;
            }
        }

        public IValidateConfigItem CurrentValidationObject
        {
            // The property goes through Instance rather than this and uses the same key strings as
            // the constants. It therefore always reads the current singleton.
            get { return (IValidateConfigItem)Instance.GetValue("CurrentValidationObject"); }
            set { Instance.SetValue("CurrentValidationObject", value); }
        }
        public object SubValidationObject
        {
            get { return Instance.GetValue("SubValidationObject"); }
            set { Instance.SetValue("SubValidationObject", value); }
        }

        public bool PageErrorCondition
        {
            get
            {
                var condition = Instance.GetValue("PageErrorCondition");
                // An unset value reads as false.
                return condition != null && (bool)condition;
            }
            set
            {
                Instance.SetValue("PageErrorCondition", value);
            }
        }
    }
}
