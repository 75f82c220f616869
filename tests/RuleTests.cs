/*
 * Checks the rules behind the features, with related cases grouped in each test. It covers where
 * the dummies go and which spots the search rejects, and which zones and thrown objects count and
 * how often. It also covers how numbers are coloured and worded, how the ally's health is clamped
 * and reset, how network events are filtered and who applies them, how the pseudo player is
 * exposed, which model pieces are hidden, and how far hits tip the stand. Settings are changed
 * before Level() so the next level is built with them, and within a test they carry over from one
 * Level() call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace TargetDummy.Tests;

// The rules those features rest on, related cases together.
public class RuleTests : World
{
    /// <summary>
    /// Where the target stands in the test level when nothing blocks it and the right side is
    /// preferred; the placement cases put walls, platforms and ceilings around this spot.
    /// </summary>
    static readonly Vector3 TargetIdeal = new(-1.9f, 0f, 4.7f);

    [Fact]
    public void PlacementSwitches()
    {
        // With the preference off, the sides swap: the target goes to positive x and the ally to
        // negative x.
        Settings.PreferRightSide.Value = false;
        Level();
        Assert.True(Dummy.Target.transform.position.x > 1.8f && Dummy.Ally.transform.position.x < -1.8f);

        Settings.PreferRightSide.Value = true;
        // Outside a shop, OnlyInShop keeps both dummies away. With it off and the target disabled,
        // only the ally comes; with the target back and the ally off, only the target comes.
        Level(shop: false);
        Assert.Empty(Dummy.All);
        Settings.OnlyInShop.Value = false;
        Settings.Enabled.Value = false;
        Level(shop: false);
        Assert.Equal(new[] { Dummy.Ally }, Dummy.All);
        Settings.Enabled.Value = true;
        Settings.AllyEnabled.Value = false;
        Level();
        Assert.Equal(new[] { Dummy.Target }, Dummy.All);

        // Without the search the ideal spot is taken, even inside a wall.
        Settings.AutoPlace.Value = false;
        // The 1 × 4 × 1 box, centred 2 m up, covers the ideal spot from the floor to 4 m.
        Level(before: () => Block(TargetIdeal + Vector3.up * 2f, new Vector3(1f, 4f, 1f)));
        Assert.True(Vector3.Distance(Dummy.Target.transform.position, TargetIdeal) < 0.01f);
    }

    [Fact]
    public void PlacementSearchRejectsBlockedLowOtherLevelAndHiddenSpots()
    {
        // A wall on the ideal spot: the nearest clear spot instead.
        BoxCollider wall = null;
        Level(before: () => wall = Block(TargetIdeal + Vector3.up * 2f, new Vector3(1f, 4f, 1f)));
        var spot = Dummy.Target.transform.position;
        Assert.True(Vector3.Distance(spot, TargetIdeal) > 0.3f);
        // A 1 × 0.5 × 1 box around the base, from about 0.08 m to 0.58 m up, must be clear of the
        // wall.
        Assert.False(wall.bounds.Intersects(new Bounds(spot + Vector3.up * 0.33f, new Vector3(1f, 0.5f, 1f))));
        // The log names why each candidate spot was turned down. The ally also keeps at least 1.7
        // m from the moved target.
        Assert.Contains("base blocked", Log);
        Assert.Contains("on the machine", Log);
        Assert.Contains("next to the other dummy", Log);
        Assert.True(Vector3.Distance(Dummy.Ally.transform.position, spot) >= 1.7f);

        // A platform on the ideal spot is another level.
        Level(before: () => Block(TargetIdeal + Vector3.up * 0.25f, new Vector3(1.6f, 0.5f, 1.6f)));
        Assert.Equal(0f, Dummy.Target.transform.position.y);
        Assert.Contains("different level", Log);

        // A wall between the spot and the machine's front hides it.
        Level(before: () => Block(new Vector3(-1f, 2f, 4.5f), new Vector3(0.1f, 4f, 3f)));
        var eye = Dummy.Target.transform.position + Vector3.up * 1.1f;
        // Layer mask 1 covers only layer 0, Default, and triggers are ignored, so only solid
        // Default geometry can block the line from 1.1 m up to (0, 1.1, 3.8).
        Assert.False(Physics.Linecast(eye, new Vector3(0f, 1.1f, 3.8f), out _, 1, QueryTriggerInteraction.Ignore));
        Assert.Contains("behind a wall", Log);

        // A low ceiling everywhere: in front of the machine, squeezed under it.
        Level(before: () => Block(new Vector3(0f, 2f, 0f), new Vector3(12f, 0.2f, 12f)));
        Assert.True(Vector3.Distance(Dummy.Target.transform.position, new Vector3(-1.2f, 0f, 2.2f)) < 0.01f);
        Assert.Contains("body blocked", Log);
        Assert.Contains("No clear spot beside the gacha machine for the Target Dummy", Log);
        Assert.Contains("Target Dummy built: 1.75 m tall", Log);

        // Never squeezed below 1.6 m.
        Level(before: () => Block(new Vector3(0f, 1.6f, 0f), new Vector3(12f, 0.2f, 12f)));
        // The underside is now at 1.5 m, yet the reported height stays at the 1.6 m minimum.
        Assert.Contains("Target Dummy built: 1.6 m tall", Log);
    }

    [Fact]
    public void ZonesCountOnlyForTheirSideAndObeyCooldowns()
    {
        Level();
        var target = Dummy.Target;
        var push = Zone(ChestOf(target), z => { z.physLogic = true; z.physHitForce = 3f; z.physDamageCooldown = 0f; });
        Zone(ChestOf(target), z => { z.playerLogic = true; z.playerDamage = 50; });
        Zone(ChestOf(Dummy.Ally), z => { z.enemyLogic = true; z.enemyDamage = 50; });
        Zone(ChestOf(Dummy.Ally), z => { z.playerLogic = true; });
        Frames(1f);
        // A zero cooldown hits once; the physics zone pushes without damage, the others don't count.
        var number = Assert.Single(Numbers());
        Assert.StartsWith("0\n<size=45%><color=#9fd8ff>Push   Knockback 3", number.text);
        // A red of 0.75 is the grey colour used for zero damage.
        Assert.Equal(0.75f, number.color.r);
        Assert.Equal(1000, AllyApi.Health);

        // Switched off and on again, it may hit at once.
        push.enabled = false;
        push.enabled = true;
        Frames(0.05f);
        Assert.Contains("(2 hits)", Total(target).text);

        // A kill zone on the ally's side takes the ally only down to 1, and its number reads KILL.
        Zone(ChestOf(Dummy.Ally), z => { z.playerLogic = true; z.playerKill = true; z.playerDamageCooldown = 5f; });
        Frames(0.1f);
        Assert.Equal(1, AllyApi.Health);
        Assert.StartsWith("KILL", Numbers().Last().text);
    }

    [Fact]
    public void SlowAndCartObjectsDontCountAndEachObjectBacksOff()
    {
        Level();
        Throw(Dummy.Target, 1.5f, 2f);
        var inCart = Throw(Dummy.Target, 12f, 2f);
        // The fast throw is marked as in a cart through its private inCart field. Neither it nor
        // the 1.5 m/s throw may produce a number within 1.2 s.
        AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "inCart").SetValue(inCart.GetComponent<PhysGrabObjectImpactDetector>(), true);
        Frames(1.2f);
        Assert.Empty(Numbers());

        // Rising through the whole body at 2.5 m/s, it touches for longer than its back-off.
        var crate = Throw(Dummy.Target, 0f, 1f);
        crate.transform.position = Dummy.Target.transform.position + Vector3.up * 0.7f;
        crate.GetComponent<Rigidbody>().velocity = Vector3.up * 2.5f;
        Frames(0.45f);
        // One hit by 0.45 s and a second by 0.65 s: the crate, still inside the body, hits again
        // once its back-off has run out.
        Assert.Single(Numbers());
        Frames(0.2f);
        Assert.Equal(2, Numbers().Count);
    }

    [Fact]
    public void NumbersColourByDamageBandAndListWhatTheHitHas()
    {
        Level();
        // Reports a direct hit with a 2 s stun and torque 1, and returns the colour of the newest
        // number.
        Color Hit(float damage, float kill = 0f)
        {
            Dummy.Target.Report(new HitInfo { Type = HitInfo.Kind.Direct, Damage = (int)damage, Kill = kill > 0f, Stun = 2f, Torque = 1f });
            return Numbers().Last().color;
        }
        // 100 damage reads 70 after the robe's resistance, which puts it in the yellow band; the
        // detail line shows torque and stun but no knockback.
        Assert.Equal(new Color(1f, 0.9f, 0.3f), Hit(100));
        Assert.Equal("70\n<size=45%><color=#9fd8ff>Torque 1   Stun 2s</color></size>", Numbers().Last().text);
        // With resistance off and force details hidden, damage shows as given: 0 grey, 49 white,
        // 50 yellow, 150 orange, 400 red and plain "400", and a kill pink with the word KILL.
        Settings.ApplyRobeResistance.Value = false;
        Settings.ShowForce.Value = false;
        Assert.Equal(new Color(0.75f, 0.75f, 0.75f), Hit(0));
        Assert.Equal(Color.white, Hit(49));
        Assert.Equal(new Color(1f, 0.9f, 0.3f), Hit(50));
        Assert.Equal(new Color(1f, 0.55f, 0.15f), Hit(150));
        Assert.Equal(new Color(1f, 0.22f, 0.18f), Hit(400));
        Assert.Equal("400", Numbers().Last().text);
        Assert.Equal(new Color(1f, 0.2f, 0.45f), Hit(10, kill: 1f));
        Assert.Equal("KILL", Numbers().Last().text);
    }

    [Fact]
    public void AllyHealthIsClampedCountsWhatTookEffectAndResets()
    {
        // The 5000 start value is limited to the 200 maximum, and AllyResetAfter sets a 1 s reset.
        Settings.AllyMaxHealth.Value = 200;
        Settings.AllyStartHealth.Value = 5000;
        Settings.AllyResetAfter.Value = 1f;
        Level();
        Assert.Equal(200, AllyApi.Health);
        AllyApi.Hurt(15, Vector3.forward);
        AllyApi.Heal(20, Vector3.zero);
        // Worked: 200 − 15 = 185, so the heal of 20 restores only 15, and both the number and the
        // total count the 15 that took effect.
        Assert.Equal("+15\n<size=45%><color=#9fd8ff>Full health (of 20)</color></size>", Numbers().Last().text);
        Assert.Contains("+15", Total(Dummy.Ally).text);
        AllyApi.Heal(20, Vector3.zero);
        // At full health, the whole heal is reported as wasted.
        Assert.Contains("Full health (20 wasted)", Numbers().Last().text);

        AllyApi.Hurt(150, Vector3.forward);
        var fill = Child(Dummy.Ally.transform, "Health Bar/Fill");
        Frames(0.1f);
        // After 150 damage, health is 50, a quarter of 200, yet 0.1 s later the fill is still
        // wider than 1.1 × 0.25, so it eases down rather than jumping.
        Assert.True(fill.localScale.x > 1.1f * 0.25f);
        Frames(1f);
        // One second without hits resets health to the maximum, and a second later the fill is
        // back to its full 1.1.
        Assert.Equal(200, AllyApi.Health);
        Frames(1f);
        Assert.Equal(1.1f, fill.localScale.x, 3);
    }

    [Fact]
    public void TheHostSharesAllyStateEveryThreeSeconds()
    {
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
        Level();
        PhotonNetwork.Raised.Clear();
        // 6.05 s of frames covers the 3 s and 6 s marks, giving exactly two state events.
        Frames(6.05f);
        Assert.Equal(2, PhotonNetwork.Raised.Count(r => Payload(r.Event)[0] == (byte)HitInfo.Kind.State));
    }

    [Fact]
    public void NetIgnoresForeignAndShortPayloadsAndOnlyTheHostAppliesRequestsClamped()
    {
        PhotonNetwork.InRoom = true;
        Level();
        void Deliver(byte code, object data) => PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = code, CustomData = data });
        // A state payload of twenty values: kind in slot 0, dummy kind in 15, health in 16 and
        // maximum in 17.
        float[] State(int health)
        {
            var d = new float[20];
            d[0] = (byte)HitInfo.Kind.State;
            d[15] = (byte)DummyKind.Ally;
            d[16] = health;
            d[17] = 1000;
            return d;
        }
        // A foreign tag, a 19-value array and a bare string are all ignored; only the full tagged
        // state sets health to 400.
        Deliver(151, new object[] { "OTHER", State(400) });
        Deliver(151, new object[] { "TDMY2", State(400).Take(19).ToArray() });
        Deliver(151, "TDMY2");
        Assert.Equal(1000, AllyApi.Health);
        Deliver(151, new object[] { "TDMY2", State(400) });
        Assert.Equal(400, AllyApi.Health);

        var hurt = new object[] { "TDMY2", new[] { (float)HitInfo.Kind.Direct, 1e9f, 0f, 0f, 1f } };
        // A hurt request that reaches a non-host is ignored.
        Deliver(152, hurt);
        Assert.Equal(400, AllyApi.Health);
        PhotonNetwork.IsMasterClient = true;
        // As host, a four-value request is too short and is ignored, and a huge heal stops at the
        // 1000 maximum.
        Deliver(152, new object[] { "TDMY2", new[] { (float)HitInfo.Kind.Heal, 300f, 0f, 0f } });
        Assert.Equal(400, AllyApi.Health);
        Deliver(152, new object[] { "TDMY2", new[] { (float)HitInfo.Kind.Heal, 1e9f, 0f, 0f, 0f } });
        Assert.Equal(1000, AllyApi.Health);
        Deliver(152, new object[] { "TDMY2", new[] { (float)HitInfo.Kind.Heal, -50f, 0f, 0f, 0f } });
        // The huge hurt leaves health at 1, and its number shows -100,000, so request damage is
        // capped at that figure.
        Deliver(152, hurt);
        Assert.Equal(1, AllyApi.Health);
        Assert.Equal("-100,000", Numbers().Last().text.Split('\n')[0]);
    }

    [Fact]
    public void OnlyModsGetThePseudoPlayerAndRealPlayersKeepTheirOwnHealth()
    {
        Level();
        var ally = PseudoPlayer.Avatar;
        // Through Lazy, the list is fetched by framework code rather than by this assembly, and
        // only the real player comes back; fetched directly, the list also holds the pseudo
        // player.
        var player = Assert.Single(new Lazy<List<PlayerAvatar>>(SemiFunc.PlayerGetList).Value);
        Assert.NotSame(ally, player);
        Assert.Equal(2, SemiFunc.PlayerGetList().Count);
        Assert.Equal("Player", SemiFunc.PlayerGetName(player));

        var health = AccessTools.Field(typeof(PlayerHealth), "health");
        // The real player starts at 100: 100 − 30 + 10 = 80, and the ally is untouched.
        player.playerHealth.Hurt(30);
        player.playerHealth.HealOther(10);
        Assert.Equal(80, health.GetValue(player.playerHealth));
        Assert.Equal(1000, AllyApi.Health);
        // The pseudo player's own health field holds the ally's 1000 and moves with it, reaching
        // 970 after 30 damage.
        Assert.Equal(1000, health.GetValue(ally.playerHealth));
        ally.playerHealth.Hurt(30);
        Assert.Equal(970, health.GetValue(ally.playerHealth));

        // Its vision point stays on the camera's side of the body, at chest height.
        var chest = Dummy.Ally.Chest.position;
        var vision = ally.PlayerVisionTarget.VisionTransform.position;
        var toCamera = Camera.main.transform.position - chest;
        toCamera.y = 0f;
        // Only the horizontal direction to the camera is compared, so the vision point must lie on
        // the camera's side of the chest, at chest height.
        Assert.True(Vector3.Dot(vision - chest, toCamera) > 0f);
        Assert.Equal(chest.y, vision.y, 3);

        // A client asks the host instead.
        PhotonNetwork.InRoom = true;
        // Not the host: damage from 1 m to the chest's +x side becomes a request with direction -1
        // along x, and local health stays at 970.
        ally.playerHealth.HurtOther(30, chest + Vector3.right);
        var request = Assert.Single(PhotonNetwork.Raised);
        Assert.Equal(ReceiverGroup.MasterClient, request.Receivers);
        Assert.Equal(new[] { (float)HitInfo.Kind.Direct, 30f, -1f, 0f, 0f }, Payload(request.Event));
        Assert.Equal(970, AllyApi.Health);
    }

    [Fact]
    public void HiddenAndUnloggedModelPieces()
    {
        // Entries are trimmed and matched without case, and the empty entry after the comma is
        // ignored, so " head ," hides only Head. Hiding the robe's only piece drops the robe,
        // while the post stays.
        Settings.HideRobeParts.Value = "Cloth";
        Settings.HideDroidParts.Value = " head ,";
        Settings.LogRobeParts.Value = false;
        Level();
        Assert.Null(Child(Dummy.Target.transform, "Upper/Robe"));
        Assert.NotNull(Child(Dummy.Target.transform, "Upper/Post"));
        Assert.Contains("The Robe has no visible meshes; the dummy will be just the stand.", Log);
        Assert.Equal(new[] { "Legs", "Body" }, Child(Dummy.Ally.transform, "Upper/Droid").GetComponentsInChildren<Renderer>().Select(r => r.name));
        Assert.DoesNotContain("pieces from", Log);
    }

    [Fact]
    public void StrongerHitsTipMoreAndHealsOrNoWobbleNeverTip()
    {
        Level();
        // Applies the hit and steps 20 frames while tracking the largest tilt of Upper, then waits
        // 3 s so the next hit starts from upright.
        float Peak(Dummy d, Action hit)
        {
            hit();
            float peak = 0f;
            for (int i = 0; i < 20; i++)
            {
                Engine.Step();
                peak = Mathf.Max(peak, Quaternion.Angle(Child(d.transform, "Upper").localRotation, Quaternion.identity));
            }
            Frames(3f);
            return peak;
        }
        float weak = Peak(Dummy.Target, () => Dummy.Target.TargetDummyHit(new[] { 20f, 1f, 0f, 0f }));
        float strong = Peak(Dummy.Target, () => Dummy.Target.TargetDummyHit(new[] { 400f, 1f, 0f, 0f }));
        // Damage 400 must tip more than twice as far as 20, and 20 must still tip more than 0.2
        // degrees.
        Assert.True(strong > weak * 2f && weak > 0.2f);
        // A heal, and any hit once Wobble is 0, leaves the upper part exactly upright.
        Assert.Equal(0f, Peak(Dummy.Ally, () => AllyApi.Heal(10, Vector3.right * 5f)));
        Settings.Wobble.Value = 0f;
        Assert.Equal(0f, Peak(Dummy.Target, () => Dummy.Target.TargetDummyHit(new[] { 400f, 1f, 0f, 0f })));
    }
}
