using System;
using BepInEx.Configuration;

namespace ShotGunDoom.Config
{
    public enum ModLanguage
    {
        English,
        French
    }

    /// <summary>
    /// Mod config settings. Synced settings are overridden by the host's snapshot
    /// while one has been received; client-only settings (language, volumes) always
    /// read this client's own values.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>Fired whenever any synced (host-authoritative) config value changes.</summary>
        public static event Action? OnSyncedConfigChanged;

        /// <summary>The host-provided synced config snapshot. Null when no snapshot has been
        /// received; then every setting reads this client's own local value.
        /// When non-null, synced settings read the host's value. Language and volumes
        /// always stay local either way.</summary>
        public static SyncedConfigData? Synced { get; private set; }

        /// <summary>True if this client currently holds a host-synced config snapshot.</summary>
        public static bool IsSynced => Synced != null;

        // ── Client-only (never synced, never host-authoritative) ──

        /// <summary>Language used for logs and config descriptions (restart to change config descriptions).</summary>
        public static ConfigEntry<ModLanguage>? Language { get; private set; }

        // ── Scrap spawn ──

        /// <summary>Weight used to spawn the cursed ShotGun as facility scrap (0 = never).</summary>
        public static ConfigEntry<int>? ScrapSpawnWeight { get; private set; }

        /// <summary>Raw min scrap value for the cursed shotgun (multiplied by 0.4 by the game).</summary>
        public static ConfigEntry<int>? ScrapMinValue { get; private set; }

        /// <summary>Raw max scrap value for the cursed shotgun (multiplied by 0.4 by the game).</summary>
        public static ConfigEntry<int>? ScrapMaxValue { get; private set; }

        // ── Visuals, camera, audio and gameplay ──

        /// <summary>Enable the DOOM pixel shader / post processing filter.</summary>
        public static ConfigEntry<bool>? EnablePixelShader { get; private set; }

        /// <summary>Target horizontal resolution for the shader (320..1920). Lower = more pixelated.</summary>
        public static ConfigEntry<float>? PixelFilterWidth { get; private set; }

        /// <summary>Shader intensity (0.0 = off, 1.0 = full).</summary>
        public static ConfigEntry<float>? PixelFilterIntensity { get; private set; }

        /// <summary>Draw distance multiplier (1.0 = vanilla).</summary>
        public static ConfigEntry<float>? ViewDistanceMultiplier { get; private set; }

        /// <summary>Enable dynamic global DOOM lighting while cursed.</summary>
        public static ConfigEntry<bool>? EnableDoomLight { get; private set; }

        /// <summary>Clamp the first-person camera pitch like classic DOOM (no looking too far up/down).</summary>
        public static ConfigEntry<bool>? ClampCameraPitch { get; private set; }

        /// <summary>Enable vertical camera bobbing / head bob when moving while cursed.</summary>
        public static ConfigEntry<bool>? EnableHeadBob { get; private set; }

        /// <summary>Enable the DOOM music audio.</summary>
        public static ConfigEntry<bool>? EnableMusic { get; private set; }

        /// <summary>Music volume (client-only, not synced).</summary>
        public static ConfigEntry<float>? MusicVolume { get; private set; }

        /// <summary>Also play the Inactive (ambient) music loop while the cursed shotgun is sitting on the ground.</summary>
        public static ConfigEntry<bool>? PlayGroundMusic { get; private set; }

        /// <summary>Volume for the Inactive ambient music (client-only, not synced).</summary>
        public static ConfigEntry<float>? InactiveMusicVolume { get; private set; }

        /// <summary>Spawn waves of enemies (inside or outside based on the carrier's location) while the DOOM curse is active.</summary>
        public static ConfigEntry<bool>? EnableEnemyWaves { get; private set; }

        /// <summary>Maximum number of indoor enemies spawned by the DOOM curse.</summary>
        public static ConfigEntry<int>? MaxInsideEnemies { get; private set; }

        /// <summary>Maximum number of outdoor enemies spawned by the DOOM curse.</summary>
        public static ConfigEntry<int>? MaxOutsideEnemies { get; private set; }

        /// <summary>Seconds between each wave-spawn attempt.</summary>
        public static ConfigEntry<float>? WaveSpawnInterval { get; private set; }

        /// <summary>Comma-separated list of enemies that are excluded from being
        /// spawned AND from being attracted by the DOOM curse. Matches
        /// against the game's exact enemyName, the EnemyType asset name, or the EnemyAI class name.</summary>
        public static ConfigEntry<string>? ExcludedEnemies { get; private set; }

        /// <summary>Starting DOOM ammo shells (each shot consumes 2).</summary>
        public static ConfigEntry<int>? StartingShells { get; private set; }

        /// <summary>Starting DOOM health.</summary>
        public static ConfigEntry<int>? StartingHealth { get; private set; }

        /// <summary>Starting DOOM armor.</summary>
        public static ConfigEntry<int>? StartingArmor { get; private set; }

        // ── Effective values (synced when available, local otherwise) ──

        public static bool ActiveEnablePixelShader => Synced?.EnablePixelShader ?? EnablePixelShader?.Value ?? true;
        /// <summary>
        /// Each effective value reads the host snapshot first, then the local entry, then a literal
        /// that is used only before Bind has run. Those literals match the Bind defaults and should
        /// be kept in step with them.
        /// </summary>
        public static float ActivePixelFilterWidth => Synced?.PixelFilterWidth ?? PixelFilterWidth?.Value ?? 800f;
        public static float ActivePixelFilterIntensity => Synced?.PixelFilterIntensity ?? PixelFilterIntensity?.Value ?? 1f;
        public static float ActiveViewDistanceMultiplier => Synced?.ViewDistanceMultiplier ?? ViewDistanceMultiplier?.Value ?? 1.2f;
        public static bool ActiveEnableDoomLight => Synced?.EnableDoomLight ?? EnableDoomLight?.Value ?? true;
        public static bool ActiveClampCameraPitch => Synced?.ClampCameraPitch ?? ClampCameraPitch?.Value ?? false;
        public static bool ActiveEnableHeadBob => Synced?.EnableHeadBob ?? EnableHeadBob?.Value ?? true;
        public static bool ActiveEnableMusic => Synced?.EnableMusic ?? EnableMusic?.Value ?? true;
        public static int ActiveStartingShells => Synced?.StartingShells ?? StartingShells?.Value ?? 100;
        public static int ActiveStartingHealth => Synced?.StartingHealth ?? StartingHealth?.Value ?? 100;
        public static int ActiveStartingArmor => Synced?.StartingArmor ?? StartingArmor?.Value ?? 100;

        /// <summary>
        /// A string can't use the nullable chain above. Once a snapshot is held, a null host list
        /// reads as empty, meaning no exclusions, and never falls back to the local list.
        /// </summary>
        public static string ActiveExcludedEnemies => Synced != null ? (Synced.ExcludedEnemies ?? string.Empty) : (ExcludedEnemies?.Value ?? string.Empty);

        /// <summary>Active play-ground-music flag (synced when available).</summary>
        public static bool ActivePlayGroundMusic => Synced?.PlayGroundMusic ?? PlayGroundMusic?.Value ?? false;

        /// <summary>Returns the English or French string depending on the current configured client language (never synced).</summary>
        public static string L(string english, string french) => Language != null && Language.Value == ModLanguage.French ? french : english;

        /// <summary>Builds a synced snapshot from this client's own current config values.</summary>
        public static SyncedConfigData CreateLocalSnapshot()
        {
            // Must only run after Bind, since every entry is dereferenced with the null-forgiving
            // operator. Language, both volumes, the scrap settings and the four wave settings are
            // not copied, so those always come from each machine's own file.
            return new SyncedConfigData
            {
                EnablePixelShader = EnablePixelShader!.Value,
                PixelFilterWidth = PixelFilterWidth!.Value,
                PixelFilterIntensity = PixelFilterIntensity!.Value,
                ViewDistanceMultiplier = ViewDistanceMultiplier!.Value,
                EnableDoomLight = EnableDoomLight!.Value,
                ClampCameraPitch = ClampCameraPitch!.Value,
                EnableHeadBob = EnableHeadBob!.Value,
                EnableMusic = EnableMusic!.Value,
                PlayGroundMusic = PlayGroundMusic!.Value,
                StartingShells = StartingShells!.Value,
                StartingHealth = StartingHealth!.Value,
                StartingArmor = StartingArmor!.Value,
                ExcludedEnemies = ExcludedEnemies!.Value ?? string.Empty
            };
        }

        /// <summary>Applies a synced snapshot received from the host (wins over local config).</summary>
        public static void ApplySynced(SyncedConfigData data)
        {
            // Assigned before the null check, so passing null drops back to local config like
            // ClearSynced, but without a log line. Neither this path nor ClearSynced raises
            // OnSyncedConfigChanged.
            Synced = data;
            if (data != null)
            {
                // The excluded-enemy list is not part of this log line.
                Plugin.Log.LogInfo(L($"Synced config received from host: Shader={data.EnablePixelShader} ({data.PixelFilterWidth}px, int={data.PixelFilterIntensity}), " +
                    $"ViewDist={data.ViewDistanceMultiplier}, Light={data.EnableDoomLight}, Pitch={data.ClampCameraPitch}, Bob={data.EnableHeadBob}, " +
                    $"Music={data.EnableMusic}, GroundMusic={data.PlayGroundMusic}, HP={data.StartingHealth}, Armor={data.StartingArmor}, Shells={data.StartingShells}",
                    $"Config synchronisee recue de l'hote : Shader={data.EnablePixelShader} ({data.PixelFilterWidth}px, int={data.PixelFilterIntensity}), " +
                    $"ViewDist={data.ViewDistanceMultiplier}, Light={data.EnableDoomLight}, Pitch={data.ClampCameraPitch}, Bob={data.EnableHeadBob}, " +
                    $"Music={data.EnableMusic}, GroundMusic={data.PlayGroundMusic}, HP={data.StartingHealth}, Armor={data.StartingArmor}, Shells={data.StartingShells}"));
            }
        }

        /// <summary>Drops back to purely local config.</summary>
        public static void ClearSynced()
        {
            // Logs only on an actual change, so repeated calls while already local are silent.
            if (Synced != null)
            {
                Synced = null;
                Plugin.Log.LogInfo(L("Cleared host synced config; reverted to local client config.", "Config synchronisee effacee ; retour a la config locale du client."));
            }
        }

        /// <summary>Binds all entries into the given config file.</summary>
        public static void Bind(ConfigFile config)
        {
            // Bound first so the L calls in every later description use the chosen language.
            // Descriptions are fixed at bind time, which is why a restart is needed to see them
            // change. This description can't use L yet, so it carries both languages.
            Language = config.Bind("General", "Language", ModLanguage.English,
                "Client-only language for config descriptions and logs (English / French). Restart the game after changing to update config descriptions. | Langue locale pour les descriptions et logs (English / French). Redemarrez le jeu apres modification pour mettre a jour les descriptions.");

            // The range holds the weight to 0..1000, and 0 disables the spawn.
            ScrapSpawnWeight = config.Bind("ScrapSpawn", "ScrapSpawnWeight", 10,
                new ConfigDescription(L("Spawn weight (rarity) of the cursed DOOM Shotgun as facility scrap (0 = disabled, 1-5 = very rare, 10-20 = rare, 50+ = common). Only these shotguns trigger DOOM mode (not Nutcracker shotguns).",
                    "Poids d'apparition (rarity) du Shotgun maudit DOOM comme scrap dans les complexes (0 = desactive, 1-5 = tres rare, 10-20 = rare, 50+ = commun). Seuls ces shotguns declenchent le mode DOOM (pas ceux des Nutcrackers)."), new AcceptableValueRange<int>(0, 1000)));
            // Min and max are ranged separately. With the game's 0.4 factor, the 0..5000 range
            // maps to 0..2000 credits.
            ScrapMinValue = config.Bind("ScrapSpawn", "ScrapMinValue", 200,
                new ConfigDescription(L("Raw minimum scrap value of the cursed Shotgun (multiplied by 0.4 by the game, e.g. 200 -> ~80 credits).",
                    "Valeur minimale brute du Shotgun maudit spawne comme scrap (multipliee par 0.4 par le jeu, ex: 200 -> ~80 credits)."), new AcceptableValueRange<int>(0, 5000)));
            ScrapMaxValue = config.Bind("ScrapSpawn", "ScrapMaxValue", 350,
                new ConfigDescription(L("Raw maximum scrap value of the cursed Shotgun (multiplied by 0.4 by the game, e.g. 350 -> ~140 credits).",
                    "Valeur maximale brute du Shotgun maudit spawne comme scrap (multipliee par 0.4 par le jeu, ex: 350 -> ~140 credits)."), new AcceptableValueRange<int>(0, 5000)));

            EnablePixelShader = config.Bind("Visuals", "EnablePixelShader", true,
                L("Enables the DOOM-style pixelated post-processing filter.", "Active le filtre post-processing pixelise style DOOM."));
            PixelFilterWidth = config.Bind("Visuals", "PixelFilterWidth", 800f,
                new ConfigDescription(L("Horizontal resolution of the DOOM pixel filter (800 = default pixelation, 320 = very pixelated).",
                    "Resolution horizontale du filtre pixelise DOOM (800 = pixelisation par defaut, 320 = tres pixelise)."), new AcceptableValueRange<float>(320f, 1920f)));
            PixelFilterIntensity = config.Bind("Visuals", "PixelFilterIntensity", 1f,
                new ConfigDescription(L("Intensity of the DOOM shader filter (0.0 = off, 1.0 = full).",
                    "Intensite du filtre DOOM (0.0 = desactive, 1.0 = complet)."), new AcceptableValueRange<float>(0f, 1f)));

            // Scales the camera's farClipPlane, e.g. a far plane of 500 becomes 600 at 1.2. The
            // range is 0.5..3.
            ViewDistanceMultiplier = config.Bind("Visuals", "ViewDistanceMultiplier", 1.2f,
                new ConfigDescription(L("Camera draw distance multiplier (farClipPlane) during DOOM mode (1.0 = vanilla, 1.2 = +20% draw distance).",
                    "Multiplicateur de la distance d'affichage de la camera (farClipPlane) pendant le mode DOOM (1.0 = vanilla, 1.2 = +20% de distance d'affichage)."),
                    new AcceptableValueRange<float>(0.5f, 3f)));
            EnableDoomLight = config.Bind("Visuals", "EnableDoomLight", true,
                L("Adds global DOOM lighting around the player while cursed.",
                    "Ajoute l'eclairage global DOOM autour du joueur pendant la malediction."));

            ClampCameraPitch = config.Bind("Camera", "ClampCameraPitch", false,
                L("Clamps vertical camera pitch between -20 and +20 degrees like classic DOOM.",
                    "Limite l'angle vertical de la camera entre -20 et +20 degres comme dans DOOM."));
            EnableHeadBob = config.Bind("Camera", "EnableHeadBob", true,
                L("Enables vertical camera bobbing while walking in DOOM mode.",
                    "Active le mouvement vertical de camera (headbob) en marchant."));

            EnableMusic = config.Bind("Audio", "EnableMusic", true,
                L("Plays DOOM music while DOOM mode is active.", "Joue la musique DOOM pendant que le mode DOOM est actif."));
            // Client-only: not in the snapshot and not hooked to OnSyncedConfigChanged, so each
            // player keeps their own level.
            MusicVolume = config.Bind("Audio", "MusicVolume", 0.7f,
                new ConfigDescription(L("Client-only volume for active DOOM music (0.0 to 1.0).", "Volume local de la musique DOOM active (0.0 a 1.0)."),
                new AcceptableValueRange<float>(0f, 1f)));
            PlayGroundMusic = config.Bind("Audio", "PlayGroundMusic", false,
                L("Plays inactive ambient music while the cursed shotgun is on the ground.", "Joue la musique ambiante inactive lorsque le shotgun maudit est pose au sol."));
            InactiveMusicVolume = config.Bind("Audio", "InactiveMusicVolume", 0.7f,
                new ConfigDescription(L("Client-only volume for inactive ambient music while the cursed shotgun is on the ground (0.0 to 1.0).",
                    "Volume local de la musique ambiante inactive lorsque le shotgun maudit est au sol (0.0 a 1.0)."), new AcceptableValueRange<float>(0f, 1f)));

            // The four wave settings are neither in the snapshot nor hooked to
            // OnSyncedConfigChanged. Each machine reads its own file, and the description marks
            // spawning as server-side.
            EnableEnemyWaves = config.Bind("Gameplay", "EnableEnemyWaves", true,
                L("Spawns waves of enemies (inside or outside depending on carrier location) while the DOOM curse is active (server-side).",
                    "Fait apparaitre des vagues d'ennemis (interieur ou exterieur selon la zone du porteur) tant que la malediction DOOM est active (cote serveur)."));
            MaxInsideEnemies = config.Bind("Gameplay", "MaxInsideEnemies", 15,
                new ConfigDescription(L("Global maximum number of indoor enemies spawned by the curse.",
                    "Nombre maximum global d'ennemis interieurs spawnes par la malediction."), new AcceptableValueRange<int>(0, 40)));
            MaxOutsideEnemies = config.Bind("Gameplay", "MaxOutsideEnemies", 15,
                new ConfigDescription(L("Global maximum number of outdoor enemies spawned by the curse.",
                    "Nombre maximum global d'ennemis exterieurs spawnes par la malediction."), new AcceptableValueRange<int>(0, 40)));
            WaveSpawnInterval = config.Bind("Gameplay", "WaveSpawnInterval", 5f,
                new ConfigDescription(L("Interval in seconds between each enemy wave spawn.",
                    "Intervalle en secondes entre chaque spawn d'ennemi."), new AcceptableValueRange<float>(1f, 60f)));
            // Part of the snapshot, so while one is held this client uses the host's list instead
            // of this value.
            ExcludedEnemies = config.Bind("Gameplay", "ExcludedEnemies", "Stingray, Clay Surgeon, Flowerman, Cadaver Growths, Girl, Blob, Jester, Butler Bees, Earth Leviathan, Red Locust Bees, Manticoil, Docile Locust Bees, Centipede",
                L("Comma-separated list of enemies excluded from both DOOM spawning and aggro. Matches exact game enemyName, EnemyType asset name, or EnemyAI class name.",
                    "Liste d'ennemis (separes par des virgules) exclus du spawn ET de l'attraction en mode DOOM. Accepte le nom exact enemyName du jeu, le nom d'asset EnemyType ou le nom de classe EnemyAI."));

            // The minimum of 2 guarantees at least one shot at 2 shells each. For example, 100
            // gives 50 shots, and 999 gives 499 with one shell left over.
            StartingShells = config.Bind("Gameplay", "StartingShells", 100,
                new ConfigDescription(L("Initial DOOM ammo shells (2 consumed per shot).", "Nombre initial de munitions DOOM (2 consommees par tir)."), new AcceptableValueRange<int>(2, 999)));
            // Health can't start below 10, while armor below may start at 0.
            StartingHealth = config.Bind("Gameplay", "StartingHealth", 100,
                new ConfigDescription(L("Initial DOOM health points.", "Points de vie DOOM initiaux."), new AcceptableValueRange<int>(10, 200)));
            StartingArmor = config.Bind("Gameplay", "StartingArmor", 100,
                new ConfigDescription(L("Initial DOOM armor points.", "Points d'armure DOOM initiaux."), new AcceptableValueRange<int>(0, 200)));

            // Hooked only after every entry is bound, because each subscription dereferences its
            // entry. Save then writes any newly added entries to the file with their defaults.
            HookSyncedSettingChanged();
            config.Save();
        }

        /// <summary>
        /// This list must stay in step with the fields of CreateLocalSnapshot and the Active
        /// properties. A synced setting left out here won't notify listeners when it is edited
        /// locally.
        /// </summary>
        private static void HookSyncedSettingChanged()
        {
            // One shared local handler discards sender and args, so listeners learn only that some
            // synced setting changed, not which one. It also fires on local edits while a host
            // snapshot is held, even though the Active values don't change then.
            void Handler(object? sender, EventArgs args) => OnSyncedConfigChanged?.Invoke();
            EnablePixelShader!.SettingChanged += Handler;
            PixelFilterWidth!.SettingChanged += Handler;
            PixelFilterIntensity!.SettingChanged += Handler;
            ViewDistanceMultiplier!.SettingChanged += Handler;
            EnableDoomLight!.SettingChanged += Handler;
            ClampCameraPitch!.SettingChanged += Handler;
            EnableHeadBob!.SettingChanged += Handler;
            EnableMusic!.SettingChanged += Handler;
            PlayGroundMusic!.SettingChanged += Handler;
            StartingShells!.SettingChanged += Handler;
            StartingHealth!.SettingChanged += Handler;
            StartingArmor!.SettingChanged += Handler;
            ExcludedEnemies!.SettingChanged += Handler;
        }
    }
}
