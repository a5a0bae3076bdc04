using System.Linq;

namespace Garrezo.License
{
	/// <summary>
	/// Provides a mechanism to compare each option in a license to a particular option that some code is checking.
	/// </summary>
	public enum LicenseOption
	{
		// These are the option keywords that must appear in the installed license file for the installed license
		// to allow the user to run Garrezo.

		Unused2,
		/// <summary>
		/// App.P3.
		/// </summary>
		AppP3,
		/// <summary>
		/// App.Smt
		/// </summary>
		Dead_AppSmt,
		/// <summary>
		/// DataSecurity.
		/// </summary>
		DataSecurity,
		/// <summary>
		/// Replay Only mode
		/// </summary>
		ReplayOnly,
		/// <summary>
		/// Channel.008.
		/// </summary>
		Channel_008,
		/// <summary>
		/// Channel.016.
		/// </summary>
		Channel_016,
		/// <summary>
		/// Channel.032.
		/// </summary>
		Channel_032,
		/// <summary>
		/// Channel.064.
		/// </summary>
		Channel_064,
		/// <summary>
		/// Channel.128.
		/// </summary>
		Channel_128,
		/// <summary>
		/// CRS.400W
		/// </summary>
		CRS400W,
		/// <summary>
		/// CRS.800W
		/// </summary>
		CRS800W,
		/// <summary>
		/// Study.
		/// </summary>
		Dead_Study,
		/// <summary>
		/// OpenART.
		/// </summary>
		OpenART,
		/// <summary>
		/// Review.
		/// </summary>
		Review,
		/// <summary>
		/// Review.Only.
		/// </summary>
		ReviewOnly,
		/// <summary>
		/// Summary.
		/// </summary>
		Summary,
		/// <summary>
		/// EmailAlert.
		/// </summary>
		EmailAlert,
		/// <summary>
		/// Wand.
		/// </summary>
		Wand,
		/// <summary>
		/// JET 4 Devices.
		/// </summary>
		JET_04_Devices,	// The specified number of JET devices is authorized.
		/// <summary>
		/// JET 8 Devices.
		/// </summary>
		JET_08_Devices,
		/// <summary>
		/// JET 12 Devices.
		/// </summary>
		JET_12_Devices,
		/// <summary>
		/// JET 16 Devices.
		/// </summary>
		JET_16_Devices,
		/// <summary>
		/// VivoMetrics. No longer used.
		/// </summary>
		Dead_VivoMetrics,
		/// <summary>
		/// Templates.
		/// </summary>
		Templates,
		/// <summary>
		/// EMM.
		/// </summary>
		Video,
		/// <summary>
		/// 4 OpenART Devices.
		/// </summary>
		OpenART_04_Devices,	// The specified number of OpenART devices is authorized.
		/// <summary>
		/// 8 OpenART Devices.
		/// </summary>
		OpenART_08_Devices,
		/// <summary>
		/// 16 OpenART Devices.
		/// </summary>
		OpenART_16_Devices,
		/// <summary>
		/// Reporting.
		/// </summary>
		Reporting,
		/// <summary>
		/// RemoteConnect must be in your license file for you to use the Remote Connect capabilities of Garrezo.
		/// </summary>
		RemoteConnect,
		/// <summary>
		/// Members carry no explicit values, so each one's number is its position in this list,
		/// starting at zero for Unused2. Unused3 and Unused4 hold their places so that
		/// RemoteConnect and every member after them keep the numbers they already have; any stored
		/// or compared numeric value depends on that. Removing, inserting or reordering a member
		/// above the end shifts every later value, so new options are only added after
		/// Advance_Search. For the same reason the Dead_ members stay in the list rather than being
		/// deleted.
		/// </summary>
		Unused3,
		/// <summary>
		/// Holds a place in the numbering like Unused3; removing it moves TruSense_04_Devices and
		/// all later members down by one.
		/// </summary>
		Unused4,
		/// <summary>
		/// 4 TruSense Devices.
		/// </summary>
		TruSense_04_Devices,	// The specified number of TruSense devices is authorized.
		/// <summary>
		/// 8 TruSense Devices.
		/// </summary>
		TruSense_08_Devices,
		/// <summary>
		/// 12 TruSense Devices.
		/// </summary>
		TruSense_12_Devices,
		/// <summary>
		/// 16 TruSense Devices.
		/// </summary>
		TruSense_16_Devices,
		/// <summary>
		/// 1 Has one TruSense Device.
		/// </summary>
		TruSense_01_Device,
		/// <summary>
		/// Has the OpSys service in session, which is needed to use a newer JET device.
		/// </summary>
		OpSys,
		/// <summary>
		/// Acq16 is used with the SurgiView C-Mounted PC.
		/// </summary>
		Acq16,
		/// <summary>
		/// Acq7700 means that the license file came from the 7700 computer.
		/// </summary>
		Acq7700,
		/// <summary>
		/// Sea.
		/// </summary>
		Sea,
		/// <summary>
		/// This license is a local-only version of some cloud protection software.
		/// </summary>
		SubscriptionLicense,
		/// <summary>
		/// 12 OpenART Devices.
		/// </summary>
		OpenART_12_Devices,
		/// <summary>
		/// Advanced Search.
		/// </summary>
		Advance_Search
	}
}
