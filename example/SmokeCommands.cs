// Example commands of the smoke-test area: the game's level-up screen.
namespace Example;

static partial class Commands
{
    /// levelup: the dwarf gains a level in a stage and the game opens its level-up screen (state LevelUp until a card is
    /// picked: by the smoke bot, or `key Return` for the first card).
    public static void Levelup(string[] args)
    {
        var gc = RunGc;
        if (gc.State != GameController.EGameState.InLevel) { Console.WriteLine($"levelup: not in a stage (state {gc.State})"); return; }
        gc.uiManager.LevelUpScreen.Open();
        Console.WriteLine("levelup: level-up screen open");
    }
}
