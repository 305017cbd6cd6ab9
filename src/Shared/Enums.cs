namespace Cross_platform.Shared.Enums;

/// <summary>A character's class. The UI speaks two vocabularies (the create cards Fighter/Ranger/Mage/Cleric,
/// the colour table Knight/Archer/Mage/Priest/Druid); each pair names one class.</summary>
public enum VocationId : byte
{
    None = 0,
    Knight = 1,
    Fighter = Knight,
    Warrior = Knight,
    Archer = 2,
    Ranger = Archer,
    Mage = 3,
    Priest = 4,
    Cleric = Priest,
    Druid = 5,
    Mystic = Druid,
    Adventurer = 6,
}

/// <summary>A gear slot: the key of CharacterFullStateDto.EquippedItems and the slot of an item.
/// The paper doll lays out exactly eight slots (0..7); boots share the Legs slot.</summary>
public enum EquipmentSlot : byte
{
    Head = 0,
    Neck = 1,
    Gloves = 2,
    Legs = 3,
    Hands = 4,
    OffHand = 5,
    Ring = 6,
    Trinket = 7,
    Feet = Legs,
}

/// <summary>Item quality, ordered from Common (0) up.</summary>
public enum ItemRarity : byte
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}
