namespace EVRALIX.ZALSAVIO.Common.Framework.Communication {
    using System.Collections.Generic;

    /// <summary>
    ///     Held a set of matrix model and message set
    /// </summary>
    public class MatrixMessageSet {
        #region Instance Variables

        /// <summary>
        ///     Matrix model number
        /// </summary>
        private uint mMatrixModelNo;

        /// <summary>
        ///     Message sets
        /// </summary>
        private MxMessageSets mMessageSet;

        #endregion

        #region Constructor

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="matrixModelNo">Matrix model number</param>
        /// <param name="messageSet">Message set</param>
        public MatrixMessageSet(uint matrixModelNo, MxMessageSets messageSet) {
            // The constructor assigns through the properties, so any logic later added to the
            // setters also runs at construction.
            MatrixModelNo = matrixModelNo;
            // The message set is kept as the MxMessageSets enum here, unlike the event messages,
            // which store it as a uint.
            MessageSet = messageSet;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     Matrix model number
        /// </summary>
        public uint MatrixModelNo {
            get { return mMatrixModelNo; }
            set { mMatrixModelNo = value; }
        }

        /// <summary>
        ///     Message sets
        /// </summary>
        public MxMessageSets MessageSet {
            get { return mMessageSet; }
            set { mMessageSet = value; }
        }

        #endregion
    }

    /// <summary>
    ///     List item containing the matrix model and message set pair.
    /// </summary>
    public class MatrixMessageSetList : List<MatrixMessageSet> {
        #region Constructor

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="collection">List containing matrix model and message sets</param>
        public MatrixMessageSetList(IEnumerable<MatrixMessageSet> collection) {
            // AddRange throws ArgumentNullException for a null collection; an empty collection
            // gives an empty list, and duplicate pairs are kept.
            AddRange(collection);
        }

        #endregion
    }
}
