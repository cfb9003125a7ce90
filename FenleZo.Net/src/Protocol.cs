/*
 * Message types for networked play. NetMessage carries a type string T plus optional fields; its
 * nullable members can be told apart from zero or false when absent. InputCommand and
 * ActionCommand pair a player id and sequence number with a command or action. FullState holds
 * seed, tick and extra JSON. OutFrame pairs a message with a recipient object.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;

namespace FenleZo.Net
{
    public sealed class InputCommand
    {
        public int Pid;
        public QueuedCmd Cmd;
        public bool Force;
        public int Seq;
    }

    public sealed class ActionCommand
    {
        public int Pid;
        public NetAction Act;
        public int Seq;
    }

    public sealed class FullState
    {
        public int WorldSeed;
        public int Tick;
        public JToken Extra;
    }

    public sealed class NetMessage
    {
        public string T;
        public int? Ver;
        public string Name;
        public int? Pid;
        public FullState Full;
        public string Reason;
        public bool? Joined;
        public InputCommand Input;
        public ActionCommand Action;
        public NetSnapshot Snap;
        public List<Blueprint> Blueprints;
    }

    internal sealed class OutFrame
    {
        public object To;
        public NetMessage Msg;
    }
}
