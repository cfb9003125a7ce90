/*
 * Shared networking definitions: the categories an API error is sorted into, multiplayer protocol
 * constants and message type tags, a minimal transport contract for sending and closing, the
 * session role, and the string values a trade offer's status can take.
 */
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using FenleZo.Sim;

namespace FenleZo.Net
{
    public enum ApiErrorKind
    {
        Network,
        Timeout,
        Unauthorized,
        Forbidden,
        NotFound,
        SaveConflict,
        BadRequest,
        Server,
        Parse,
        Cancelled,
        NameTaken,
    }

    public static class MpProtocol
    {
        public const int PROTOCOL_VERSION = 1;
        public const int SNAPSHOT_HZ = 15;
        public const int HOST_PID = 0;
        public const string TO_ALL = "all";

        public const string T_HELLO = "hello";
        public const string T_WELCOME = "welcome";
        public const string T_REJECT = "reject";
        public const string T_INPUT = "input";
        public const string T_ACTION = "action";
        public const string T_SNAPSHOT = "snapshot";
        public const string T_PEER = "peer";
        public const string T_BPS = "bps";
        public const string T_BYE = "bye";
    }

    public interface INetTransport
    {
        void Send(object to, NetMessage msg);
        void Close();
    }

    /// <summary>
    /// None and Client are aliases with the same underlying values as Solo and Guest, so they
    /// compare equal, and a switch naming both a member and its alias will not compile.
    /// </summary>
    public enum NetRole { Solo, Host, Guest, None = Solo, Client = Guest }

    public static class TradeOfferStatus
    {
        public const string Pending = "pending";
        public const string Accepted = "accepted";
        public const string Declined = "declined";
        public const string Cancelled = "cancelled";
    }
}
