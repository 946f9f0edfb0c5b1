/*
 * Enumerates how a device is attached and which model it is. DeviceType values are explicit ushort
 * numbers, so a new model needs an unused number; 24 and 25 sit beside the other Pro SM models,
 * out of numeric order.
 */
using ObnoTec.Common.Attributes;

namespace ObnoTec;

public enum DeviceKind
{
    Comport = 0,

    Bluetooth = 1,

    Other = 2
}

public enum DeviceType : ushort
{
    Unknown = 0,
    Ets = 1,
    SimplexLegacy = 2,
    SineBravo = 3,
    DuoBravo = 4,
    Neurotech = 5,
    Alpha2E = 6,
    MyoPlus = 7,
    MyoPlus2 = 8,
    MyoPlus4 = 9,
    MyoPlus4Sports = 10,
    MyoPlus1Pro = 11,
    MyoPlus2Pro = 12,
    MyoPlus4Pro = 13,
    MyoPlusProSM = 14,
    MyoPlusPro2SM = 24,
    MyoPlusPro4SM = 25,
    MyoPlus2A = 15,
    MyoPlus4A = 16,
    YarlapDeux = 17,
    IntelectETS1 = 18,
    IntelectETS2 = 19,
    IntelectETS4 = 20,
    Simplex = 21,
    MultiTone = 22,
    [ShowBluetoothIcon]
    RalveTro = 23,
    [ShowBluetoothIcon]
    Dnv4Pro = 26,
    SimplexPro = 27,
    EmgCoach = 28,
    Peritone = 29,
    EmgCoachPro = 30,
    PeritonePro = 31,
    BravoHR = 32,
    BravoLE = 33,
    Magna = 34,
    ST3200 = 35,
    EtsPro = 36,
    SportPro = 37,
    Lanmetra = 38,
    Garritia = 39,
    Mini = 40,
    Dniv = 41,
    Dnii = 42,
    MyoTrac = 43,
    MyoWalk = 44,
    /// <summary>
    /// Values above 10000 keep these non-model entries apart from the model numbers.
    /// </summary>
    UsbStick = 10001,
    EmgSimulator = 10002,
}
