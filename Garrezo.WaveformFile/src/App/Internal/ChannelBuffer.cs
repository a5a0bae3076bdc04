using System;
using System.Linq;
using System.Text;
using System.IO;
using Garrezo.WaveformFile;

namespace App.Internal
{
    /// <summary>
    /// Holds one block of samples for one channel, at most MaxDataBufferSize 16-bit samples, and
    /// the times of its first, current and next sample. Samples are stored as raw bytes, two per
    /// sample, in the byte order BitConverter uses on the running machine.
    /// </summary>
    internal class ChannelBuffer
    {
        public ChannelBuffer()
        {
            // The byte buffer is allocated on the first add, not here, so an unused channel costs
            // no block memory.
            SampleCount = 0;
            DataBuffer = null;
            ChannelDef = new ChannelDefinition();
        }
        /// <summary>
        /// Gets the channel definition.
        /// </summary>
        /// <value>The channel def.</value>
        public ChannelDefinition ChannelDef { get; private set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is written to disk.
        /// </summary>
        public bool IsWrittenToDisk { get; set; }
        /// <summary>
        /// Adds the sample.
        /// </summary>
        /// <param name="sample">The sample.</param>
        public void AddSample(short sample)
        {
            // Callers must check IsFull first; nothing here stops a write past the 8192nd sample.
            if (DataBuffer == null)
            {
                DataBuffer = new byte[MaxDataBufferSize * 2];
            }
            // The first sample after a clear fixes the block's start time at whatever CurrentTime
            // has reached.
            if (SampleCount == 0)
            {
                StartTime = CurrentTime;
            }
            // Offsets are in bytes, so sample n occupies bytes 2n and 2n+1.
            Array.Copy(BitConverter.GetBytes(sample), 0, DataBuffer, SampleCount * 2, 2);
            SampleCount++;
            CurrentTime += ChannelDef.InterSampleSpan;
        }
        /// <summary>
        /// Adds the specified samples.
        /// </summary>
        /// <param name="samples">The samples.</param>
        /// <returns>The number of samples added which might be less than the array length</returns>
        public int AddSamples(short[] samples)
        {
            return AddSamples(samples, 0);
        }
        /// <summary>
        /// Adds the specified samples.
        /// </summary>
        /// <param name="samples">The samples.</param>
        /// <param name="startingOffset">The starting offset.</param>
        /// <returns>The number of samples added.  This may be less than the array length.</returns>
        public int AddSamples(short[] samples, int startingOffset)
        {
            // startingOffset must lie between 0 and samples.Length, or addCount goes negative and
            // the copy fails.
            if (DataBuffer == null)
            {
                DataBuffer = new byte[MaxDataBufferSize * 2];
            }
            if (SampleCount == 0)
            {
                StartTime = CurrentTime;
            }

            // get either the samples left or the number left in the buffer, whichever is smaller 
            int addCount = Math.Min(MaxDataBufferSize - SampleCount, samples.Length - startingOffset);

            // Buffer.BlockCopy counts bytes, not elements, so every count and offset is doubled.
            Buffer.BlockCopy(samples, startingOffset * 2, DataBuffer, SampleCount * 2, addCount * 2);
            SampleCount += addCount;
            // Time advances by span times count in one step, e.g. 100 samples at 10000 ticks each
            // is 1000000 ticks.
            CurrentTime += new TimeSpan(ChannelDef.InterSampleSpan.Ticks * addCount);

            return addCount;
        }
        /// <summary>
        /// Determines whether the buffer is full.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the buffer is full; otherwise, <c>false</c>.
        /// </returns>
        public bool IsFull()
        {
            if (SampleCount >= MaxDataBufferSize)
            {
                return true;
            }

            // Protect against diving by zero
            if (ChannelDef.InterSampleSpan.Ticks == 0)
            {
                throw new InvalidDataException("Invalid channel def - InterSampleSpan must be greater than 0.");
            }

            // A block also closes after about five minutes of signal. At 400000 ticks per sample
            // the limit is 3000000000 / 400000 = 7500, so the block is full at 7501 samples. At
            // 10000 ticks it is 300000, and the 8192 cap governs.
            long maxTicks = new TimeSpan(0, 5, 0).Ticks / ChannelDef.InterSampleSpan.Ticks;
            if (SampleCount > maxTicks)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Gets or sets the data buffer.
        /// </summary>
        /// <value>The data buffer.</value>
        public byte[] DataBuffer { get; private set; }
        /// <summary>
        /// Gets or sets the sample count.
        /// </summary>
        /// <value>The sample count.</value>
        public int SampleCount { get; private set; }
        /// <summary>
        /// Clears the samples.
        /// </summary>
        public void ClearSamples()
        {
            // Only the count is reset. The buffer is reused and CurrentTime is kept, so the next
            // block starts where this one ended.
            SampleCount = 0;
        }
        /// <summary>
        /// Gets or sets the current time.
        /// </summary>
        /// <value>The current time.</value>
        public DateTime CurrentTime { get; private set; }
        /// <summary>
        /// Sets the current time.
        /// </summary>
        /// <param name="newDateTime">The new date time.</param>
        public void SetCurrentTime(DateTime newDateTime)
        {
            CurrentTime = newDateTime;
        }
        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime { get; private set; }
        /// <summary>
        /// Gets the time of the next sample.
        /// </summary>
        public DateTime NextSampleTime
        {
            get
            {
                // This matches CurrentTime unless SetCurrentTime has moved it since the block
                // started.
                return StartTime + TimeSpan.FromTicks(this.SampleCount * this.ChannelDef.InterSampleSpan.Ticks);
            }
        }
        #region Private Member Vars
        private const int MaxDataBufferSize = 8192;
        #endregion
    }
}
