/*
 * Holds a set of decoder values (six ushort codes and five fixed-size buffers) and keeps them in a
 * list with one entry per Identifier. The default constructor and Reset allocate zeroed buffers,
 * while the copy constructor and CopyFrom duplicate another instance so the two share no arrays.
 */
using System.Collections.Generic;

namespace Discovery
{
    internal class DecoderState
    {
        public ushort FirstCode;
        public ushort Identifier;
        public ushort ThirdCode;
        public char[] CharBufferA;
        public ushort FourthCode;
        public ushort[] ShortBuffer;
        public ushort FifthCode;
        public char[] CharBufferB;
        public char[] CharBufferC;
        public ushort[] TableBuffer;
        public ushort SixthCode;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DecoderState()
        {
            FirstCode = 0;
            Identifier = 0;
            ThirdCode = 0;
            FourthCode = 0;
            FifthCode = 0;
            SixthCode = 0;

            CharBufferA = new char[4];
            CharBufferB = new char[4];
            CharBufferC = new char[4];
            ShortBuffer = new ushort[2];
            // Reset repeats these sizes, so change both together; CopyFrom takes whatever lengths
            // the source holds.
            TableBuffer = new ushort[43];
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="cpy"></param>
        public DecoderState(DecoderState cpy)
        {
            CopyFrom(cpy);
        }

        /// <summary>
        /// Copy Data From another Object
        /// </summary>
        /// <param name="cpy"></param>
        public void CopyFrom(DecoderState cpy)
        {
            FirstCode = cpy.FirstCode;
            Identifier = cpy.Identifier;
            ThirdCode = cpy.ThirdCode;
            FourthCode = cpy.FourthCode;
            FifthCode = cpy.FifthCode;
            SixthCode = cpy.SixthCode;

            // Clone copies the array itself, and the elements are value types, so this instance
            // can be changed without touching cpy.
            CharBufferA = (char[])cpy.CharBufferA.Clone();
            CharBufferB = (char[])cpy.CharBufferB.Clone();
            CharBufferC = (char[])cpy.CharBufferC.Clone();
            ShortBuffer = (ushort[])cpy.ShortBuffer.Clone();
            TableBuffer = (ushort[])cpy.TableBuffer.Clone();
        }

        /// <summary>
        /// Clear out all of the data members
        /// </summary>
        public void Reset()
        {
            FirstCode = 0;
            Identifier = 0;
            ThirdCode = 0;
            FourthCode = 0;
            FifthCode = 0;
            SixthCode = 0;

            // New arrays are assigned rather than cleared, so code still holding the old arrays
            // keeps their old contents.
            CharBufferA = new char[4];
            CharBufferB = new char[4];
            CharBufferC = new char[4];
            ShortBuffer = new ushort[2];
            TableBuffer = new ushort[43];
        }
    }

    internal class DecoderStateList
    {
        private readonly List<DecoderState> _dataQueue;

        public DecoderStateList()
        {
            _dataQueue = new List<DecoderState>();
        }

        /// <summary>
        /// Stores dat by reference, not as a copy. The loop removes the first match before
        /// appending, and this is the only way entries are added, so the list holds at most one
        /// state per Identifier. The replaced entry moves to the end: with identifiers [1, 2, 3],
        /// adding 2 gives [1, 3, 2].
        /// </summary>
        public void AddOrReplace(DecoderState dat)
        {
            int pos = 0;
            while (pos < _dataQueue.Count)
            {
                if (_dataQueue[pos].Identifier == dat.Identifier)
                {
                    _dataQueue.RemoveAt(pos);
                    break;
                }
                pos++;
            }
            _dataQueue.Add(dat);
        }
    }
}
