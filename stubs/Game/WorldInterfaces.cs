// Stand-in for the game's interaction interfaces: Hoverable (hover text and name), Interactable
// (use key) and IDestructible (takes a HitData).
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDestructible
{
    void Damage(HitData hit);
}
