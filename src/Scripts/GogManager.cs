using System.Collections.Generic;

// The GOG Galaxy side of achievements can't be had here: the manager keeps the queue it is told, and sends nothing.
public class GogManager
{
    public List<string> AchievementsQueue = new List<string>();

    public void AddAchievementToQueue(string id)
    {
        if (!AchievementsQueue.Contains(id))
            AchievementsQueue.Add(id);
    }
}
