// Stand-in for the game's small UI and player singletons: MessageHud (messages shown to the player,
// kept in a list), GameCamera, TextViewer, and Skills (skill levels raised by use).
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    public void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        m_messages.Add(type + ": " + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() { instance = this; }

    /// <summary>Follows the local player: the camera sits at the player's eye after each frame's moves.</summary>
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.m_eye != null) transform.position = player.m_eye.position;
    }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    public void Awake() { instance = this; }

    public bool IsVisible() { return m_visible; }
}

public class Skills
{
    public enum SkillType { None = 0, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Farming = 110, Ride }

    public Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None) return;
        m_levels.TryGetValue(skill, out float level);
        m_levels[skill] = level + factor;
    }
}
