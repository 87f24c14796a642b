/*
 * Under the legacy base mod, a fermenter filled while the player carries no mead base takes the
 * chest's only one and keeps its cheated flag.
 */
using Xunit;

namespace PelteNo.Tests;

public class FermenterTests
{
    [Fact]
    public void UnderTheLegacyBaseModAFermenterIsFilledFromTheChest()
    {
        using var game = new Game("legacy");
        game.Player.RemoveItem("$item_meadbasetasty", 1);

        game.World.Fermenters[0].OnAddItem(game.World.Player, null);

        Assert.Equal("MeadBaseTasty", game.World.Fermenters[0].m_content);
        Assert.True(game.World.Fermenters[0].m_contentCheated);
        Assert.Equal(0, game.Chest.CountItems("$item_meadbasetasty"));
    }
}
