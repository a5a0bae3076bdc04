/*
 * Converts a block of 16-bit samples into floats, using the scale from the ScaledShortStorageInfo
 * given at construction.
 */
#region Using directives

using System;

using Garrezo.WaveformFile;

#endregion

namespace App.Internal
	{
	class ScaledShortConverter: IBlockCopier
		{
		readonly ScaledShortStorageInfo info;
		#region constructors

		public ScaledShortConverter( ScaledShortStorageInfo info )
			{
			this.info = info;
			}
		
		#endregion

		public unsafe void CopyBlock(IntPtr sourceBytes, int sourceLength, IntPtr targetBytes, int targetLength )
			{
			short* sourcePtr = (short*)sourceBytes.ToPointer();
			float* targetPtr = (float*)targetBytes.ToPointer();

			// Both lengths are in bytes, and the loop stops when either buffer runs out: 10 source
			// bytes and 12 target bytes convert 3 samples.
			for (int i = 0; ((i * 2) < sourceLength) && ((i * 4) < targetLength); i++)
				{
				targetPtr[i] = info.ScaleValue( sourcePtr[i] ) ;
				}
			}
		}
	}
