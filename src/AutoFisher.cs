/*
 * Runs an automatic fishing loop for the local player. Each frame, Update gathers the player's
 * floats and recasts any that wait too long without a catch or sit out of water. Once no floats
 * are left, it waits a delay and casts again, optionally equipping a bait first. Harmony patches
 * work alongside it: the float FixedUpdate prefix hooks fish (through TryHookNearest, which can
 * spawn one), the projectile burst postfix throws extra lines, and other patches stop escapes,
 * fake blocking while reeling and waive stamina. Static state shared by all of these (Active,
 * FishingNow, per-float FloatState, the cast timer) is reset by Start and Stop.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AFKFishing;

internal static class AutoFisher
{
    /// <summary>
    /// True between Start and Stop; the patches check it so they change game behaviour only while
    /// auto fishing is on.
    /// </summary>
    internal static bool Active;
    /// <summary>
    /// Recomputed every Update: true when a rod is held and auto fishing is on, floats are out, or
    /// the player is drawing. The stamina patches read it, so manual fishing with a rod counts too.
    /// </summary>
    internal static bool FishingNow;

    /// <summary>
    /// Per-float timing, created lazily by StateOf, dropped on recast or by CollectFloats pruning,
    /// and cleared by Start and Stop.
    /// </summary>
    private static readonly Dictionary<FishingFloat, FloatState> _states = new();
    private static readonly List<FishingFloat> _floats = new();
    /// <summary>
    /// Time.time from which Cast may fire; pushed forward after each cast attempt and when the last
    /// float disappears.
    /// </summary>
    private static float _nextCastTime;
    /// <summary>
    /// Lets the first frame with no floats start the CastDelay wait instead of casting at once.
    /// </summary>
    private static bool _hadFloats;

    // biome -> fishing bait used while standing in that biome
    private static readonly Dictionary<Heightmap.Biome, string> BiomeBait = new()
    {
        { Heightmap.Biome.Meadows, "FishingBait" },
        { Heightmap.Biome.BlackForest, "FishingBaitForest" },
        { Heightmap.Biome.Swamp, "FishingBaitSwamp" },
        { Heightmap.Biome.Mountain, "FishingBaitCave" },
        { Heightmap.Biome.Plains, "FishingBaitPlains" },
        { Heightmap.Biome.Ocean, "FishingBaitOcean" },
        { Heightmap.Biome.Mistlands, "FishingBaitMistlands" },
        { Heightmap.Biome.AshLands, "FishingBaitAshlands" },
        { Heightmap.Biome.DeepNorth, "FishingBaitDeepNorth" },
    };

    // lines of multi-cast must land far enough apart to fish independent spots
    private const float MinLineSpacing = 3f;
    /// <summary>
    /// Built on first use in PredictWaterLanding; 0 means not built yet.
    /// </summary>
    private static int _solidMask;
    /// <summary>
    /// Holds the last missing-bait text so the same message is not repeated every cast; cleared
    /// once a bait is chosen.
    /// </summary>
    private static string _lastMissingBaitMsg;
    /// <summary>
    /// Fish prefabs per biome taken from spawn lists; only non-empty lists are cached, so an empty
    /// lookup is retried later.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, List<Fish>> _regionFish = new();

    private enum ScanResult { None, NoFish, WrongBait }
    /// <summary>
    /// One value shared by all floats, so with several lines the most recent scan decides the
    /// recast message.
    /// </summary>
    private static ScanResult _scanResult;

    /// <summary>
    /// Since is when the float was first seen (drives the recast timeout), NextScan throttles hook
    /// scans, and WaterSince is when a scan first found no fitting fish, -1 until then.
    /// </summary>
    private class FloatState
    {
        public float Since;
        public float NextScan;
        public float WaterSince = -1f;
    }

    /// <summary>
    /// Whichever caller sees a float first creates its entry, so Since is the first time Update or
    /// the FixedUpdate patch touched it.
    /// </summary>
    private static FloatState StateOf(FishingFloat ff)
    {
        if (!_states.TryGetValue(ff, out FloatState st))
        {
            st = new FloatState { Since = Time.time };
            _states[ff] = st;
        }
        return st;
    }

    /// <summary>
    /// Keeps only floats with a valid network view owned by this player, then drops state entries
    /// for floats no longer present.
    /// </summary>
    private static void CollectFloats(Player player)
    {
        _floats.Clear();
        foreach (FishingFloat ff in FishingFloat.GetAllInstances())
        {
            if (ff && ff.m_nview.IsValid() && ff.GetOwner() == player)
                _floats.Add(ff);
        }
        // Pruning runs only when there are more entries than live floats, e.g. 3 entries and 2
        // floats removes the missing one.
        if (_states.Count > _floats.Count)
        {
            // Dead keys are gathered first because removing from the dictionary while enumerating
            // its Keys would throw.
            var dead = new List<FishingFloat>();
            foreach (FishingFloat ff in _states.Keys)
            {
                if (!_floats.Contains(ff)) dead.Add(ff);
            }
            foreach (FishingFloat ff in dead) _states.Remove(ff);
        }
    }

    internal static void Update()
    {
        Player player = Player.m_localPlayer;
        // The ternary guards the lookup so a null player yields no rod instead of an exception.
        ItemDrop.ItemData rod = player ? GetRod(player) : null;

        // Disabling the mod, having no player or dying stops auto fishing silently (null message).
        if (!Plugin.ModEnabled.Value || player == null || player.IsDead())
        {
            if (Active) Stop(null);
            FishingNow = false;
            return;
        }

        // With NoDurability on, the held rod is refilled to full durability every frame.
        if (rod != null && Plugin.NoDurability.Value && rod.m_shared.m_useDurability)
            rod.m_durability = rod.GetMaxDurability();

        CollectFloats(player);
        FishingNow = rod != null && (Active || _floats.Count > 0 || player.IsDrawingBow());

        // The toggle is ignored while chat, console, text input or a menu is open, so typing the
        // key does not switch fishing.
        if (Plugin.ToggleKey.Value.IsDown() && !TypingOrInMenu())
        {
            if (Active)
            {
                Stop("Auto fishing stopped");
            }
            else if (rod == null)
            {
                player.Message(MessageHud.MessageType.Center, "Hold a fishing rod to start auto fishing");
            }
            else
            {
                Start(player);
            }
        }

        if (!Active) return;

        // Putting the rod away while active ends auto fishing rather than leaving it waiting.
        if (rod == null)
        {
            Stop("Auto fishing stopped (no fishing rod in hand)");
            return;
        }

        // While any float is out no new cast happens; each float owned by this client is checked
        // for a timeout.
        if (_floats.Count > 0)
        {
            _hadFloats = true;
            foreach (FishingFloat ff in _floats.ToArray())
            {
                if (!ff.m_nview.IsOwner()) continue;
                FloatState st = StateOf(ff);

                // A float out of water counts as beached only after 5 s, giving a thrown bait time
                // to reach water.
                bool beached = !ff.IsInWater() && Time.time - st.Since > 5f;
                // A float with a catch is never recast. Otherwise, with RecastSeconds 30, a float
                // first seen at t=100 is removed on the first frame after t=130.
                if (ff.GetCatch() == null && (Time.time - st.Since > Plugin.RecastSeconds.Value || beached))
                {
                    // Beached takes priority, then the last scan result; a None result recasts
                    // without a message.
                    string reason = beached ? "Float landed out of water - face open water"
                        : scanHasWrongBait() ? "Fish nearby don't take " + BaitName(ff) + " - try another bait"
                        : scanHasNoFish() ? "No fish near the float - try another spot" : null;
                    if (reason != null) player.Message(MessageHud.MessageType.Center, reason + ", recasting");
                    ff.ReturnBait();
                    ff.m_nview.Destroy();
                    // The state entry goes with the float so pruning and timers never see it
                    // again.
                    _states.Remove(ff);
                }
            }
            // Returning here keeps casting out of any frame that still had floats.
            return;
        }

        // The frame after the last float vanished only schedules the next cast CastDelay seconds
        // ahead.
        if (_hadFloats)
        {
            _hadFloats = false;
            _nextCastTime = Time.time + Plugin.CastDelay.Value;
            return;
        }

        // Casting waits for the timer and for any running attack to finish.
        if (Time.time >= _nextCastTime && !player.InAttack())
            Cast(player, rod);

        // These read the shared _scanResult, which TryHookNearest writes during FixedUpdate.
        bool scanHasWrongBait() => _scanResult == ScanResult.WrongBait;
        bool scanHasNoFish() => _scanResult == ScanResult.NoFish;
    }

    /// <summary>
    /// Resets all loop state; the first cast fires 0.2 s after starting.
    /// </summary>
    private static void Start(Player player)
    {
        Active = true;
        _scanResult = ScanResult.None;
        _states.Clear();
        _hadFloats = false;
        _nextCastTime = Time.time + 0.2f;
        player.Message(MessageHud.MessageType.Center, "Auto fishing started (" + Plugin.ToggleKey.Value + " to stop)");
    }

    /// <summary>
    /// A null message stops silently; state is cleared so a later Start begins fresh.
    /// </summary>
    private static void Stop(string message)
    {
        Active = false;
        _states.Clear();
        if (message != null && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }

    // throws the additional bait lines after the rod's own cast
    internal static void CastExtraLines(Attack attack)
    {
        Player player = Player.m_localPlayer;
        // For example LineCount 3 gives 2 extra lines.
        int extra = Plugin.LineCount.Value - 1;
        if (!Active || extra <= 0 || player == null || attack.m_character != player ||
            attack.m_weapon != GetRod(player)) return;

        var main = attack.m_weapon.m_lastProjectile
            ? attack.m_weapon.m_lastProjectile.GetComponent<Projectile>() : null;
        // extra lines use the same bait as the main line
        ItemDrop.ItemData ammo = attack.m_lastUsedAmmo;
        if (!main || ammo == null || !ammo.m_dropPrefab) return;

        // The bait's own attack projectile is preferred, otherwise the rod attack's projectile.
        GameObject projectilePrefab = ammo.m_shared.m_attack.m_attackProjectile
            ? ammo.m_shared.m_attack.m_attackProjectile : attack.m_attackProjectile;
        if (!projectilePrefab) return;
        string ammoPrefabName = ammo.m_dropPrefab.name;

        Inventory inventory = player.GetInventory();
        // Counts every stack of the same bait prefab, not only the equipped one.
        int mainStack = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (IsBaitItem(item, ammoPrefabName)) mainStack += item.m_stack;
        }
        // Free slots minus one reserved slot; e.g. an 8x4 inventory holding 20 items gives 11. It
        // can go negative when the inventory is full.
        int freeSlots = inventory.GetWidth() * inventory.GetHeight() - inventory.GetAllItems().Count - 1;
        // Lines cast are limited by bait and free slots: extra 3, bait 2, free 10 gives 2 and the
        // message "Casting 3 of 4 lines (not enough bait)".
        int cast = Mathf.Min(extra, Mathf.Min(mainStack, freeSlots));

        if (cast < extra)
            player.Message(MessageHud.MessageType.TopLeft, "Casting " + (Mathf.Max(cast, 0) + 1) + " of " + (extra + 1) + " lines" +
                (mainStack < freeSlots ? " (not enough bait)" : " (not enough free inventory slots)"));
        if (cast <= 0) return;

        // aim the extra lines at water in front of the player, starting from the main line's throw
        Vector3 origin = main.transform.position;
        // May return fewer velocities than asked for when little open water lies ahead.
        List<Vector3> throws = PickWaterThrows(main, origin, main.m_vel, cast);
        if (throws.Count < cast)
            player.Message(MessageHud.MessageType.TopLeft, "Casting " + (throws.Count + 1) + " of " + (extra + 1) + " lines (only room for " + (throws.Count + 1) + " in the water in front of you)");
        foreach (Vector3 vel in throws)
        {
            // re-find the bait stack each time, the previous one may be used up
            ItemDrop.ItemData baitItem = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsBaitItem(item, ammoPrefabName)) { baitItem = item; break; }
            }
            if (baitItem == null) return;

            // Each extra line starts at the main projectile's current position, facing along its
            // own velocity.
            GameObject go = UnityEngine.Object.Instantiate(projectilePrefab, origin, Quaternion.LookRotation(vel));
            var bait = go.GetComponent<Projectile>();
            // A prefab without a Projectile is discarded and all remaining extra lines are
            // abandoned.
            if (!bait)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Setup uses the same hit noise, weapon and ammo as the main line, and spawn-on-hit
            // settings are copied from the main projectile.
            bait.Setup(player, vel, main.m_hitNoise, null, attack.m_weapon, ammo);
            bait.m_spawnOnHit = main.m_spawnOnHit;
            bait.m_spawnOnHitChance = main.m_spawnOnHitChance;
            // One bait is removed per extra line, only after its projectile was created.
            inventory.RemoveItem(baitItem, 1);
        }
    }

    // returns launch velocities for the extra lines: the main throw turned left and right in
    // 5 degree steps and at lower speeds, keeping those that land in water at least
    // MinLineSpacing away from the main line and from each other
    private static List<Vector3> PickWaterThrows(Projectile main, Vector3 origin, Vector3 velocity, int count)
    {
        var picked = new List<Vector3>();
        var pickedWater = new List<Vector3>();
        if (PredictWaterLanding(main, origin, velocity, out Vector3 mainSpot)) pickedWater.Add(mainSpot);

        float[] speeds = { 1f, 0.85f, 0.7f, 0.55f };
        for (int step = 0; step <= 15 && picked.Count < count; ++step)
        {
            for (int side = -1; side <= 1 && picked.Count < count; side += 2)
            {
                // Yaw 0 is tried once; the second side would repeat the same direction.
                if (step == 0 && side == 1) continue;
                float yawDeg = step * 5f * side;
                foreach (float speed in speeds)
                {
                    if (picked.Count >= count) break;
                    // Turns the throw about the vertical axis, then scales its speed, e.g. yaw
                    // -10° at 0.7 of the main speed.
                    Vector3 vel = Quaternion.Euler(0f, yawDeg, 0f) * velocity * speed;
                    if (!PredictWaterLanding(main, origin, vel, out Vector3 water)) continue;
                    bool close = false;
                    foreach (Vector3 spot in pickedWater)
                    {
                        // Spacing is measured horizontally only, so height differences between
                        // landing spots do not count.
                        if (Utils.DistanceXZ(water, spot) < MinLineSpacing) { close = true; break; }
                    }
                    if (close) continue;
                    pickedWater.Add(water);
                    picked.Add(vel);
                }
            }
        }
        return picked;
    }

    // simulates the bait's flight at the fixed timestep with gravity and drag; returns true
    // if it reaches water before hitting something solid or running out of lifetime
    private static bool PredictWaterLanding(Projectile proj, Vector3 pos, Vector3 vel, out Vector3 spot)
    {
        if (_solidMask == 0)
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

        // Falls back to 0.02 s steps and a 4 s lifetime when the game values are not positive.
        float dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
        float ttl = proj.m_ttl > 0f ? proj.m_ttl : 4f;
        for (float t = 0f; t < ttl; t += dt)
        {
            Vector3 prev = pos;
            vel += Vector3.down * (proj.m_gravity * dt);
            float decel = vel.sqrMagnitude * proj.m_drag * dt;
            vel += (-vel.normalized) * decel;
            pos += vel * dt;
            if (Physics.Linecast(prev, pos, out RaycastHit hit, _solidMask, QueryTriggerInteraction.Ignore))
            {
                spot = hit.point;
                return false;
            }
            // Below the liquid surface at that point means the bait lands in water.
            if (pos.y < Floating.GetLiquidLevel(pos, 1f, LiquidType.All))
            {
                spot = pos;
                return true;
            }
        }
        spot = pos;
        return false;
    }

    private static bool IsBaitItem(ItemDrop.ItemData item, string baitPrefab)
    {
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == baitPrefab;
    }

    /// <summary>
    /// Needs a free slot first, so a full inventory stops fishing before bait is spent. A false
    /// StartDraw is treated as having no bait. Draw time is 100 only around StartAttack and reset
    /// afterwards; the next attempt is 3 s later after a throw and 1 s after a failed one.
    /// </summary>
    private static void Cast(Player player, ItemDrop.ItemData rod)
    {
        if (!player.GetInventory().HaveEmptySlot())
        {
            Stop("Auto fishing stopped: inventory full");
            return;
        }
        if (Plugin.AutoSelectBait.Value) SelectBait(player, rod);

        if (!rod.m_shared.m_attack.StartDraw(player, rod))
        {
            Stop("Auto fishing stopped: out of bait");
            return;
        }
        player.m_attackDrawTime = 100f;
        bool fired = player.StartAttack(null, false);
        player.m_attackDrawTime = 0f;
        _nextCastTime = Time.time + (fired ? 3f : 1f);
    }

    // equips the bait from the inventory that fish nearby (or in this region) take
    private static void SelectBait(Player player, ItemDrop.ItemData rod)
    {
        var carriedBaits = new Dictionary<string, ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_ammoType != rod.m_shared.m_ammoType || item.m_dropPrefab == null) continue;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable) continue;
            if (!carriedBaits.ContainsKey(item.m_dropPrefab.name))
                carriedBaits[item.m_dropPrefab.name] = item;
        }
        if (carriedBaits.Count == 0) return;

        // vote with nearby fish: a bait counts more the closer its fish is
        Vector3 aim = player.transform.forward;
        aim.y = 0f;
        // Fish are measured from a point 15 m ahead, and the range is widened by the same 15 m so
        // fish near a likely landing spot count.
        Vector3 fishRef = player.transform.position + aim.normalized * 15f; // 15m ahead of the player
        float hookRange = Plugin.HookRange.Value + 15f;
        var votes = new Dictionary<string, float>();
        var availBaits = new HashSet<string>(); // baits that fish around here take
        foreach (IMonoUpdater inst in Fish.Instances)
        {
            if (inst is not Fish fish || !fish || fish.IsHooked()) continue;
            Vector3 pos = fish.transform.position;
            // Only fish whose water level is valid and at least their height above them count as
            // swimming.
            if (fish.m_inWater <= -10000f || fish.m_inWater < pos.y + fish.m_height) continue;
            float dist = Vector3.Distance(pos, fishRef);
            if (dist > hookRange) continue;
            foreach (Fish.BaitSetting bs in fish.m_baits)
            {
                if (!bs.m_bait || bs.m_chance <= 0f) continue;
                string prefabName = bs.m_bait.name;
                availBaits.Add(prefabName);
                if (!carriedBaits.ContainsKey(prefabName)) continue;
                votes.TryGetValue(prefabName, out float v);
                // Each vote is 1 plus closeness in 0..1; with hookRange 25 a fish 5 m away adds
                // 1.8. A fish adds to every carried bait it takes.
                votes[prefabName] = v + 1f + (hookRange - dist) / hookRange;
            }
        }

        string bestPrefab = null;
        float bestVotes = 0f;
        foreach (KeyValuePair<string, float> v in votes)
        {
            // Only a strictly higher score wins, so a tie keeps whichever bait the dictionary
            // enumerated first.
            if (v.Value > bestVotes) { bestVotes = v.Value; bestPrefab = v.Key; }
        }

        // no nearby fish takes any bait we carry: pick the bait the region's fish take most
        // readily, else the biome's usual bait
        if (bestPrefab == null)
        {
            Heightmap.Biome biomeHere = player.GetCurrentBiome();
            float pref = 0f;
            // The region fallback picks the carried bait with the highest single chance among the
            // biome's fish.
            foreach (Fish fish in RegionFish(biomeHere))
            {
                foreach (Fish.BaitSetting bs in fish.m_baits)
                {
                    if (!bs.m_bait || bs.m_chance <= 0f) continue;
                    availBaits.Add(bs.m_bait.name);
                    if (carriedBaits.ContainsKey(bs.m_bait.name) && bs.m_chance > pref)
                    {
                        pref = bs.m_chance;
                        bestPrefab = bs.m_bait.name;
                    }
                }
            }
            if (bestPrefab == null && BiomeBait.TryGetValue(biomeHere, out string biomeBait) && carriedBaits.ContainsKey(biomeBait))
                bestPrefab = biomeBait;
        }

        if (bestPrefab == null)
        {
            // Lists every bait the fish here take (none of them carried), else the biome's table
            // bait; a repeat of the previous text is not shown.
            string missing = availBaits.Count > 0
                ? string.Join(", ", availBaits.Select(BaitDisplayName))
                : BiomeBait.TryGetValue(player.GetCurrentBiome(), out string b) ? BaitDisplayName(b) : null;
            if (missing != null && missing != _lastMissingBaitMsg)
            {
                _lastMissingBaitMsg = missing;
                player.Message(MessageHud.MessageType.Center, "You need " + missing + " to fish here");
            }
            return;
        }
        _lastMissingBaitMsg = null;

        ItemDrop.ItemData bait = carriedBaits[bestPrefab];
        // Equipping only on change avoids re-equipping and repeating the message on every cast.
        if (player.GetAmmoItem() != bait)
        {
            player.EquipItem(bait, true);
            player.Message(MessageHud.MessageType.TopLeft, "Bait: " + Localization.instance.Localize(bait.m_shared.m_name));
        }
    }

    private static string BaitDisplayName(string prefabName)
    {
        // Falls back to localizing the prefab name when no scene or item prefab is available.
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return Localization.instance.Localize(drop ? drop.m_itemData.m_shared.m_name : prefabName);
    }

    // hooks the nearest free fish in range that takes the float's bait
    internal static void TryHookNearest(FishingFloat ff)
    {
        FloatState st = StateOf(ff);
        if (!ff.IsInWater() || Time.time < st.NextScan) return;
        st.NextScan = Time.time + 0.5f;
        string bait = ff.GetBait();
        if (string.IsNullOrEmpty(bait)) return;

        Vector3 pos = ff.transform.position;
        float range = Plugin.HookRange.Value;
        Fish best = null;
        float bestDist = float.MaxValue;
        bool anyFish = false;
        foreach (IMonoUpdater inst in Fish.Instances)
        {
            if (inst is not Fish fish || !fish || fish.IsHooked() || !fish.m_nview.IsValid()) continue;
            Vector3 fishPos = fish.transform.position;
            if (fish.m_inWater <= -10000f || fish.m_inWater < fishPos.y + fish.m_height) continue;
            float dist = Vector3.Distance(fishPos, pos);
            if (dist > range) continue;
            if (FishingFloat.FindFloat(fish) != null) continue; // already on another line
            // anyFish counts free fish in range whatever bait they take; it tells wrong bait apart
            // from no fish.
            anyFish = true;
            if (TakesBait(fish, bait) && dist < bestDist)
            {
                best = fish;
                bestDist = dist;
            }
        }

        if (best == null)
        {
            _scanResult = anyFish ? ScanResult.WrongBait : ScanResult.NoFish;
            // WaterSince is set once, on the first failed scan: with SpawnDelay 20 and a first
            // failure at t=50, a fish is spawned at the first scan from t=70.
            if (st.WaterSince < 0f) st.WaterSince = Time.time;
            // after the float has waited long enough, spawn a fitting fish right under it
            if (!Plugin.SpawnFishIfNone.Value || Time.time - st.WaterSince < Plugin.SpawnDelay.Value) return;
            Player player = Player.m_localPlayer;
            best = SpawnFishFor(bait, pos, player ? player.GetCurrentBiome() : Heightmap.Biome.None);
            if (best == null) return;
        }

        _scanResult = ScanResult.None;
        // The nibbler is cleared before the fish is set as the catch, then the hook message and
        // fish stat follow.
        ff.m_nibbler = null;
        ff.SetCatch(best);
        ff.Message("$msg_fishing_hooked", true);
        Game.instance.IncrementPlayerStat(PlayerStatType.Fish, 1f);
    }

    /// <summary>
    /// Only the first non-null spawn system is read (the loop breaks after it). Biome is matched by
    /// bitmask overlap, so Biome.None matches nothing and returns an uncached empty list.
    /// </summary>
    private static List<Fish> RegionFish(Heightmap.Biome biome)
    {
        if (_regionFish.TryGetValue(biome, out List<Fish> cached)) return cached;
        var list = new List<Fish>();
        foreach (SpawnSystem sys in SpawnSystem.m_instances)
        {
            if (!sys) continue;
            foreach (SpawnSystemList sl in sys.m_spawnLists)
            {
                if (!sl) continue;
                foreach (SpawnSystem.SpawnData sd in sl.m_spawners)
                {
                    if (sd == null || !sd.m_enabled || !sd.m_prefab) continue;
                    if ((sd.m_biome & biome) == 0) continue;
                    if (sd.m_prefab.GetComponent<Fish>() is Fish fp && !list.Contains(fp)) list.Add(fp);
                }
            }
            break;
        }
        if (list.Count > 0) _regionFish[biome] = list;
        return list;
    }

    /// <summary>
    /// Picks a region fish weighted by its chance for this bait, or uniformly among all region fish
    /// when none takes it. Weights 0.5 and 1.5 with pick 1.2 leave 0.7 then -0.8, so the second is
    /// chosen; the last candidate is the default in case rounding leaves pick above 0.
    /// </summary>
    private static Fish SpawnFishFor(string bait, Vector3 floatPos, Heightmap.Biome biome)
    {
        var cand = new List<KeyValuePair<GameObject, float>>();
        List<Fish> region = RegionFish(biome);
        foreach (Fish fp in region)
        {
            foreach (Fish.BaitSetting bs in fp.m_baits)
            {
                if (bs.m_bait && bs.m_bait.name == bait && bs.m_chance > 0f)
                    cand.Add(new KeyValuePair<GameObject, float>(fp.gameObject, bs.m_chance));
            }
        }
        if (cand.Count == 0)
        {
            foreach (Fish fp in region) cand.Add(new KeyValuePair<GameObject, float>(fp.gameObject, 1f));
        }
        if (cand.Count == 0) return null;

        float total = 0f;
        foreach (KeyValuePair<GameObject, float> c in cand) total += c.Value;
        float pick = UnityEngine.Random.value * total;
        GameObject chosen = cand[cand.Count - 1].Key;
        foreach (KeyValuePair<GameObject, float> c in cand)
        {
            pick -= c.Value;
            if (pick <= 0f)
            {
                chosen = c.Key;
                break;
            }
        }

        Vector3 spawnPos = floatPos + Vector3.down * 1f; // under the bait
        // The spawned fish faces a random horizontal direction.
        GameObject go = UnityEngine.Object.Instantiate(chosen, spawnPos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        return go.GetComponent<Fish>();
    }

    private static bool TakesBait(Fish fish, string bait)
    {
        foreach (Fish.BaitSetting bs in fish.m_baits)
        {
            if (bs.m_bait && bs.m_bait.name == bait && bs.m_chance > 0f) return true;
        }
        return false;
    }

    private static string BaitName(FishingFloat ff)
    {
        return BaitDisplayName(ff.GetBait());
    }

    /// <summary>
    /// The right hand is checked before the left.
    /// </summary>
    internal static ItemDrop.ItemData GetRod(Player player)
    {
        ItemDrop.ItemData item = player.GetRightItem();
        if (IsRod(item)) return item;
        item = player.GetLeftItem();
        return IsRod(item) ? item : null;
    }

    /// <summary>
    /// Any one test marks a rod: its projectile has a FishingFloat, its ammo type contains
    /// "fishingbait" (any case), or its prefab name starts with "FishingRod".
    /// </summary>
    private static bool IsRod(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return false;
        GameObject proj = item.m_shared.m_attack?.m_attackProjectile;
        if (proj && proj.GetComponent<FishingFloat>()) return true;
        string ammo = item.m_shared.m_ammoType;
        if (!string.IsNullOrEmpty(ammo) && ammo.ToLowerInvariant().Contains("fishingbait")) return true;
        return item.m_dropPrefab && item.m_dropPrefab.name.StartsWith("FishingRod");
    }

    private static bool TypingOrInMenu()
    {
        if ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() ||
            Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
            return true;
        return false;
    }
}

// hooks a fish for the local player's floats while auto fishing and keeps the reel going
[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
internal static class FishingFloat_FixedUpdate
{
    /// <summary>
    /// Set true in Prefix for a float with a catch and cleared by Finalizer, so it holds only while
    /// that float's own FixedUpdate runs; the IsBlocking patch reads it then.
    /// </summary>
    internal static bool ForceReel;

    private static void Prefix(FishingFloat __instance)
    {
        ForceReel = false;
        // Only floats owned by this client and belonging to the local player are handled, and only
        // while auto fishing.
        if (!AutoFisher.Active || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
        Player player = Player.m_localPlayer;
        if (player == null || __instance.GetOwner() != player) return;

        // try the game's own hooking first, then hook a nearby fish directly
        if (__instance.GetCatch() == null)
        {
            __instance.TryToHook();
            if (__instance.GetCatch() == null) AutoFisher.TryHookNearest(__instance);
        }

        if (__instance.GetCatch() == null) return;
        ForceReel = true;

        // allow the line to reach the float wherever it landed, and keep the slack
        // below the break distance
        __instance.m_maxDistance = Mathf.Max(__instance.m_maxDistance, 40f + Plugin.HookRange.Value * 2f);

        Transform rodTop = __instance.GetRodTop(player);
        if (rodTop != null)
        {
            float dist = Vector3.Distance(rodTop.position, __instance.transform.position);
            float maxSlack = Mathf.Max(0.5f, __instance.m_breakDistance - 1.5f);
            if (dist - __instance.m_lineLength > maxSlack) __instance.m_lineLength = dist - maxSlack;
        }
    }

    /// <summary>
    /// A finalizer runs even if FixedUpdate throws, so the flag never leaks into another float's
    /// update.
    /// </summary>
    private static void Finalizer() => ForceReel = false;
}

// after the rod's own throw, add the configured extra lines
[HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
internal static class Attack_FireProjectileBurst
{
    /// <summary>
    /// Fires for every attack's burst; CastExtraLines does the filtering.
    /// </summary>
    private static void Postfix(Attack __instance) => AutoFisher.CastExtraLines(__instance);
}

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
internal static class FishingFloat_Setup
{
    /// <summary>
    /// True only while FishingFloat.Setup runs; the finalizer clears it even when Setup throws.
    /// </summary>
    internal static bool InSetup;

    private static void Prefix() => InSetup = true;
    private static void Finalizer() => InSetup = false;
}

// with several lines, a new float's Setup must not find the player's existing floats
[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FindFloat), new[] { typeof(Character) })]
internal static class FishingFloat_FindFloat
{
    private static bool Prefix(ref FishingFloat __result)
    {
        // Outside Setup, when inactive or with a single line, the original lookup runs unchanged.
        if (!FishingFloat_Setup.InSetup || !AutoFisher.Active || Plugin.LineCount.Value <= 1)
            return true;
        // Skips the original and reports no float for the duration of Setup.
        __result = null;
        return false;
    }
}

// the local player counts as blocking while a hooked fish is being reeled in
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsBlocking))]
internal static class Humanoid_IsBlocking
{
    private static void Postfix(Humanoid __instance, ref bool __result)
    {
        // Applies to the local player only, and only while a hooked float is being updated.
        if (FishingFloat_FixedUpdate.ForceReel && __instance == Player.m_localPlayer)
            __result = true;
    }
}

// hooked fish don't escape while auto fishing
[HarmonyPatch(typeof(Fish), nameof(Fish.Escape))]
internal static class Fish_Escape
{
    private static bool Prefix(Fish __instance)
    {
        if (!AutoFisher.Active) return true;
        // Applies to any fish whose Escape is called while auto fishing; the escape is skipped and
        // its timer reset.
        __instance.m_escapeTime = 0f;
        return false;
    }
}

// optionally no stamina use for the local player while fishing
[HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
internal static class Player_UseStamina
{
    /// <summary>
    /// Returning false skips the stamina cost, only for the local player with NoStamina on while
    /// fishing.
    /// </summary>
    private static bool Prefix(Player __instance) => !Plugin.NoStamina.Value || !AutoFisher.FishingNow || __instance != Player.m_localPlayer;
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveStamina))]
internal static class Player_HaveStamina
{
    /// <summary>
    /// Same conditions as the UseStamina patch; the stamina check then reports enough without
    /// running the original.
    /// </summary>
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (Plugin.NoStamina.Value && AutoFisher.FishingNow && __instance == Player.m_localPlayer)
        {
            __result = true;
            return false;
        }
        return true;
    }
}
