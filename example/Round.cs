/*
 * Builds a small scripted round out of game objects and drives it from text commands. Load makes
 * sure a network manager and the mod plugin exist, clears the previous scene and calls Build,
 * which creates the level data, the HUD, two players, the round manager, the placed enemies and,
 * last, StartOfRound. Connect must follow Load: it starts the network and binds the local player,
 * and only then can Run and Status be used. Run parses one command line, acts on the local player
 * or an enemy, and advances the engine through Step. Status and Shown read the mod's HUD, sound
 * and effect state back into one text line, and Set changes a mod setting through reflection.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using ShotGunDoom;
using ShotGunDoom.Core;
using ShotGunDoom.PostProcessing;
using ShotGunDoom.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// What the game's scene would hold for one round, built in a fixed order so that every peer
    /// gets the same NetworkObjectIds, and the commands that act on it.
    /// </summary>
    public class Round
    {
        /// <summary>
        /// These layer numbers are given to the objects Build creates. The room layer is also one
        /// of the bits in the collision mask that Build sets on StartOfRound.
        /// </summary>
        public const int PlayerLayer = 3;
        public const int PropLayer = 6;
        public const int RoomLayer = 8;
        public const int EnemyLayer = 19;

        public NetworkManager Network;
        public StartOfRound StartOfRound;
        public RoundManager RoundManager;
        /// <summary>
        /// Index 0 is the host's player and index 1 is every client's player, as Connect chooses
        /// them.
        /// </summary>
        public PlayerControllerB[] Players;
        public ForestGiantAI Giant;
        public MouthDogAI Dog;
        public InteractTrigger Ladder;
        /// <summary>
        /// Status reads the alpha of this object's CanvasGroup to report whether the vanilla HUD is
        /// visible.
        /// </summary>
        public GameObject HUDContainer;

        /// <summary>
        /// This is only set once Connect has bound a player, so Run and Status belong after
        /// Connect.
        /// </summary>
        public PlayerControllerB LocalPlayer => StartOfRound.localPlayerController;

        /// <summary>
        /// As the game starts: the network manager exists, the mod loader adds the plugin once per
        /// process, then the round's scene is loaded in place of the last one.
        /// </summary>
        public static Round Load(ushort port)
        {
            // The manager and plugin objects are kept across scene loads, so a second Load in the
            // same process reuses them and only sets the port again.
            if (NetworkManager.Singleton == null)
            {
                var networkObject = new GameObject("NetworkManager");
                Object.DontDestroyOnLoad(networkObject);
                networkObject.AddComponent<NetworkManager>();
            }
            NetworkManager.Singleton.Port = port;
            if (Object.FindObjectOfType<Plugin>() == null)
            {
                var manager = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(manager);
                manager.AddComponent<Plugin>();
            }
            // The old scene is unloaded before Build, so the scene-wide searches in Status do not
            // pick up enemies or guns left over from a previous round.
            EngineLoop.UnloadScene();
            var round = new Round { Network = NetworkManager.Singleton };
            round.Build();
            return round;
        }

        private void Build()
        {
            // Level data: the plain item is the level's scrap; the vanilla shotgun is only in the
            // item list, where the mod finds it to clone.
            var plain = MakeItem("Large axle", MakePrefab<GrabbableObject>("LargeAxle"), 40, 120);
            var shotgun = MakeItem("Shotgun", MakePrefab<ShotgunItem>("ShotgunItem"), 60, 90);
            var items = ScriptableObject.CreateInstance<AllItemsList>();
            items.itemsList.Add(plain);
            items.itemsList.Add(shotgun);
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = "Level";
            // With both the minimum and the maximum at 3, the scrap count has only one possible
            // value. The axle, at rarity 20, is the only spawnable scrap.
            level.minScrap = 3;
            level.maxScrap = 3;
            level.spawnableScrap.Add(new SpawnableItemWithRarity(plain, 20));
            // The order of these adds fixes the indexes Place uses below. Enemies holds 0 crawler,
            // 1 hoarding bug and 2 spider, and OutsideEnemies holds 0 dog.
            level.Enemies.Add(MakeEnemy<EnemyAI>("Crawler", "Crawler"));
            level.Enemies.Add(MakeEnemy<EnemyAI>("Hoarding bug", "HoarderBug"));
            level.Enemies.Add(MakeEnemy<EnemyAI>("Bunker Spider", "SandSpider"));
            level.OutsideEnemies.Add(MakeEnemy<MouthDogAI>("MouthDog", "MouthDog"));
            level.OutsideEnemies.Add(MakeEnemy<EnemyAI>("Baboon hawk", "BaboonBird"));

            // Status looks for a CanvasGroup on IngamePlayerHUD. The animator sits on a separate
            // PlayerScreen child of the same canvas.
            var canvas = new GameObject("Canvas");
            HUDContainer = new GameObject("IngamePlayerHUD");
            HUDContainer.AddComponent<RectTransform>();
            HUDContainer.transform.SetParent(canvas.transform, false);
            var hudManager = new GameObject("HUDManager").AddComponent<HUDManager>();
            hudManager.HUDContainer = HUDContainer;
            hudManager.HUDAnimator = Child(canvas, "PlayerScreen").AddComponent<Animator>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();

            Players = new[] { MakePlayer(0, Vector3.zero), MakePlayer(1, new Vector3(1f, 0f, 2.5f)) };

            var roundObject = new GameObject("RoundManager");
            roundObject.transform.position = new Vector3(0.5f, 0f, 1.2f);
            RoundManager = roundObject.AddComponent<RoundManager>();
            RoundManager.currentLevel = level;
            // A fixed seed gives the same System.Random sequence on every run, so anything drawn
            // from it repeats.
            RoundManager.AnomalyRandom = new System.Random(1234);
            // Both vents lie at y = -200, below the -80 line that the EnemyAI shown uses to tell
            // inside from outside.
            RoundManager.allEnemyVents = new[] { MakeVent(new Vector3(100f, -200f, 0f)), MakeVent(new Vector3(110f, -200f, 10f)) };
            foreach (var node in new[] { new Vector3(40f, 0f, 0f), new Vector3(0f, 0f, 40f), new Vector3(-40f, 0f, 0f) })
            {
                // These nodes are tagged and not kept in any field, so only a tag lookup can reach
                // them.
                var ai = new GameObject("OutsideAINode") { tag = "OutsideAINode" };
                ai.transform.position = node;
            }
            var denial = new GameObject("SpawnDenialPoint");
            // The denial point sits 2 units from the node at (-40, 0, 0).
            denial.transform.position = new Vector3(-40f, 0f, 2f);
            RoundManager.spawnDenialPoints = new[] { denial };

            // The wall spans x from -5 to 5, y from 0 to 3 and z from 13.75 to 14.25. It sits on
            // RoomLayer, which the mask at the end of Build includes.
            var wall = new GameObject("Wall") { layer = RoomLayer };
            wall.transform.position = new Vector3(0f, 1.5f, 14f);
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 3f, 0.5f);

            // Two enemies in front of the first player, one behind the wall, the dog further off.
            Place(level.Enemies[0].enemyType, new Vector3(0f, 0f, 8f));
            // Place adds each enemy to RoundManager.SpawnedEnemies, so these calls must come after
            // RoundManager is created above.
            Place(level.Enemies[1].enemyType, new Vector3(-1f, 0f, 11f));
            Place(level.Enemies[2].enemyType, new Vector3(0f, 0f, 17f));
            // Every placed enemy stands at y = 0, so the EnemyAI Start shown marks it as outside.
            // As a result, the dog's touch only counts while the player is not inside the factory.
            Dog = (MouthDogAI)Place(level.OutsideEnemies[0].enemyType, new Vector3(30f, 0f, -30f));
            // The giant's type is made only for this placement and is never added to the level's
            // enemy lists.
            Giant = (ForestGiantAI)Place(MakeEnemy<ForestGiantAI>("ForestGiant", "ForestGiant").enemyType, new Vector3(-30f, 0f, -30f));
            Ladder = new GameObject("LadderTrigger").AddComponent<InteractTrigger>();

            var roundStart = new GameObject("StartOfRound");
            // Components added to an inactive object get Awake only when the object is activated.
            // StartOfRound therefore starts up with its players, items, levels and mask already
            // filled in.
            roundStart.SetActive(false);
            StartOfRound = roundStart.AddComponent<StartOfRound>();
            StartOfRound.allPlayerScripts = Players;
            StartOfRound.allItemsList = items;
            StartOfRound.levels = new[] { level };
            // This sets bits 0, 8 and 11: 1 + 256 + 2048 = 2305.
            StartOfRound.collidersAndRoomMaskAndDefault = (1 << 0) | (1 << RoomLayer) | (1 << 11);
            roundStart.SetActive(true);
        }

        /// <summary>Starts the network and connects this peer's player: host 0, client 1.</summary>
        public bool Connect(bool host)
        {
            // A failed start returns false before any player is bound or any time is stepped.
            if (!(host ? Network.StartHost() : Network.StartClient())) return false;
            // The host has client id 0 and takes player 0. Any other id is clamped to 1, so every
            // client shares player 1.
            Players[Math.Min(Network.LocalClientId, 1UL)].ConnectClientToPlayerObject();
            Step(1f);
            return true;
        }

        public void Quit()
        {
            Network.Shutdown();
        }

        /// <summary>Runs one command, then steps its time. False on quit.</summary>
        public bool Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank line does nothing and steps no time.
            if (words.Length == 0) return true;
            var player = LocalPlayer;
            // Commands without their own duration advance one second, which is 60 frames, after
            // they act.
            float seconds = 1f;
            switch (words[0])
            {
                case "spawn": RoundManager.SpawnScrapInLevel(); break;
                case "grab": player.BeginGrabObject(); break;
                case "drop": player.DiscardHeldObject(); break;
                case "scroll": player.ScrollMouse_performed(default); break;
                case "shoot": player.currentlyHeldObjectServer?.ItemActivate(true, true); break;
                // "walk N" holds forward input for N seconds and clears it before returning, so it
                // skips the extra one-second step that other commands get.
                case "walk":
                    player.moveInputVector = new Vector2(0f, 1f);
                    Step(Number(words[1]));
                    player.moveInputVector = Vector2.zero;
                    return true;
                // Commands that read words[1] need an argument after them.
                case "wait": seconds = Number(words[1]); break;
                // The y value is negated here and then subtracted again in
                // CalculateNormalLookingInput. So "look 30" adds 30 to the camera's x angle,
                // pitching it down, clamped to the range -90 to 90.
                case "look": player.CalculateNormalLookingInput(new Vector2(0f, -Number(words[1]))); break;
                // The cast truncates, so "hurt 20.9" deals 20 damage.
                case "hurt": player.DamagePlayer((int)Number(words[1])); break;
                case "fall": player.DamagePlayer((int)Number(words[1]), CauseOfDeath.Gravity, true); break;
                // The cause is a CauseOfDeath name matched without regard to case, as in "die
                // mauling".
                case "die": player.KillPlayer(Vector3.zero, true, (CauseOfDeath)Enum.Parse(typeof(CauseOfDeath), words[1], true)); break;
                case "giant": Giant.GrabPlayerServerRpc((int)player.playerClientId); break;
                case "dog":
                    // State 3 is the only state in which MouthDogAI.OnCollideWithPlayer kills. The
                    // touch still needs the player to be alive and outside the factory.
                    Dog.currentBehaviourStateIndex = 3;
                    Dog.OnCollideWithPlayer(player.playerCollider);
                    break;
                case "inside":
                case "outside":
                    // Entering or leaving the factory also takes the player out of the ship room.
                    player.isInsideFactory = words[0] == "inside";
                    player.isInHangarShipRoom = false;
                    break;
                case "ship":
                    player.isInsideFactory = false;
                    player.isInHangarShipRoom = true;
                    break;
                case "ladder":
                    Ladder.Interact(player.transform);
                    // The animation is cancelled straight away, so only what Interact itself
                    // changes remains.
                    Ladder.CancelLadderAnimation();
                    break;
                // The value is the rest of the line, rejoined with single spaces.
                case "set": Set(words[1], string.Join(" ", words.Skip(2))); break;
                case "endround": StartOfRound.EndOfGame(); break;
                // This returns before Step, so quitting advances no frames.
                case "quit": return false;
                default:
                    // An unknown command prints a line and steps no time.
                    Console.WriteLine($"Unknown command: {words[0]}");
                    return true;
            }
            Step(seconds);
            return true;
        }

        /// <summary>
        /// The invariant culture makes "." the decimal mark, so "0.5" reads the same on any machine
        /// locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        public static void Step(float seconds)
        {
            // The frame count is seconds × 60, rounded to the nearest whole number: 1 gives 60
            // frames, 0.5 gives 30, and 0.004 gives 0.
            for (int i = 0; i < (int)Math.Round(seconds * 60f); i++) EngineLoop.RunFrame();
        }

        /// <summary>Sets a live setting as a config manager would: `Section.Key value`.</summary>
        public static void Set(string key, string value)
        {
            // The property name is the part of the key after its first dot. So "Section.Key" and a
            // plain "Key" both name Key, and the section part is never checked.
            var config = typeof(Plugin).Assembly.GetType("ShotGunDoom.Config.ModConfig");
            var entry = config.GetProperty(key.Substring(key.IndexOf('.') + 1), BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (entry == null)
            {
                Console.WriteLine($"Unknown setting: {key}");
                return;
            }
            // This sets the entry's own Value property. With the ConfigEntry shown, the new value
            // is clamped to its range, and SettingChanged fires only when the value actually
            // changes.
            var property = entry.GetType().GetProperty("Value");
            Type type = property.PropertyType;
            // Enums are parsed by name, ignoring case. Other types go through Convert.ChangeType
            // with the invariant culture, so a value in the wrong form throws.
            property.SetValue(entry, type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        /// <summary>One line of what the screen shows.</summary>
        public string Status()
        {
            var player = LocalPlayer;
            var hud = Object.FindObjectOfType<DoomHUD>();
            var held = player.currentlyHeldObjectServer;
            var state = held is ShotgunItem shotgun ? shotgun.GetComponent<DoomShotgunState>() : null;
            // The text is empty unless the held item is a shotgun whose state marks it as cursed
            // scrap. It then reads " cursed" while the curse is active and " lifted" afterwards.
            string curse = state == null || !state.IsCursedScrap ? "" : state.IsCurseActive ? " cursed" : " lifted";
            // This takes the first DoomEffect found in any Volume's shared profile; the filter
            // shows 0 when none exists.
            var effect = Object.FindObjectsOfType<Volume>().Where(v => v.sharedProfile != null)
                .SelectMany(v => v.sharedProfile.components).OfType<DoomEffect>().FirstOrDefault();
            // Resources.FindObjectsOfTypeAll also returns loaded assets that are not placed in the
            // scene, so the Doom material is found even if nothing renders with it.
            var material = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "Doom");
            var states = Object.FindObjectsOfType<DoomShotgunState>();
            var active = states.FirstOrDefault(s => s.ActiveAudio != null && s.ActiveAudio.isPlaying);
            // The result is "active" when some gun's active audio plays at pitch 1 or more, and
            // "fading" when it plays below pitch 1. It is "ground" when only inactive audio plays,
            // and "none" otherwise.
            string music = active != null ? (active.ActiveAudio.pitch < 1f ? "fading" : "active")
                : states.Any(s => s.InactiveAudio != null && s.InactiveAudio.isPlaying) ? "ground" : "none";
            var camera = player.gameplayCamera.transform;
            // The Euler x angle comes back in the range 0 to 360. Values above 180 are shifted
            // down by 360, so 330 prints as -30, which is looking up.
            float pitch = camera.localEulerAngles.x > 180f ? camera.localEulerAngles.x - 360f : camera.localEulerAngles.x;
            var sb = new StringBuilder();
            sb.Append(hud == null ? "doom=off" : $"doom=[{Shown(hud.HealthText)} {Shown(hud.ArmorText)} {Shown(hud.AmmoText)} {hud.Face.sprite?.name} walking={hud.ShotgunAnimator.GetBool("Walking")}]");
            // When the vanilla HUD has no CanvasGroup, its alpha prints as 1.
            sb.Append($" vanillaHud={HUDContainer.GetComponent<CanvasGroup>()?.alpha ?? 1f}");
            sb.Append($" hp={player.health}{(player.isPlayerDead ? " dead" : "")}");
            sb.Append($" held={(held == null ? "none" : held.itemProperties.itemName)}{curse}");
            if (held is ShotgunItem gun) sb.Append($" shells={gun.shellsLoaded}{(gun.meshesVisible ? "" : " hidden")}");
            // localArmsTransform is spine.004, so its grandparent is ScavengerModelArmsOnly, and
            // that object's active flag is what gets reported.
            sb.Append($" arms={(player.localArmsTransform.parent.parent.gameObject.activeSelf ? "shown" : "hidden")}");
            sb.Append($" filter={effect?.intensity.value ?? 0f} width={material?.GetFloat("_Width") ?? 0f}");
            // "bob" is the camera's local height under its container, which reads 0.00 as
            // MakePlayer builds it.
            sb.Append($" far={player.gameplayCamera.farClipPlane} bob={camera.localPosition.y:F2} pitch={pitch:F0} music={music}");
            // FindObjectsOfType skips inactive objects, so disabled enemies count neither as alive
            // nor as chasing.
            var alive = Object.FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead).ToList();
            sb.Append($" cursedGuns={states.Count(s => s.IsCurseActive)} enemies={alive.Count} chasing={alive.Count(e => e.targetPlayer == player)}");
            return sb.ToString();
        }

        /// <summary>The letters a DoomText shows, read back from the font sprites it laid out.</summary>
        public static string Shown(DoomText text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.transform.childCount; i++)
            {
                var letter = text.transform.GetChild(i);
                // An inactive letter adds nothing, while a letter whose glyph image is disabled
                // adds a space.
                if (!letter.gameObject.activeSelf) continue;
                // The second child of each letter holds the glyph image. The sprite's position in
                // Font.Sprites gives the index into Font.Chars.
                var face = letter.GetChild(1).GetComponent<Image>();
                sb.Append(face.enabled ? text.Font.Chars[text.Font.Sprites.IndexOf(face.sprite)] : ' ');
            }
            return sb.ToString();
        }

        private static Item MakeItem(string name, GameObject prefab, int minValue, int maxValue)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.spawnPrefab = prefab;
            item.minValue = minValue;
            item.maxValue = maxValue;
            // Both the axle and the shotgun are marked as scrap.
            item.isScrap = true;
            // The item and the prefab point at each other: the item spawns the prefab, and the
            // prefab's GrabbableObject reads its properties from the item.
            prefab.GetComponent<GrabbableObject>().itemProperties = item;
            return item;
        }

        private static GameObject MakePrefab<T>(string name) where T : GrabbableObject
        {
            var prefab = GameObject.CreatePrefab(name);
            prefab.layer = PropLayer;
            prefab.AddComponent<T>();
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 1f);
            return prefab;
        }

        /// <summary>
        /// Each call builds a fresh EnemyType. Its prefab holds the AI of type T, a NavMeshAgent, a
        /// NetworkObject and a 1 × 2 × 1 box raised by 1 unit so that it stands on the ground;
        /// rarity is always 10.
        /// </summary>
        private static SpawnableEnemyWithRarity MakeEnemy<T>(string enemyName, string assetName) where T : EnemyAI
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = assetName;
            type.enemyName = enemyName;
            type.enemyPrefab = GameObject.CreatePrefab(assetName);
            type.enemyPrefab.layer = EnemyLayer;
            var ai = type.enemyPrefab.AddComponent<T>();
            ai.enemyType = type;
            ai.agent = type.enemyPrefab.AddComponent<NavMeshAgent>();
            type.enemyPrefab.AddComponent<NetworkObject>();
            var box = type.enemyPrefab.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(1f, 2f, 1f);
            return new SpawnableEnemyWithRarity { enemyType = type, rarity = 10 };
        }

        /// <summary>An enemy already out on the map when the round starts.</summary>
        private EnemyAI Place(EnemyType type, Vector3 position)
        {
            var ai = Object.Instantiate(type.enemyPrefab, position, Quaternion.identity).GetComponent<EnemyAI>();
            // Each placed enemy is spawned on the network at once, rather than through any vent or
            // spawn routine.
            ai.NetworkObject.Spawn();
            RoundManager.SpawnedEnemies.Add(ai);
            return ai;
        }

        private static EnemyVent MakeVent(Vector3 position)
        {
            var vent = new GameObject("EnemyVent").AddComponent<EnemyVent>();
            vent.transform.position = position;
            // floorNode sits at the vent's own position, because Child leaves it at local zero.
            vent.floorNode = Child(vent.gameObject, "floorNode").transform;
            return vent;
        }

        private static PlayerControllerB MakePlayer(ulong id, Vector3 position)
        {
            var go = new GameObject("Player" + id) { layer = PlayerLayer };
            go.transform.position = position;
            var player = go.AddComponent<PlayerControllerB>();
            player.playerClientId = id;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(0.8f, 2f, 0.8f);
            player.playerCollider = box;
            // The camera rests at local zero under its container, where head bob moves it.
            var container = Child(go, "CameraContainer");
            // The container lifts the camera 1.6 units above the player's feet.
            container.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = Child(container, "MainCamera").AddComponent<Camera>();
            player.gameplayCamera.farClipPlane = 400f;
            player.localArmsTransform = Child(Child(Child(player.gameplayCamera.gameObject, "ScavengerModelArmsOnly"), "metarig"), "spine.004").transform;
            Child(Child(go, "ScavengerModel"), "metarig");
            return player;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            // With worldPositionStays set to false, the new object keeps a local position of zero,
            // so it lands at its parent's position.
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}
