// Stand-in for the game's classes, which no registry serves: a plain stand-in, not the game. It holds the
// members the plug-in and the host call, plain behaviour for them, and a small made-up content set (ZNetScene).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IMonoUpdater
{
}

public class HitData
{
}

public enum PlayerStatType { Fish }

public enum LiquidType { All }

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public static class Heightmap
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// One water level for the whole world.
public static class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type) => 0f;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
}

public class Localization
{
    public static readonly Localization instance = new();

    // No translations: the text comes back as it is.
    public string Localize(string text) => text;
}

public class Game
{
    public static readonly Game instance = new();
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new();

    public void IncrementPlayerStat(PlayerStatType stat, float amount)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

// Screens and text fields: of these, only the inventory screen opens here (the host's menu command).
public class Chat : Object
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool IsOpen() => false;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Valid here whenever the object is not destroyed; the game's check is on the view's network
    /// data instead.
    /// </summary>
    public bool IsValid() => this;

    // Single-player: this client owns every object.
    public bool IsOwner() => true;
    public void Destroy() => Object.Destroy(gameObject);
}

public class Character : MonoBehaviour
{
    public readonly List<string> m_messages = new();
    public bool m_dead;

    /// <summary>
    /// The message is only recorded in m_messages, which the host prints, and its type is ignored;
    /// the game shows it on screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);
    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    public readonly Inventory m_inventory = new(8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_ammoItem;
    public bool m_blocking;
    public float m_attackDrawTime;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    // Nothing is held in the left hand here.
    public ItemDrop.ItemData GetLeftItem() => null;
    public ItemDrop.ItemData GetAmmoItem() => m_inventory.GetAllItems().Contains(m_ammoItem) ? m_ammoItem : null;
    /// <summary>
    /// Fixed to false here; in the game these two report a bow being drawn and an attack in
    /// progress.
    /// </summary>
    public bool IsDrawingBow() => false;
    public bool InAttack() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocking() => m_blocking;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) m_ammoItem = item;
        else m_rightItem = item;
        return true;
    }

    // Casts with the rod in hand: it needs durability and bait, and uses one of each.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = m_rightItem;
        Attack attack = weapon?.m_shared.m_attack;
        if (attack == null || !attack.m_attackProjectile || weapon.m_durability <= 0f || !attack.StartDraw(this, weapon)) return false;
        attack.m_character = this;
        attack.m_weapon = weapon;
        attack.m_lastUsedAmmo = GetAmmoItem();
        m_inventory.RemoveItem(attack.m_lastUsedAmmo, 1);
        weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain;
        attack.FireProjectileBurst();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetCurrentBiome() => m_biome;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, Tool, Ammo, AmmoNonEquipable, Fish }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public string m_ammoType = "";
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability;
            public float m_useDurabilityDrain;
            public Attack m_attack = new();
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public GameObject m_lastProjectile;
        public int m_stack = 1;
        public float m_durability;

        public float GetMaxDurability() => m_shared.m_maxDurability;
        internal ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;

    public Inventory(int width, int height) => (m_width, m_height) = (width, height);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    // Fills the stacks of the same item, then empty slots; false when it runs out of room.
    public bool AddItem(GameObject prefab, int amount)
    {
        for (; amount > 0; --amount)
        {
            ItemDrop.ItemData stack = m_inventory.Find(i => i.m_dropPrefab == prefab && i.m_stack < i.m_shared.m_maxStackSize);
            if (stack == null)
            {
                if (!HaveEmptySlot()) return false;
                stack = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                stack.m_stack = 0;
                m_inventory.Add(stack);
            }
            ++stack.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_lastUsedAmmo;
    public GameObject m_attackProjectile;
    public float m_projectileVel;

    // The equipped bait of the weapon's ammo type, else the first such stack, which is equipped.
    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo?.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return true;
        ammo = character.GetInventory().GetAllItems().Find(i =>
            i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
        return ammo != null && character.EquipItem(ammo, true);
    }

    // Throws the bait from the shoulder, forward and raised.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GameObject prefab = m_lastUsedAmmo.m_shared.m_attack.m_attackProjectile ? m_lastUsedAmmo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        Transform t = m_character.transform;
        Vector3 velocity = (t.forward + Vector3.up * 0.5f).normalized * m_projectileVel;
        GameObject go = Object.Instantiate(prefab, t.position + Vector3.up * 1.5f, Quaternion.LookRotation(velocity));
        go.GetComponent<Projectile>().Setup(m_character, velocity, 0f, null, m_weapon, m_lastUsedAmmo);
        m_weapon.m_lastProjectile = go;
    }
}

public class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    public float m_hitNoise;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    private Character m_owner;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private float m_age;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        (m_owner, m_vel, m_hitNoise, m_weapon, m_ammo) = (owner, velocity, hitNoise, item, ammo);
    }

    // Flies with gravity and drag; where it hits ground or water it spawns m_spawnOnHit and is gone.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel += -m_vel.normalized * (m_vel.sqrMagnitude * m_drag * dt);
        Vector3 to = from + m_vel * dt;
        bool hit = Physics.Linecast(from, to, out RaycastHit hitInfo, ~0, QueryTriggerInteraction.Ignore);
        Vector3 pos = transform.position = hit ? hitInfo.point : to;
        if (hit || pos.y < Floating.GetLiquidLevel(pos, 1f, LiquidType.All))
        {
            if (m_spawnOnHit && Random.value < m_spawnOnHitChance)
            {
                GameObject spawned = Object.Instantiate(m_spawnOnHit, pos, Quaternion.identity);
                spawned.GetComponent<FishingFloat>()?.Setup(m_owner, m_vel, m_hitNoise, null, m_weapon, m_ammo);
            }
            Object.Destroy(gameObject);
        }
        else if ((m_age += dt) > m_ttl)
        {
            Object.Destroy(gameObject);
        }
    }
}

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> Instances = new();
    public ZNetView m_nview;
    public Fish m_nibbler;
    public float m_maxDistance = 30f;
    public float m_breakDistance = 4f;
    public float m_lineLength;
    public float m_reelSpeed = 2f;
    public float m_pullSpeed = 0.5f;
    public float m_reelStamina = 2f;
    private Character m_owner;
    private string m_bait;
    private Fish m_catch;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public static List<FishingFloat> GetAllInstances() => Instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static FishingFloat FindFloat(Character owner) => Instances.Find(f => f.m_owner == owner);

    public static FishingFloat FindFloat(Fish fish) => Instances.Find(f => f.m_catch == fish);

    // One float per player: the owner's other float goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        FishingFloat old = FindFloat(owner);
        if (old) old.m_nview.Destroy();
        m_owner = owner;
        m_bait = ammo.m_dropPrefab.name;
        m_lineLength = Vector3.Distance(GetRodTop(owner).position, transform.position);
    }

    public Character GetOwner() => m_owner;
    public string GetBait() => m_bait;
    public Fish GetCatch() => m_catch;
    public void SetCatch(Fish fish) => m_catch = fish;
    /// <summary>
    /// Here the rod top is the owner's own position; the game uses a point at the tip of the rod in
    /// hand.
    /// </summary>
    public Transform GetRodTop(Character owner) => owner.transform;
    public bool IsInWater() => transform.position.y < Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
    public void Message(string msg, bool prioritized) => m_owner.Message(MessageHud.MessageType.Center, msg);

    public void ReturnBait()
    {
        if (!m_catch) ((Humanoid)m_owner).GetInventory().AddItem(ZNetScene.instance.GetPrefab(m_bait), 1);
    }

    // The game's own nibble-and-hook; no job needs it, so it does nothing here.
    public void TryToHook()
    {
    }

    // With a fish on: it escapes after a while; the owner reels in while blocking with stamina to spare,
    // else the fish pulls the float away; the line can break; near the rod top the fish is caught.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Fish fish = m_catch;
        if (!fish || !m_owner) return;
        float dt = Time.fixedDeltaTime;
        if ((fish.m_escapeTime += dt) > fish.m_escapeLimit)
        {
            fish.Escape();
            if (!m_catch) return;
        }
        var owner = (Player)m_owner;
        bool reel = owner.IsBlocking() && owner.HaveStamina();
        if (reel)
        {
            owner.UseStamina(m_reelStamina * dt);
            m_lineLength = Mathf.Max(0f, m_lineLength - m_reelSpeed * dt);
        }
        Vector3 top = GetRodTop(m_owner).position;
        Vector3 toRod = top - transform.position;
        toRod.y = 0f;
        Vector3 step = toRod.normalized * ((reel ? m_reelSpeed : -m_pullSpeed) * dt);
        transform.position += step;
        fish.transform.position += step;
        float distance = Vector3.Distance(top, transform.position);
        if (distance - m_lineLength > m_breakDistance || distance > m_maxDistance)
        {
            m_catch = null;
            Message("The line broke", true);
            m_nview.Destroy();
        }
        else if (Utils.DistanceXZ(top, transform.position) < 1f)
        {
            owner.GetInventory().AddItem(fish.GetComponent<ItemDrop>().m_itemData.m_dropPrefab, 1);
            Message("You caught a " + fish.name, true);
            fish.m_nview.Destroy();
            m_nview.Destroy();
        }
    }
}

/// <summary>
/// Unlike the game's fish, these never move on their own, since they have no update; only a float
/// with a catch carries one along.
/// </summary>
public class Fish : MonoBehaviour, IMonoUpdater
{
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public static readonly List<IMonoUpdater> Instances = new();
    public ZNetView m_nview;
    public List<BaitSetting> m_baits = new();
    public float m_inWater = -10000f;
    public float m_height = 0.3f;
    public float m_escapeTime;
    public float m_escapeLimit;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inWater = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public bool IsHooked() => FishingFloat.FindFloat(this) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Escape()
    {
        m_escapeTime = 0f;
        FishingFloat ff = FishingFloat.FindFloat(this);
        if (!ff) return;
        ff.SetCatch(null);
        ff.Message("The fish got away", true);
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
    }

    public static readonly List<SpawnSystem> m_instances = new();
    public List<SpawnSystemList> m_spawnLists = new();
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

// The game's prefabs, made up and few: a rod, three baits, the bait's projectile and float, two fish, and
// a spawn system with Perch in Meadows and Pike in BlackForest.
public class ZNetScene : Object
{
    public static readonly ZNetScene instance = new();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new();

    private ZNetScene()
    {
        GameObject fishingFloat = Prefab("FishingFloat");
        fishingFloat.AddComponent<ZNetView>();
        fishingFloat.AddComponent<FishingFloat>();
        Projectile bait = Prefab("bait_projectile").AddComponent<Projectile>();
        (bait.m_gravity, bait.m_drag, bait.m_spawnOnHit) = (10f, 0.005f, fishingFloat);

        ItemDrop.ItemData rod = Item("FishingRod", "Fishing rod", ItemDrop.ItemData.ItemType.Tool, 1);
        rod.m_durability = 100f;
        (rod.m_shared.m_ammoType, rod.m_shared.m_useDurability, rod.m_shared.m_maxDurability, rod.m_shared.m_useDurabilityDrain) = ("fishingbait", true, 100f, 1f);
        (rod.m_shared.m_attack.m_attackProjectile, rod.m_shared.m_attack.m_projectileVel) = (bait.gameObject, 12f);
        Item("FishingBait", "Fishing bait", ItemDrop.ItemData.ItemType.Ammo, 100).m_shared.m_ammoType = "fishingbait";
        Item("FishingBaitForest", "Forest bait", ItemDrop.ItemData.ItemType.Ammo, 100).m_shared.m_ammoType = "fishingbait";
        Item("FishingBaitSwamp", "Swamp bait", ItemDrop.ItemData.ItemType.Ammo, 100).m_shared.m_ammoType = "fishingbait";

        SpawnSystem spawnSystem = Prefab("SpawnSystem").AddComponent<SpawnSystem>();
        SpawnSystemList spawnList = spawnSystem.gameObject.AddComponent<SpawnSystemList>();
        spawnSystem.m_spawnLists.Add(spawnList);
        SpawnSystem.m_instances.Add(spawnSystem);
        foreach ((string name, string takes, Heightmap.Biome biome, float escape) in new[]
            { ("Perch", "FishingBait", Heightmap.Biome.Meadows, 4f), ("Pike", "FishingBaitForest", Heightmap.Biome.BlackForest, 5f) })
        {
            GameObject prefab = Item(name, name, ItemDrop.ItemData.ItemType.Fish, 1).m_dropPrefab;
            prefab.AddComponent<ZNetView>();
            Fish fish = prefab.AddComponent<Fish>();
            fish.m_escapeLimit = escape;
            fish.m_baits.Add(new Fish.BaitSetting { m_bait = GetPrefab(takes).GetComponent<ItemDrop>(), m_chance = 0.5f });
            spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_biome = biome });
        }
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name);

    // Prefabs are inactive: they never wake or update.
    private GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return m_namedPrefabs[name] = go;
    }

    private ItemDrop.ItemData Item(string name, string label, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject prefab = Prefab(name);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        (data.m_dropPrefab, data.m_shared.m_name, data.m_shared.m_itemType, data.m_shared.m_maxStackSize) = (prefab, label, type, stack);
        return data;
    }
}
