namespace ObnoTec;

/// <summary>Marks a type that the remote link sends as a packet.</summary>
public interface ICommonPacketable
{
}
