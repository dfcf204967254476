// Stand-in for the game's own classes, which no registry here serves: the local player's state and
// the flag that tells the game the player is typing.
namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player
    {
        public static Player? Local;
        public bool IsArrested, IsSleeping;
        public PlayerHealth Health = new();
    }

    public sealed class PlayerHealth
    {
        public bool IsAlive = true;
    }
}
