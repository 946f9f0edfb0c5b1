using System;

namespace ObnoTec.Communication
{
    /// <summary>GATT identifiers of the ObnoTec Bluetooth LE service. The identifiers the devices use are not in
    /// these sources: these are placeholders (the Bluetooth LE stand-in shares them); set the real ones here.</summary>
    public static class BluetoothLEConstants
    {
        public static readonly Guid ObnotecService = new Guid("a7f30001-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public static readonly Guid ObnotecCharacteristicSendToCentralUuid = new Guid("a7f30002-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public static readonly Guid ObnotecCharacteristicReceiveFromCentralUuid = new Guid("a7f30003-5c1d-4e8b-9b7e-3f0d6c2e1a01");
        public static readonly Guid ObnotecCharacteristicNameUuid = new Guid("a7f30004-5c1d-4e8b-9b7e-3f0d6c2e1a01");
    }
}
