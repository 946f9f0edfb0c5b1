namespace ObnoTec;

/// <summary>Marks a model that the remote link sends through <see cref="Data.PacketWriter"/>.</summary>
public interface IPacketable : ICommonPacketable
{
}
