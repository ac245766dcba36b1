// Stand-in for the game the plug-in runs in: its players, the match and its levels, the simulation tick, input,
// abilities and the Steam parts it talks through. A plain stand-in, not the game: only the members the plug-in
// calls and what the start and the jobs need (a few platforms a level, slimes that walk, jump, fall and die in the
// water, abilities whose timers count up). StandInGame.Load is the start's way in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BoplFixedMath;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum CauseOfDeath { None, Drowned }
public enum LevelType { land, space }
public static class Constants { public static LevelType leveltype; }
public static class SceneBounds { public static Fix WaterHeight = (Fix)(-10L); }
public static class GameTime { public static readonly Fix FixedTimeStep = Fix.One / (Fix)60L; }

public class Player
{
    public sealed class InputProfile
    {
        public bool startButton_IS_DOWN, selectButton_IS_DOWN, jumpButton_IS_DOWN;
        public bool firstAbilityButton_IS_DOWN, secondAbilityButton_IS_DOWN, thirdAbilityButton_IS_DOWN;
        public byte joystickAngle;
        public bool w, a, s, d;

        public static byte JoyStickAngleByteFromVector(Vec2 v)
        {
            double turn = Math.Atan2((double)v.y, (double)v.x) / (2 * Math.PI);
            return (byte)((int)Math.Round(turn * 256) & 255);
        }
    }

    public int Id;
    public int Team;
    public bool IsLocalPlayer;
    public bool IsAlive = true;
    public Fix Scale = Fix.One;
    public List<GameObject> Abilities = new List<GameObject>();
    public Material Color;
    public InputProfile inputProfile = new InputProfile();
    public SlimeController slime;
    public Vec2 Position => slime != null ? slime.body.position : Vec2.zero;

    public void ForceSetInputProfile(bool startDown, bool selectDown, bool jumpDown, bool firstDown, bool secondDown,
        bool thirdDown, byte joystickAngle, bool w, bool a, bool s, bool d)
    {
        inputProfile = new InputProfile
        {
            startButton_IS_DOWN = startDown, selectButton_IS_DOWN = selectDown, jumpButton_IS_DOWN = jumpDown,
            firstAbilityButton_IS_DOWN = firstDown, secondAbilityButton_IS_DOWN = secondDown, thirdAbilityButton_IS_DOWN = thirdDown,
            joystickAngle = joystickAngle, w = w, a = a, s = s, d = d
        };
    }
}

public class PlayerHandler
{
    private static PlayerHandler instance;
    internal readonly List<Player> lobby = new List<Player>();
    private readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() => instance;
    internal static void Make() { instance = new PlayerHandler(); }
    public List<Player> PlayerList() => players;
    public Player GetPlayer(int id) => players.FirstOrDefault(p => p.Id == id);
    public void AddPlayer(Player p) { players.Add(p); }
    internal void NewMatch() { players.Clear(); players.AddRange(lobby); }
}

public static class GameLobby { public static bool isOnlineGame; }

public static class GameSession
{
    public static bool inMenus = true;
    private static byte level;
    public static byte CurrentLevel() => level;
    public static void SetCurrentLevel(byte l) { level = l; }
}

public static class GameSessionHandler
{
    // Builds the level GameSession holds: a ground, two ledges and a higher step, one slime a lobby player.
    public static void LoadNextLevelScene()
    {
        Updater.PreLevelLoad();
        int level = GameSession.CurrentLevel();
        SceneManager.LoadScene(6 + level);
        Constants.leveltype = (level >= 33 && level <= 38) || (level >= 58 && level <= 63) ? LevelType.space : LevelType.land;
        Platform((Fix)0L, (Fix)(-3L), (Fix)16L, Fix.One);
        Platform((Fix)(-9L), (Fix)3L, (Fix)3L, (Fix)0.4);
        Platform((Fix)9L, (Fix)3L, (Fix)3L, (Fix)0.4);
        Platform((Fix)(long)(level % 5 - 2), (Fix)(long)(7 + level % 3), (Fix)2L, (Fix)0.4);
        PlayerHandler handler = PlayerHandler.Get();
        handler.NewMatch();
        List<Player> all = handler.PlayerList();
        for (int i = 0; i < all.Count; i++)
        {
            all[i].IsAlive = true;
            SpawnSlime(all[i], new Vec2((Fix)(long)(-6 + 12 * i / Math.Max(1, all.Count - 1)), Fix.Zero));
        }
        GameSession.inMenus = false;
        Debug.Log("level " + level + " loaded");
    }

    private static void Platform(Fix x, Fix y, Fix halfWidth, Fix halfHeight)
    {
        GameObject g = new GameObject("Platform") { layer = LayerMask.NameToLayer("wall") };
        g.AddComponent<FixTransform>();
        DPhysicsRoundedRect r = g.AddComponent<DPhysicsRoundedRect>();
        r.position = new Vec2(x, y);
        r.halfSize = new Vec2(halfWidth, halfHeight);
        g.AddComponent<StickyRoundedRectangle>();
    }

    // A slime for the player, at a point, with an instance of each of the player's abilities.
    public static SlimeController SpawnSlime(Player p, Vec2 at)
    {
        GameObject g = new GameObject("Slime " + p.Id) { layer = LayerMask.NameToLayer("Player") };
        g.AddComponent<FixTransform>();
        g.AddComponent<BoplBody>().position = at;
        g.AddComponent<PlayerPhysics>();
        g.AddComponent<SlimeController_CollisionDetection>();
        SlimeController s = g.AddComponent<SlimeController>();
        s.playerNumber = p.Id;
        foreach (GameObject prefab in p.Abilities)
            s.abilities.Add(UnityEngine.Object.Instantiate(prefab).GetComponent<AbilityMonoBehaviour>());
        p.slime = s;
        return s;
    }
}

public class PlayerPhysics : GameBehaviour
{
    internal StickyRoundedRectangle ground;
    public bool IsGrounded() => ground != null;
    public StickyRoundedRectangle getAttachedGround() => ground;
}

public class SlimeController : GameBehaviour
{
    public int playerNumber;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    private Fix[] abilityCooldownTimers = { (Fix)99L, (Fix)99L, (Fix)99L };
    public BoplBody body => GetComponent<BoplBody>();
    public PlayerPhysics playerPhysics => GetComponent<PlayerPhysics>();
    public SlimeController_CollisionDetection GetPlayerCollision() => GetComponent<SlimeController_CollisionDetection>();

    private static readonly Fix Speed = (Fix)8L, Acceleration = (Fix)60L, JumpSpeed = (Fix)19L;

    // One simulation step of this slime: its player's input, its body, its abilities, the water.
    internal void Step(Player p, Fix dt)
    {
        Player.InputProfile input = p.inputProfile;
        BoplBody b = body;
        b.radius = (Fix)0.76 * p.Scale;
        Fix want = (Fix)(long)((input.d ? 1 : 0) - (input.a ? 1 : 0)) * Speed;
        b.velocity.x = b.velocity.x + Fix.Clamp(want - b.velocity.x, -Acceleration * dt, Acceleration * dt);
        if (input.jumpButton_IS_DOWN && playerPhysics.IsGrounded()) b.velocity.y = JumpSpeed;
        playerPhysics.ground = b.Step(dt);
        bool[] pressed = { input.firstAbilityButton_IS_DOWN, input.secondAbilityButton_IS_DOWN, input.thirdAbilityButton_IS_DOWN };
        for (int i = 0; i < abilityCooldownTimers.Length; i++)
        {
            abilityCooldownTimers[i] += dt;
            if (!pressed[i] || i >= abilities.Count || abilities[i] == null || abilityCooldownTimers[i] < abilities[i].GetCooldown()) continue;
            abilityCooldownTimers[i] = Fix.Zero;
            // Abilities in this stub only log that they were used and have no effect on the match,
            // unlike the game's, where using one acts.
            Debug.Log("player " + p.Id + " uses " + abilities[i].name.Replace("(Clone)", ""));
        }
        if (Constants.leveltype != LevelType.space && b.position.y < SceneBounds.WaterHeight)
            GetPlayerCollision().killPlayer(0, true, true, CauseOfDeath.Drowned);
    }
}

public class SlimeController_CollisionDetection : GameBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void killPlayer(int idOfKiller, bool spawnParticles, bool affectScore, CauseOfDeath causeOfDeath)
    {
        Player p = PlayerHandler.Get()?.GetPlayer(GetComponent<SlimeController>().playerNumber);
        if (p == null || !p.IsAlive) return;
        p.IsAlive = false;
        gameObject.SetActive(false);
        Debug.Log("player " + p.Id + " died (" + causeOfDeath + ")");
    }
}

public class AbilityMonoBehaviour : GameBehaviour
{
    public Fix cooldown = Fix.One;
    public Fix GetCooldown() => cooldown;
}

public class Teleport : AbilityMonoBehaviour { }
public class GunTransform : AbilityMonoBehaviour { }
public class MagnetGun : AbilityMonoBehaviour { }
public class BowTransform : AbilityMonoBehaviour { }
public class SparkShot : AbilityMonoBehaviour { }
public class UseOrb : AbilityMonoBehaviour { }
public class ThrowItem2 : AbilityMonoBehaviour { }
public class ThrowItem : AbilityMonoBehaviour { }
public class ThrowFireball : AbilityMonoBehaviour { }
public class Beam : AbilityMonoBehaviour { }
public class Dash : AbilityMonoBehaviour { }
public class BounceBall : AbilityMonoBehaviour { }
public class Roll : AbilityMonoBehaviour { }
public class Drill : AbilityMonoBehaviour { }
public class MeteorSmash : AbilityMonoBehaviour { }
public class MachoThrow2 : AbilityMonoBehaviour { }
public class CastSpell : AbilityMonoBehaviour { }
public class Katana : AbilityMonoBehaviour { }
public class PlatformTransform : AbilityMonoBehaviour { }
public class ControlPlatform : AbilityMonoBehaviour { }
public class BlackHoleClap : AbilityMonoBehaviour { }

public struct NamedSprite { public string name; public Sprite sprite; public GameObject associatedGameObject; }
public class NamedSpriteList { public List<NamedSprite> sprites = new List<NamedSprite>(); }

public class SteamConnection
{
    public SteamId id;
    public string steamName;
    public Connection connection;
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public NamedSpriteList abilityIcons = new NamedSpriteList();
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
}

// Hands each received message to OnMessage, as the game's socket does.
public class SteamSocket : MonoBehaviour
{
    private void Update()
    {
        foreach ((int port, byte[] data) in Loopback.Receive())
        {
            SteamConnection from = SteamManager.instance.connectedPlayers.Find(c => c.connection.Port == port);
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { OnMessage(new NetIdentity { SteamId = from != null ? from.id : new SteamId { Value = (ulong)port } }, h.AddrOfPinnedObject(), data.Length); }
            finally { h.Free(); }
        }
    }

    // The game's own traffic, which the stand-in does not play.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMessage(NetIdentity identity, IntPtr data, int size) { }
}

public class InputUpdater : MonoBehaviour
{
    private Player.InputProfile inputProfile = new Player.InputProfile();

    // Hands the local player what was read, then reads the keyboard and mouse for the next frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player local = PlayerHandler.Get()?.PlayerList().FirstOrDefault(p => p.IsLocalPlayer);
        if (local != null) local.inputProfile = inputProfile;
        inputProfile = new Player.InputProfile
        {
            w = Input.GetKey(KeyCode.UpArrow), jumpButton_IS_DOWN = Input.GetKey(KeyCode.UpArrow),
            a = Input.GetKey(KeyCode.LeftArrow), s = Input.GetKey(KeyCode.DownArrow), d = Input.GetKey(KeyCode.RightArrow),
            firstAbilityButton_IS_DOWN = Input.GetMouseButton(0), secondAbilityButton_IS_DOWN = Input.GetMouseButton(1),
            thirdAbilityButton_IS_DOWN = Input.GetMouseButton(2)
        };
    }
}

public class Updater : MonoBehaviour
{
    public static long SimulationTicks;
    private static uint rng = 12345;

    private void Update() { if (!GameSession.inMenus) TickSimulation(); }

    public static int RandomInt(int min, int max)
    {
        rng = rng * 1664525u + 1013904223u;
        return min + (int)((rng >> 8) % (uint)Math.Max(1, max - min));
    }

    // One fixed step of the match.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation()
    {
        Fix dt = GameTime.FixedTimeStep;
        PlayerHandler handler = PlayerHandler.Get();
        foreach (SlimeController s in UnityEngine.Object.FindObjectsOfType<SlimeController>().OrderBy(x => x.playerNumber))
        {
            Player p = handler.GetPlayer(s.playerNumber);
            if (p != null && p.IsAlive) s.Step(p, dt);
        }
        foreach (BoplBody b in UnityEngine.Object.FindObjectsOfType<BoplBody>())
            if (b.GetComponent<SlimeController>() == null) b.Step(dt);
        SimulationTicks++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad() { }
}

public static class StandInGame
{
    private static readonly (string name, Type kind, double cooldown)[] AbilityTable =
    {
        ("Dash", typeof(Dash), 1.5), ("Gun", typeof(GunTransform), 1), ("Bow", typeof(BowTransform), 1.2),
        ("Grenade", typeof(ThrowItem2), 2), ("Beam", typeof(Beam), 3), ("Rock", typeof(BounceBall), 2.5),
        ("Roll", typeof(Roll), 2), ("Drill", typeof(Drill), 2.5), ("Meteor", typeof(MeteorSmash), 2),
        ("Teleport", typeof(Teleport), 2), ("Spark", typeof(SparkShot), 1.5), ("Orb", typeof(UseOrb), 2),
        ("Fireball", typeof(ThrowFireball), 1.5), ("Magnet", typeof(MagnetGun), 2), ("Macho", typeof(MachoThrow2), 3),
        ("Spell", typeof(CastSpell), 3), ("Katana", typeof(Katana), 1), ("Platform", typeof(PlatformTransform), 3),
        ("Control", typeof(ControlPlatform), 3), ("Black Hole", typeof(BlackHoleClap), 4), ("Throw", typeof(ThrowItem), 2),
    };

    private static readonly Color[] Colors =
        { new Color(1, 0.2f, 0.2f), new Color(0.2f, 0.4f, 1), new Color(0.3f, 0.9f, 0.3f), new Color(1, 0.9f, 0.2f) };

    // The game in its menus with a lobby of players; localPlayer is the one at this machine. With a peer port
    // the game is online: the other lobby player is the copy of the start listening there.
    public static void Load(int players, int localPlayer, int port = 0, int peerPort = 0)
    {
        GameObject game = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(game);
        game.AddComponent<InputUpdater>();
        game.AddComponent<Updater>();
        game.AddComponent<DetPhysics>();
        SteamManager steam = SteamManager.instance = game.AddComponent<SteamManager>();
        game.AddComponent<SteamSocket>();
        foreach ((string name, Type kind, double cooldown) in AbilityTable)
        {
            GameObject prefab = GameObject.Asset(name);
            ((AbilityMonoBehaviour)prefab.AddComponent(kind)).cooldown = (Fix)cooldown;
            steam.abilityIcons.sprites.Add(new NamedSprite
                { name = name, associatedGameObject = prefab, sprite = new Sprite { name = name, texture = new Texture2D { name = name + " icon" } } });
        }
        steam.abilityIcons.sprites.Add(new NamedSprite { name = "Random" });
        steam.abilityIcons.sprites.Add(new NamedSprite { name = "NullAbility" });
        foreach ((string name, bool box) in new[] { ("boulder", false), ("crate", true), ("mine", false) })
        {
            GameObject prefab = GameObject.Asset(name);
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<FixTransform>();
            prefab.AddComponent<BoplBody>();
            if (box) prefab.AddComponent<DPhysicsBox>(); else prefab.AddComponent<DPhysicsCircle>();
            Resources.Add("Spawnable", prefab);
        }
        PlayerHandler.Make();
        int shadow = Shader.PropertyToID("_ShadowColor");
        for (int id = 1; id <= players; id++)
        {
            Player p = new Player { Id = id, Team = id, IsLocalPlayer = id == localPlayer, Color = new Material() };
            p.Color.SetColor(shadow, Colors[(id - 1) % Colors.Length]);
            for (int k = 0; k < 3; k++)
                p.Abilities.Add(steam.abilityIcons.sprites[(3 * (id - 1) + k) % AbilityTable.Length].associatedGameObject);
            PlayerHandler.Get().lobby.Add(p);
        }
        GameLobby.isOnlineGame = peerPort > 0;
        if (port > 0) Loopback.Open(port);
        if (GameLobby.isOnlineGame)
        {
            int other = localPlayer == 1 ? 2 : 1;
            steam.connectedPlayers.Add(new SteamConnection
                { id = new SteamId { Value = 76561190000000000UL + (ulong)other }, steamName = "player " + other, connection = new Connection { Port = peerPort } });
        }
        GameSession.inMenus = true;
        GameSession.SetCurrentLevel(0);
        Updater.SimulationTicks = 0;
    }
}
