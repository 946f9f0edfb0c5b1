/*
 * Bit flags describing a RalveTro session's active channels and options.
 */
using System;

namespace ObnoTec.Models.Sessions;

/// <summary>
/// Flags may be combined, e.g. Channel1Active | RemoteSwitch gives 1 + 16 = 17.
/// </summary>
[Flags]
public enum RalveTroSessionFlags
{
   Channel1Active = 1 << 0,
   Channel2Active = 1 << 1,
   Channel3Active = 1 << 2,
   Channel4Active = 1 << 3,
   RemoteSwitch = 1 << 4,
   CustomDutyCycle = 1 << 5
}
