/*
 * Protocol kinds with explicit values 0x00 to 0x0D, grouped into families by blank lines.
 */
namespace ObnoTec.Models;

public enum ProtocolType
{
   OpenDisplay = 0x00,

   Ets = 0x01,
   TemplateTraining = 0x02,
   WorkRestTraining = 0x03,
   WorkRestAssessment = 0x04,

   DeviceControlledEmg = 0x05,
   DeviceControlledEts = 0x06,
   DeviceControlledStim = 0x07,
   Simplex = 0x08,

   /// <summary>
   /// RalveTro variants occupy 0x09 through 0x0D.
   /// </summary>
   RalveTro = 0x09,
   RalveTroEmg = 0x0A,
   RalveTroVms = 0x0B,
   RalveTroEts = 0x0C,
   RalveTroSwallows = 0x0D
}
