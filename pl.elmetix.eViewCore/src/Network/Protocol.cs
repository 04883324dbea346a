/*
 * Shared literals for the line protocol. CaptureQuality builds a line such as "QUALITY 80".
 */
namespace pl.elmetix.eViewCore.Network
{
    public static class Protocol
    {
        public const string Hello = "HELLO";
        public const string RoleSender = "ROLE sender";
        public const string Ping = "PING";
        public const string Pong = "PONG";

        public static string CaptureQuality(int quality) => $"QUALITY {quality}";
    }
}
