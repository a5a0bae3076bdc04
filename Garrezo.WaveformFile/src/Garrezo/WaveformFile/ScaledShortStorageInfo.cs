#region Using directives

using System.Linq;

#endregion

namespace Garrezo.WaveformFile
	{
	/// <summary>
	/// Information on how to convert floats to scaled shorts within a <see cref="WaveformFile"/>.
	/// </summary>
	public class ScaledShortStorageInfo : IDataStorageInfo
		{
		#region Fields

		/// <summary>
		/// NegativeInfinity marks the cached scale as stale. Every setter resets it, so the next
		/// read recomputes it.
		/// </summary>
		float _adToEuScale = float.NegativeInfinity;

		short _adLow;
		short _adHigh;
		float _lowScale;
		float _highScale;
		#endregion //fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ScaledShortStorageInfo"/> class.
		/// </summary>
		public ScaledShortStorageInfo()
			{
			AdLow = (short)( short.MinValue + (short)0x0200 ); // not exactly short.MinValue because we want to be able to use the lowest value for a 'do nothing' sample.
			// Defaults are -32256 and 32255, which leaves short.MinValue free as the
			// missing-sample marker.
			AdHigh = (short)( short.MaxValue - (short)0x0200 );
			}
		
		#endregion
		
		#region DataStorageMethod Members

		/// <summary>
		/// How float samples will be stored.
		/// </summary>
		public DataStorageMethod Method { get { return DataStorageMethod.ScaledShorts; } }

		#endregion

		#region Properties

		/// <summary>
		/// The low AD value. Defaults to a little more than <see cref="short.MinValue"/>, which is used for a 'do nothing' sample.
		/// </summary>
		public short AdLow
			{
			get { return _adLow; }
			set 
				{
				_adToEuScale = float.NegativeInfinity;
				_adLow = value; 
				}
			}

		/// <summary>
		/// The high AD value. Defaults to a little less than <see cref="short.MaxValue"/>.
		/// </summary>
		public short AdHigh
			{
			get { return _adHigh; }
			set
				{
				_adToEuScale = float.NegativeInfinity;
				_adHigh = value;
				}
			}

		/// <summary>
		/// Float equivalent in EU of <see cref="AdLow"/>.
		/// </summary>
		public float LowScale
			{
			get { return _lowScale; }
			set
				{
				_adToEuScale = float.NegativeInfinity;
				_lowScale = value;
				}
			}

		/// <summary>
		/// Float equivalent in EU of <see cref="AdHigh"/>.
		/// </summary>
		public float HighScale
			{
			get { return _highScale; }
			set
				{
				_adToEuScale = float.NegativeInfinity;
				_highScale = value;
				}
			}
		float AdToEuScale
			{
			get
				{
				// AdHigh - AdLow is computed as an int, so the span cannot overflow a short.
				// Example: LowScale -10, HighScale 10, default AD range gives 20 / 64511, about
				// 0.00031 EU per count.
				if ( float.IsInfinity( _adToEuScale ) )
					_adToEuScale =  ( HighScale - LowScale ) / (   AdHigh - AdLow ) ;
				return _adToEuScale;
				}
			}
		#endregion
		
		#region Methods

		/// <summary>
		/// Scales (converts) from short (AD) to float (Eu).
		/// </summary>
		/// <param name="value">The input value.</param>
		/// <returns>The output value.</returns>
		public float ScaleValue ( short value )
			{
			// short.MinValue is the missing-sample marker, so it never scales to a number.
			if ( value == short.MinValue )
				return float.NaN;
			else
				return ScaleSample(value);
			}

		/// <summary>
		/// Converts a float (Eu) value to a scaled short (AD).
		/// </summary>
		/// <param name="value">The input value.</param>
		/// <returns>The output value.</returns>
		public short UnscaleValue ( float value )
			{
			// NaN and infinities are stored as the missing-sample marker.
			if ( float.IsNaN( value ) || float.IsInfinity( value ) )
				return short.MinValue;
			else
				{
				// Worked example with the scale above: 0 EU gives 10 / 0.00031 = 32255.5, minus
				// 32256 gives -0.5, plus 0.5 gives AD 0.
				var temp = ( value - LowScale ) / AdToEuScale + AdLow + 0.5;
				if ( temp > short.MaxValue )
					return short.MaxValue;
				// Values outside LowScale..HighScale are clamped to the short limits rather than
				// to AdLow..AdHigh. The floor stops at MinValue + 1 so a real sample never becomes
				// the marker.
				if ( temp < short.MinValue + 1 )
					return short.MinValue + 1;
				return (short)temp;
				}
			}

		/// <summary>
		/// No marker check here, so short.MinValue is scaled like any other value.
		/// </summary>
		internal float ScaleSample( short value )
			{
			return AdToEuScale * ( value - AdLow ) + LowScale;
			}
		#endregion //methods
		}
	}
