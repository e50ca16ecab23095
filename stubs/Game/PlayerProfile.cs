// Stand-in for the game's PlayerProfile: the saved player data (custom data as bytes) and the
// save to disk (m_filename; kept in memory when no file is set).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public string m_filename;
    public byte[] m_playerData;
    public byte[] m_savedData;

    // Packs the player's custom data into m_playerData.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            writer.Write(player.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in player.m_customData) { writer.Write(pair.Key); writer.Write(pair.Value); }
            writer.Flush();
            m_playerData = stream.ToArray();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (m_playerData == null) return false;
        if (!string.IsNullOrEmpty(m_filename)) File.WriteAllBytes(m_filename, m_playerData);
        m_savedData = m_playerData;
        return true;
    }
}
