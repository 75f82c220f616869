// Stand-in for Photon (ExitGames.Client.Photon, Photon.Pun, Photon.Realtime): no server; what is raised is
// kept with its receivers, for the host side to deliver as the server would. Only the called members.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event System.Action<EventData> EventReceived;
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private int viewIdField;
        public int ViewID { get => viewIdField; set => viewIdField = value; }
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static int LocalActorNumber { get; set; } = 1;
        public static List<(EventData Event, ReceiverGroup Receivers)> Raised { get; } = new();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Even with ReceiverGroup.All, the sender's own EventReceived handlers are not called
            // here. Photon also delivers such an event back to the sender.
            if (!InRoom) return false;
            Raised.Add((new EventData { Code = eventCode, Sender = LocalActorNumber, CustomData = eventContent }, raiseEventOptions.Receivers));
            return true;
        }
    }
}
