// Stand-ins for the game's managers: the network manager says which player is local and whether
// this machine hosts the session, the quick menu whether it is open.
using GameNetcodeStuff;

public class GameNetworkManager
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
}

public class QuickMenuManager
{
    public bool isMenuOpen;
}
