namespace PelteNo;

internal static class UpgraderRequirements
{
    /// <summary>
    /// A requirement counts for a player when the player knows its material, the rule by which the
    /// game decides which ingredients a player may see. One without an item counts for nobody.
    /// </summary>
    internal static bool Matches(Piece.Requirement requirement, Player player) =>
        requirement?.m_resItem?.m_itemData?.m_shared != null && player != null &&
        player.IsMaterialKnown(requirement.m_resItem.m_itemData.m_shared.m_name);
}
