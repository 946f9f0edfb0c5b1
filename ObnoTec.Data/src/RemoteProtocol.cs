/*
 * Holds this build's remote protocol version, the lowest peer versions it accepts, and a two-way
 * compatibility test.
 */
namespace ObnoTec
{
    public static class RemoteProtocol
    {
        public const int ProtocolVersion = 2;

        public const int MinSupportedClientProtocolVersion = 2;
        public const int MinSupportedServerProtocolVersion = 2;

        /// <summary>
        /// Both sides must accept each other. For example, local 2 against remote 3 fails if the
        /// remote requires at least 3.
        /// </summary>
        public static bool IsCompatible(int localProtocolVersion, int remoteProtocolVersion, int localMinimumRemoteProtocolVersion, int remoteMinimumLocalProtocolVersion)
        {
            return remoteProtocolVersion >= localMinimumRemoteProtocolVersion && localProtocolVersion >= remoteMinimumLocalProtocolVersion;
        }
    }
}
