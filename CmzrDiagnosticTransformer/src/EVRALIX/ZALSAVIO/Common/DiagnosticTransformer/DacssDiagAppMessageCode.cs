namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
   /// <summary>
   /// General event codes the diagnostic viewer handles.
   /// </summary>
   public static class DacssDiagAppMessageCode
   {
      /// <summary>
      /// A discovered device; the event's message is the device description XML
      /// (DacssEvtGeneralMessageCode.UpnpDeviceFound, queued by ConfigTransformerBase).
      /// </summary>
      public const short DiagsUpnpDiscRespAvailableEvt = 15210;
   }
}
