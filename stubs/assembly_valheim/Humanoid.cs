// Stand-in for Valheim's Humanoid: an inventory, one equipped weapon, attacks run as copies of the weapon's
// Attack, bow draw progress, loaded crossbows, and using an item (on the hovered Interactable, else eat/drink).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_weaponLoaded;
    protected Attack m_currentAttack, m_previousAttack;
    protected float m_attackDrawTime;
    protected CharacterAnimEvent m_animEvent;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
    }

    protected override void Update()
    {
        base.Update();
        if (!IsOwner() || m_currentAttack == null) return;
        m_currentAttack.Update(Time.deltaTime);
        if (!m_currentAttack.IsDone()) return;
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item == m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || InAttack()) return false;
        // Every item goes to the one right-hand slot whatever its type, unlike the game, which
        // picks the slot (left hand, helmet, chest and so on) from the item type.
        m_rightItem = item;
        m_attackDrawTime = 0f;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_rightItem) return;
        m_rightItem = null;
        m_attackDrawTime = 0f;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || InAttack() || IsDead()) return false;
        if (weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded()) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, m_animEvent, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    // Draw progress 0..1: time drawn over the draw duration, which skill shortens to a fifth at level 100.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        // Nothing in this class raises m_attackDrawTime, unlike the game, which advances it each
        // frame while a bow is drawn.
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float min = weapon.m_shared.m_attack.m_drawDurationMin;
        float duration = Mathf.Lerp(min, min * 0.2f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    public void ResetLoadedWeapon() => m_weaponLoaded = null;

    public virtual GameObject GetHoverObject() => null;
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) => false;

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.GetAllItems().Contains(item)) return;
        GameObject hover = GetHoverObject();
        if (hover && !fromInventoryGui)
        {
            Interactable interactable = hover.GetComponentInParent<Interactable>();
            if (interactable != null && interactable.UseItem(this, item)) return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
    }
}
