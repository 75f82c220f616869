/*
 * Drives the plug-in end to end through the World base class. Each test builds a level with
 * Level(), advances time with Frames() and then reads back what the stubbed engine kept: the
 * floating numbers from Numbers(), totals, children found by path, the log and the events raised
 * on PhotonNetwork. Dummy.Target and Dummy.Ally are the two dummies a level makes, and AllyApi and
 * TargetDummyHit are what other mods call. The network tests set PhotonNetwork.InRoom and
 * IsMasterClient before Level(), and call Level() again after changing the role.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TargetDummy.Tests;

// One short test for each thing the plug-in does, through the plug-in as the loader and the game join it.
public class FeatureTests : World
{
    [Fact]
    public void LoadWritesEverySettingAppliesEveryPatchAndReadsEditedValues()
    {
        var path = Path.Combine(BepInEx.Paths.ConfigPath, "TargetDummy.cfg");
        var text = File.ReadAllText(path);
        // Thirty-one settings, each written with a "## " description line and a "Name = value"
        // line.
        Assert.Equal(31, Regex.Matches(text, @"^## ", RegexOptions.Multiline).Count);
        Assert.Equal(31, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("## Spawn the target dummy.\n# Setting type: Boolean\n# Default value: true\nEnabled = true", text);
        Assert.Equal(11, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("[Info   :TargetDummy] TargetDummy 1.0.0 loaded.", File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log")));

        var edited = Path.Combine(Path.GetTempPath(), "TargetDummy-edited.cfg");
        // Only three values are written here; the last assert in the try block checks that Bind
        // adds the missing settings back to this file.
        File.WriteAllText(edited, "[Placement]\nSideGap = 20\n\n[Ally Dummy]\nEnabled = false\nMaxHealth = 1\n");
        try
        {
            Settings.Bind(new ConfigFile(edited, true));
            // The test expects the edited SideGap of 20 to read back as a SideDistance of 8, and
            // MaxHealth 1 to read back as 2, so Bind limits the values it reads.
            Assert.Equal(8f, Settings.SideDistance.Value);
            Assert.False(Settings.AllyEnabled.Value);
            Assert.Equal(2, Settings.AllyMaxHealth.Value);
            Assert.Contains("## Spawn the target dummy.", File.ReadAllText(edited));
        }
        finally
        {
            // Binds the real file again so that later tests read their settings from it rather
            // than from the deleted temporary file.
            Settings.Bind(new ConfigFile(path, true));
            File.Delete(edited);
        }
    }

    [Fact]
    public void TargetStandsRightOfTheMachineAndAllyLeftOnClearFloor()
    {
        Level();
        var machine = CosmeticShopMachine.instance.transform;
        // Signed distance along the machine's right: positive on its right side, negative on its
        // left.
        float Side(Dummy d) => Vector3.Dot(d.transform.position - machine.position, machine.right);
        Assert.InRange(Side(Dummy.Target), 1.8f, 2f);
        Assert.InRange(Side(Dummy.Ally), -2f, -1.8f);
        // The dummy stands on the floor at 0 and faces the machine's way to within about 2.6
        // degrees, since the cosine must exceed 0.999.
        Assert.Equal(0f, Dummy.Target.transform.position.y, 3);
        Assert.True(Vector3.Dot(Dummy.Target.transform.forward, machine.forward) > 0.999f);
    }

    [Fact]
    public void BuildsTheStandModelAndHitboxes()
    {
        Level();
        var target = Dummy.Target.transform;
        var wood = Child(target, "Base").GetComponent<MeshRenderer>().sharedMaterial.color;
        Assert.Equal(0.45f, wood.r, 3);
        // Worked: 0.7 + 1.9 × 0.8 − 0.6 = 1.62 m for the post, and 0.7 + 1.9 × 0.72 − 0.6 = 1.468
        // m for the crossbar's height.
        Assert.Equal(0.7f + 1.9f * 0.8f - 0.6f, Child(target, "Upper/Post").localScale.y, 3);
        Assert.Equal(0.7f + 1.9f * 0.72f - 0.6f, Child(target, "Upper/Crossbar").localPosition.y, 3);

        var robe = Child(target, "Upper/Robe").GetComponentInChildren<SkinnedMeshRenderer>().bounds;
        // The robe is 1.9 m tall with its bottom at 0.7 m, so its top is at 2.6 m; the droid's
        // lowest mesh sits at 0.9 m.
        Assert.Equal(1.9f, robe.size.y, 2);
        Assert.Equal(2.6f - 1.9f, robe.min.y, 2);
        var droid = Child(Dummy.Ally.transform, "Upper/Droid").GetComponentsInChildren<MeshRenderer>();
        Assert.Equal(2.5f - 1.6f, droid.Min(r => r.bounds.min.y), 2);

        Assert.Equal(1.9f, Child(target, "Hitbox Body").GetComponent<CapsuleCollider>().height, 3);
        // Owns must recognise every stand hitbox as belonging to the target.
        foreach (var box in new[] { "Hitbox Crossbar", "Hitbox Post", "Hitbox Base" })
            Assert.True(Dummy.Target.Owns(Child(target, box).GetComponent<BoxCollider>()));
    }

    [Fact]
    public void AnEnemyZoneHurtsTheTargetOncePerCooldown()
    {
        Level();
        // A 100-damage enemy zone shows as 70 because the robe's 0.3 resistance is applied unless
        // ApplyRobeResistance is off (100 × 0.7). The 4 hit force shows as knockback.
        Zone(ChestOf(Dummy.Target), z => { z.enemyLogic = true; z.enemyDamage = 100; z.enemyDamageCooldown = 1f; z.enemyHitForce = 4f; });
        Frames(0.5f);
        Assert.Equal("70\n<size=45%><color=#9fd8ff>Knockback 4</color></size>", Assert.Single(Numbers()).text);
        // At 1.1 s the 1 s cooldown has run out once, which gives the second hit.
        Frames(0.6f);
        Assert.Contains("(2 hits)", Total(Dummy.Target).text);
    }

    [Fact]
    public void AFastThrownObjectGivesAnImpact()
    {
        Level();
        Throw(Dummy.Target, 12f, 2f);
        Frames(0.3f);
        Assert.Equal("30\n<size=45%><color=#9fd8ff>Impact 240   12.0 m/s</color></size>", Assert.Single(Numbers()).text);
    }

    [Fact]
    public void ANumberRisesAndFadesAndTheTotalFadesAfterThreeSeconds()
    {
        Level();
        Dummy.Target.TargetDummyHit(new[] { 100f, 1f, 0f, 0f });
        var number = Assert.Single(Numbers());
        Assert.Equal("70", number.text);
        float start = number.transform.position.y;
        Frames(1.2f);
        // By 1.2 s the number has risen more than half a metre and begun to fade. By 1.5 s it is
        // destroyed, while the total still shows.
        Assert.True(number.transform.position.y > start + 0.5f);
        Assert.True(number.color.a < 1f);
        Frames(0.3f);
        // Uses == rather than Assert.Null, so a destroyed number compares equal to null the way
        // Unity objects do.
        Assert.True(number == null);
        Assert.Equal("<size=70%>Total</size> 70  <size=60%>(1 hit)</size>", Total(Dummy.Target).text);
        Frames(2.5f);
        // Four seconds after the hit, the total's object has been switched off.
        Assert.False(Total(Dummy.Target).gameObject.activeSelf);
    }

    [Fact]
    public void TheAllyNeverDropsBelowOneAndItsBarShowsHealth()
    {
        Level();
        // 1500 damage against 1000 health stops at 1 and is reported as a hit that would have
        // downed a player. The 5000 heal then fills to 1000 and names the amount offered.
        AllyApi.Hurt(1500, Vector3.forward);
        Assert.Equal(1, AllyApi.Health);
        Assert.Contains("Would have downed a player", Numbers().Last().text);
        AllyApi.Heal(5000, Vector3.zero);
        Assert.Equal(1000, AllyApi.Health);
        Assert.Contains("Full health (of 5,000)", Numbers().Last().text);
        AllyApi.Hurt(250, Vector3.forward);
        Assert.Equal("750 <size=70%>/ 1,000</size>", Child(Dummy.Ally.transform, "Health Bar/Text").GetComponent<TMPro.TextMeshPro>().text);
    }

    [Fact]
    public void OtherModsSeeTheAllyAsATeammate()
    {
        Level();
        // The ally is reached the way mods reach players, by its Photon view id, and the game's
        // PlayerHealth calls move AllyApi.Health: 1000 − 100 = 900, then 900 + 40 = 940.
        var ally = SemiFunc.PlayerAvatarGetFromPhotonID(PseudoPlayer.ViewId);
        Assert.Contains(ally, SemiFunc.PlayerGetList());
        Assert.Equal("Ally Dummy", SemiFunc.PlayerGetName(ally));
        ally.playerHealth.HurtOther(100, Vector3.zero);
        Assert.Equal(900, AllyApi.Health);
        ally.playerHealth.Heal(40);
        Assert.Equal(940, AllyApi.Health);
    }

    [Fact]
    public void AllyApiAndTargetDummyHitServeOtherMods()
    {
        Level();
        Assert.True(AllyApi.Exists);
        Assert.Same(Dummy.Ally.transform, AllyApi.Root);
        Assert.True(AllyApi.IsAllyCollider(Child(AllyApi.Root, "Hitbox Base").GetComponent<Collider>()));
        Assert.False(AllyApi.IsAllyCollider(Child(Dummy.Target.transform, "Hitbox Base").GetComponent<Collider>()));
        AllyApi.Hurt(10, Vector3.forward);
        Assert.False(AllyApi.IsFullHealth);
        // A fifth value in the hit data shows as the knockback figure.
        Dummy.Target.TargetDummyHit(new[] { 50f, 0f, 0f, 1f, 6f });
        Assert.Contains("Knockback 6", Numbers().Last().text);
    }

    [Fact]
    public void TheHostSharesHitsAndAppliesClientRequests()
    {
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
        Level();
        // As host, a hit on the ally is raised as event 151 to the other clients, with the hit
        // kind as the first payload value.
        Dummy.Ally.TargetDummyHit(new[] { 300f, 0f, 0f, 1f });
        var hit = PhotonNetwork.Raised.Single(r => r.Event.Code == 151 && Payload(r.Event)[0] == (byte)HitInfo.Kind.Direct);
        Assert.Equal(ReceiverGroup.Others, hit.Receivers);

        PhotonNetwork.IsMasterClient = false;
        // As a client, replaying that event applies the 300 damage (1000 → 700) and shows -300.
        Level();
        PhotonNetwork.NetworkingClient.OnEvent(hit.Event);
        Assert.Equal(700, AllyApi.Health);
        Assert.Equal("-300", Numbers().Last().text);

        PhotonNetwork.Raised.Clear();
        // A client's heal leaves local health alone and sends one request to the host. Health goes
        // 700 → 750 only once the host handles that request.
        PseudoPlayer.Avatar.playerHealth.Heal(50);
        Assert.Equal(700, AllyApi.Health);
        var request = Assert.Single(PhotonNetwork.Raised);
        Assert.Equal(ReceiverGroup.MasterClient, request.Receivers);
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.NetworkingClient.OnEvent(request.Event);
        Assert.Equal(750, AllyApi.Health);
    }

    [Fact]
    public void TheModelsKeepOnlyVisibleMeshPieces()
    {
        Level();
        var robe = Child(Dummy.Target.transform, "Upper/Robe");
        var cloth = Assert.Single(robe.GetComponentsInChildren<Renderer>());
        // The kept cloth's root bone lies inside the robe, and no EnemyHealth came along with the
        // borrowed model.
        Assert.True(((SkinnedMeshRenderer)cloth).rootBone.IsChildOf(robe));
        Assert.Null(robe.GetComponentInChildren<EnemyHealth>(true));
        Assert.Equal(new[] { "Legs", "Body", "Head" }, Child(Dummy.Ally.transform, "Upper/Droid").GetComponentsInChildren<Renderer>().Select(r => r.name));
        // The log marks each kept piece with + and each dropped piece with -.
        Assert.Contains("  + Robe Cloth [SkinnedMeshRenderer, layer Default]\n  - Map Icon [MeshRenderer, layer Default]", Log);
        Assert.Equal(0.3f, BorrowedModel.RobeDamageResistance);
        Assert.Equal(1.5f, BorrowedModel.RobeObjectHurtMultiplier);
    }

    [Fact]
    public void AHitTipsTheUpperPartAwayAndASpringRightsIt()
    {
        Level();
        var upper = Child(Dummy.Target.transform, "Upper");
        // Damage 200 along +x with knockback 20: within 0.15 s the upper part leans toward +x, and
        // 3 s later it is back within half a degree of upright.
        Dummy.Target.TargetDummyHit(new[] { 200f, 1f, 0f, 0f, 20f });
        Frames(0.15f);
        Assert.True(Vector3.Dot(upper.up, Vector3.right) > 0.02f);
        Frames(3f);
        Assert.True(Quaternion.Angle(upper.localRotation, Quaternion.identity) < 0.5f);
    }
}
