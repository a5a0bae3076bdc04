/*
 * Plain data holders for implant and receiver settings. EDemRxInformation groups three 32-bit
 * values that describe one receiver. EDemImplantConfig groups one implant's settings and starts
 * with fixed-size arrays: 8 receiver entries, and 20 entries each for boundaries and deltas. The
 * array properties return and replace the array objects themselves.
 */
using System;

using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{


  public class EDemRxInformation
  {
    public EDemRxInformation () { }

    /// <summary>
    /// Chains to the parameterless constructor, then assigns all three values.
    /// </summary>
    public EDemRxInformation (UInt32 model, UInt32 serial, UInt32 mfgDate)
    : this ()
    {
      Model = model;
      Serial = serial;
      MfgDate = mfgDate;
    }

    public UInt32 Model { get; set; }

    public UInt32 Serial { get; set; }

    public UInt32 MfgDate { get; set; }
  }

  public class EDemImplantConfig
  {
    private UInt64 m_implantId;
    private Byte m_refractorySetting;
    private UInt16 m_uwNumZones;
    /// <summary>
    /// The getter hands out this array itself, so writes through the returned array change this
    /// configuration.
    /// </summary>
    private UInt64[] m_receivers = new UInt64[8];
    /// <summary>
    /// Boundary and delta arrays both start at 20 entries; the zone count is kept separately in
    /// m_uwNumZones.
    /// </summary>
    private UInt16[] m_auwBoundary = new UInt16[20];
    private UInt16[] m_auwDelta = new UInt16[20];

    public EDemImplantConfig () { }
   

    public UInt64 ImplantId
    {
      get { return m_implantId; }
      set { m_implantId = value; }
    }

    public Byte RefractorySetting
    {
      get { return m_refractorySetting; }
      set { m_refractorySetting = value; }
    }

    public UInt64[] Receivers
    {
      get { return m_receivers; }
      set { m_receivers = value; }
    }

    public UInt16 UwNumZones
    {
      get { return m_uwNumZones; }
      set { m_uwNumZones = value; }
    }

    public UInt16[] AuwBoundary
    {
      get { return m_auwBoundary; }
      set { m_auwBoundary = value; }
    }

    public UInt16[] AuwDelta
    {
      get { return m_auwDelta; }
      set { m_auwDelta = value; }
    }

  }

}
