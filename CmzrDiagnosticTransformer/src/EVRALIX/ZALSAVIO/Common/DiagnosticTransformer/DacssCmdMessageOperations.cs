namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
   /// <summary>
   /// Targets (the message set carried by a DacssCmdGeneralMessage) and user codes of the general
   /// commands the diagnostic proxy sends. The codes are those the transform controller and
   /// ConfigTransformerBase switch on.
   /// </summary>
   public static class DacssCmdMessageOperations
   {
      public static class MessageTarget
      {
         /// <summary>The controller (router) itself: the Dacss message set.</summary>
         public const uint RouterMessageTarget = 1;

         /// <summary>The transformer: every message set (the command's default set).</summary>
         public const uint TransformerMessageTarget = 7;
      }

      public enum RouterCommand
      {
         RescanUPnPNetwork = 1,
         GetUpnpDeviceInfoXML = 2
      }

      public enum TransformerCommand
      {
         /// <summary>The message text is a device message as a hex string.</summary>
         ReceiveDeviceMessage = 4
      }
   }
}
