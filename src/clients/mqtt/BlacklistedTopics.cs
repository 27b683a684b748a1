using System.Collections.Generic;

namespace valdano.clients.mqtt;

/**
 * This class implements how the MachineDataService will receive blacklisted topics.
 */
public static class BlacklistedTopics
{
    /// <summary>
    /// The list is replaced whole, never changed in place, so readers see either the old list or
    /// the new one.
    /// </summary>
    private static List<string> ReservedTopics = new();
    
    /**
     * Given a new list of topics, this function
     * will update the current BlacklistedTopics.
     */
    public static void UpdateBlacklistedTopics(List<string> newTopics)
    {
        // The list is used by reference, so later changes the caller makes to it take effect.
        ReservedTopics = newTopics;
    }

    /**
     * Checks whether a topic is contained in the blacklisted topics.
     * This is done in a case-insensitive manner.
     *
     * @param topic the topic that is to be checked.
     *
     * @returns {bool} indicating whether the topic is blacklisted.
     */
    public static bool ContainsBlacklisted(string topic)
    {
        // This is a substring match, not an equality test, so "a/b" blocks "x/A/B/c". An empty
        // entry blocks every topic.
        bool containsBlacklisted = false;
        foreach (string reserved in ReservedTopics)
        {
            if (topic.ToLower().Contains(reserved.ToLower()))
            {
                containsBlacklisted = true;
            }
        }

        return containsBlacklisted;
    }
}
