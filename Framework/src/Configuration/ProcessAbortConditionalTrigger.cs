namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// Class intended for use by processes which need to be able to trigger a cancelling operation 
    /// (go to clean state) if the process does not expicitly reset it within a specified period of time.
    /// </summary>
    public class ProcessAbortConditionalTrigger : EVRALIX.Common.ConditionalTrigger<bool, object>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="resetUntilPredicate"> Any type (or lambda function can be used in place) </param>
        /// <param name="state"> this is the arbitrary state that the callback will use as a parameter </param>
        public ProcessAbortConditionalTrigger(System.Func<bool, object, bool> resetUntilPredicate, object state = null)
            : base(resetUntilPredicate, state)
        {
        }

        /// <summary>
        /// This is another public constructor that will name it but not specify the state 
        /// </summary>
        /// <param name="name"> this is the name in case you want to name it </param>
        public ProcessAbortConditionalTrigger(string name) : base(
            (current, state) => current, null)
        {
            // This constructor's predicate returns the current value unchanged, so the trigger
            // resets only when true is passed in.
            this.Name = name;
        }
    }
}
