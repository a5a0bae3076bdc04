using System;

namespace EVRALIX.Common
{
    /// <summary>
    /// A named condition: the predicate tells, from the current value and the state given at construction, whether
    /// the process has reset the trigger.
    /// </summary>
    public class ConditionalTrigger<TValue, TState>
    {
        private readonly Func<TValue, TState, Boolean> _resetUntilPredicate;
        private readonly TState _state;

        public ConditionalTrigger(Func<TValue, TState, Boolean> resetUntilPredicate, TState state)
        {
            _resetUntilPredicate = resetUntilPredicate;
            _state = state;
        }

        public String Name { get; set; }

        public TState State
        {
            get { return _state; }
        }

        /// <summary>True when the predicate says the current value resets the trigger.</summary>
        public Boolean IsReset(TValue current)
        {
            return _resetUntilPredicate != null && _resetUntilPredicate(current, _state);
        }
    }
}
