/*
 * Carries three flags saying whether marks, bad-data marks or derived data exist, and turns them
 * into a user message.
 */
using A;

namespace Garrezo.Objects
{
    public class AlgorithmDependentDataResult
    {
        private bool marksExist;
        private bool badDataMarksExist;
        private bool derivedDataExists;
        public AlgorithmDependentDataResult()
        {
        }
        public bool MarksExist
        {
            get
            {
                return this.marksExist;
            }
            set
            {
                this.marksExist = value;
            }
        }
        public bool BadDataMarksExist
        {
            get
            {
                return this.badDataMarksExist;
            }
            set
            {
                this.badDataMarksExist = value;
            }
        }
        public bool DerivedDataExists
        {
            get
            {
                return this.derivedDataExists;
            }
            set
            {
                this.derivedDataExists = value;
            }
        }
        /// <summary>
        /// Returns null when all three flags are false, so null means no such data exists. Any true
        /// flag yields the same fixed message, which does not say which kind of data was found.
        /// </summary>
        public string GetUserMessage()
        {
            if (!this.MarksExist && !this.BadDataMarksExist && !this.DerivedDataExists)
            {
                return null;
            }
            return c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(579);
        }
    }
}
