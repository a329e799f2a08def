// Stand-in for the OPC UA status code type that the SCADA server's tags carry (the OPC UA
// package is not served here). Only what the engine and the script host stand-in use.
namespace Opc.Ua
{
    /// <summary>
    /// An OPC UA status code: 0 is good, a code with the top bit set is bad.
    /// </summary>
    public struct StatusCode
    {
        public const uint Good = 0x00000000;
        /// <summary>Bad_CommunicationError.</summary>
        public const uint BadCommunicationError = 0x80050000;

        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public static bool IsGood(StatusCode code)
        {
            return (code.Code & 0xC0000000) == 0;
        }

        public static implicit operator StatusCode(uint code)
        {
            return new StatusCode(code);
        }
    }
}
