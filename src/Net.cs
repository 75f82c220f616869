/*
 * Carries dummy hits between players over Photon events. The host calls SendHit, which shows the
 * hit locally and, in multiplayer, raises a reliable event to everyone else as a tagged array of
 * 20 floats. OnEvent unpacks the same layout and shows it. Other players ask the host to hurt or
 * heal the shared Ally Dummy through Request, and OnEvent routes that to OnRequest on the host.
 * Init must run to hook OnEvent into the client.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TargetDummy
{
    internal static class Net
    {
        const byte EventCode = 151;     // the host reports a dummy hit to everyone
        const byte RequestCode = 152;   // anyone asks the host to do something to the shared Ally Dummy
        const string Tag = "TDMY2";

        // Listens globally for the dummy events.
        internal static void Init()
        {
            try { PhotonNetwork.NetworkingClient.EventReceived += OnEvent; }
            catch (System.Exception e)
            { Plugin.Log.LogError($"Couldn't listen for dummy hits; multiplayer numbers won't show: {e}"); }
        }

        internal static void SendHit(HitInfo h)   // host only
        {
            // In single player nothing is sent; the hit is only shown.
            if (!SemiFunc.IsMultiplayer()) { Show(h); return; }

            // The index order here must match OnEvent; booleans travel as 1 or 0 and enums as
            // their byte value.
            var data = new float[]
            {
                (byte)h.Type, h.Point.x, h.Point.y, h.Point.z, h.Direction.x, h.Direction.y, h.Direction.z,
                h.Damage, h.Kill ? 1f : 0f, h.Knockback, h.Torque, h.Stun, h.Freeze, h.ImpactForce, h.Speed,
                (byte)h.Dummy, h.Health, h.MaxHealth, h.Effective, h.WouldDie ? 1f : 0f
            };
            // Others excludes the sender, so the host shows its own copy first.
            Show(h);
            try
            {
                PhotonNetwork.RaiseEvent(EventCode, new object[] { Tag, data },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Sending a dummy hit failed: " + e.Message); }
        }

        // Anyone but the host asks it to do something to the shared Ally Dummy.
        internal static void Request(HitInfo.Kind type, int amount, Vector3 direction)
        {
            try
            {
                // The payload layout is kind, amount, then direction x, y, z.
                PhotonNetwork.RaiseEvent(RequestCode, new object[] { Tag, new float[] { (byte)type, amount, direction.x, direction.y, direction.z } },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Asking the host to update the Ally Dummy failed: " + e.Message); }
        }

        static void OnRequest(EventData e)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Dummy.Ally == null) return;
            if (!(e.CustomData is object[] data) || data.Length < 2 || data[0] as string != Tag
                || !(data[1] is float[] d) || d.Length < 5) return;
            // The amount is rounded and clamped to 0..100000 before use.
            int amount = Mathf.Clamp(Mathf.RoundToInt(d[1]), 0, 100000);
            if (Settings.DebugLog.Value)
                Plugin.Log.LogInfo($"Ally Dummy: player {e.Sender} asks for {(HitInfo.Kind)(byte)d[0]} {amount}.");
            // A heal lands one unit in front of the chest; every other kind is passed on as a hit
            // of that amount along the sent direction.
            if ((HitInfo.Kind)(byte)d[0] == HitInfo.Kind.Heal)
                Dummy.Ally.HostHeal(amount, Dummy.Ally.Chest.position + Dummy.Ally.transform.forward);
            else
                Dummy.Ally.TargetDummyHit(new[] { (float)amount, d[2], d[3], d[4] });
        }

        static void OnEvent(EventData e)
        {
            // Requests share this hook and are handed off before any hit parsing.
            if (e.Code == RequestCode) { OnRequest(e); return; }
            if (e.Code != EventCode) return;
            if (!(e.CustomData is object[] data) || data.Length < 2 || data[0] as string != Tag) return;
            // Short or mistagged payloads are ignored.
            if (!(data[1] is float[] d) || d.Length < 20) return;
            // Values above 0.5 read as true for Kill and WouldDie, and counts are rounded back to
            // integers.
            var h = new HitInfo
            {
                Type = (HitInfo.Kind)(byte)d[0],
                Point = new Vector3(d[1], d[2], d[3]),
                Direction = new Vector3(d[4], d[5], d[6]),
                Damage = Mathf.RoundToInt(d[7]),
                Kill = d[8] > 0.5f,
                Knockback = d[9],
                Torque = d[10],
                Stun = d[11],
                Freeze = d[12],
                ImpactForce = d[13],
                Speed = d[14],
                Dummy = (DummyKind)(byte)d[15],
                Health = Mathf.RoundToInt(d[16]),
                MaxHealth = Mathf.RoundToInt(d[17]),
                Effective = Mathf.RoundToInt(d[18]),
                WouldDie = d[19] > 0.5f
            };
            // State updates are shown but not logged.
            if (Settings.DebugLog.Value && h.Type != HitInfo.Kind.State)
                Plugin.Log.LogInfo($"Received a {h.Dummy} Dummy {h.Type} from the host.");
            Show(h);
        }

        static void Show(HitInfo h)
        {
            // When Dummy.Get finds no such dummy, the hit is dropped.
            try { Dummy.Get(h.Dummy)?.Show(h); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Showing a dummy hit failed: {e}"); }
        }
    }
}
